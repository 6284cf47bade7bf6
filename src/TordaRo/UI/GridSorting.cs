/*
 * Makes a DataGridView sort when a column header is clicked, using caller-supplied row keys or the
 * cell text. Enable puts every column into programmatic sorting. It then attaches two handlers
 * that share the sorted column and its direction: a header click builds a RowComparer, which reads
 * all keys once before the sort, and emptying the grid resets that state. Number wraps text in a
 * NaturalKey, which orders runs of digits by their numeric value.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text.RegularExpressions;
using System.Windows.Forms;

namespace TordaRo.UI
{
    /// <summary>Ταξινόμηση ενός πίνακα με κλικ στον τίτλο της στήλης· δεύτερο κλικ αντιστρέφει.</summary>
    internal static class GridSorting
    {
        /// <summary>
        /// Κλικ στον τίτλο μιας στήλης ταξινομεί κατά το κλειδί που δίνει <paramref name="key"/> για τη γραμμή
        /// και το όνομα της στήλης· null (ή κλειδί null) σημαίνει το κείμενο του κελιού.
        /// </summary>
        public static void Enable(DataGridView grid, Func<DataGridViewRow, string, IComparable> key)
        {
            DataGridViewColumn sorted = null;
            bool descending = false;
            foreach (DataGridViewColumn column in grid.Columns)
            {
                // Programmatic mode stops the grid from sorting by itself and lets the handler set
                // the header glyph.
                column.SortMode = DataGridViewColumnSortMode.Programmatic;
            }

            grid.ColumnHeaderMouseClick += (s, e) =>
            {
                if (e.Button != MouseButtons.Left || e.ColumnIndex < 0) return;
                var column = grid.Columns[e.ColumnIndex];
                // A click on the sorted column flips the direction, and any other column starts
                // ascending. Clicking A three times gives ascending, descending, ascending; a
                // click on B then gives ascending.
                descending = column == sorted && !descending;
                if (sorted != null && sorted != column) sorted.HeaderCell.SortGlyphDirection = SortOrder.None;
                sorted = column;
                // Commits a cell still being edited, so the keys read next see its new value.
                grid.EndEdit();
                grid.Sort(new RowComparer(grid, column, key, descending));
                column.HeaderCell.SortGlyphDirection = descending ? SortOrder.Descending : SortOrder.Ascending;
            };

            // Νέο γέμισμα του πίνακα: η παλιά ταξινόμηση δεν ισχύει πια.
            grid.RowsRemoved += (s, e) =>
            {
                // Only an emptied grid resets. Removing some rows keeps the column and direction,
                // so the next click on that column still flips it.
                if (grid.Rows.Count > 0 || sorted == null) return;
                sorted.HeaderCell.SortGlyphDirection = SortOrder.None;
                sorted = null;
                descending = false;
            };
        }

        /// <summary>Κλειδί για αριθμούς παραστατικών: τα ψηφία συγκρίνονται ως αριθμοί («Α/9» πριν από «Α/10»).</summary>
        public static IComparable Number(string text)
        {
            return new NaturalKey(text);
        }

        private sealed class RowComparer : IComparer
        {
            private readonly bool descending;
            /// <summary>
            /// Holds each row's key and its original index, computed once so Compare reads no
            /// cells; the index breaks ties.
            /// </summary>
            private readonly Dictionary<DataGridViewRow, Tuple<IComparable, int>> keys = new Dictionary<DataGridViewRow, Tuple<IComparable, int>>();

            public RowComparer(DataGridView grid, DataGridViewColumn column, Func<DataGridViewRow, string, IComparable> key, bool descending)
            {
                this.descending = descending;
                foreach (DataGridViewRow row in grid.Rows)
                {
                    // A null key function or a null key falls back to the formatted cell text, and
                    // then to an empty string, so no key is ever null.
                    IComparable value = (key == null ? null : key(row, column.Name))
                        ?? Convert.ToString(row.Cells[column.Index].FormattedValue, CultureInfo.CurrentCulture) ?? "";
                    keys[row] = Tuple.Create(value, row.Index);
                }
            }

            public int Compare(object x, object y)
            {
                var a = keys[(DataGridViewRow)x];
                var b = keys[(DataGridViewRow)y];
                int result = CompareKeys(a.Item1, b.Item1);
                // Only the key result is negated for descending. Ties use the original index in
                // both directions, so equal rows keep the order they had.
                return result != 0 ? (descending ? -result : result) : a.Item2.CompareTo(b.Item2);
            }

            private static int CompareKeys(IComparable a, IComparable b)
            {
                // Keys of different types never call CompareTo on each other. They are ordered by
                // type name instead, so with an ascending sort a NaturalKey comes before a String.
                if (a.GetType() != b.GetType()) return string.CompareOrdinal(a.GetType().Name, b.GetType().Name);
                var text = a as string;
                return text != null
                    ? string.Compare(text, (string)b, StringComparison.CurrentCultureIgnoreCase)
                    : a.CompareTo(b);
            }
        }

        private sealed class NaturalKey : IComparable
        {
            private readonly string[] parts;

            public NaturalKey(string text)
            {
                // The capturing group keeps the digit runs in the result, so odd indexes hold
                // digits and even ones hold the text between them: «Α/10» gives «Α/», «10» and an
                // empty string.
                parts = Regex.Split((text ?? "").Trim(), @"(\d+)");
            }

            public int CompareTo(object obj)
            {
                var other = (NaturalKey)obj;
                for (int i = 0; i < parts.Length && i < other.parts.Length; i++)
                {
                    int result = i % 2 == 1 ? CompareDigits(parts[i], other.parts[i])
                        : string.Compare(parts[i], other.parts[i], StringComparison.CurrentCultureIgnoreCase);
                    if (result != 0) return result;
                }
                // If every shared part ties, the key with fewer parts comes first: «Α/1Β» comes
                // before «Α/1Β2».
                return parts.Length.CompareTo(other.parts.Length);
            }

            private static int CompareDigits(string a, string b)
            {
                a = a.TrimStart('0');
                b = b.TrimStart('0');
                // Leading zeros are dropped; then a longer run is the larger number, and runs of
                // equal length compare digit by digit. So «9» comes before «10», and «007» ties
                // with «7».
                return a.Length != b.Length ? a.Length.CompareTo(b.Length) : string.CompareOrdinal(a, b);
            }
        }
    }
}
