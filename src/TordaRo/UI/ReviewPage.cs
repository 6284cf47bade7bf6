/*
 * A WinForms page that shows one month's ERP documents in an upper grid and, in a lower grid, the
 * declaration lines built from them. Display stores the result, has DeclarationBuilder.ApplyCodes
 * assign codes, draws the document rows and then rebuilds Lines; Reapply runs that sequence again.
 * Edits in the document grid (the include checkbox and the code cell) go through OnDocCellChanged.
 * It updates the documents, stores code overrides in settings, redraws every row and rebuilds
 * Lines, which raises LinesChanged. The rendering flag keeps the page from treating its own cell
 * writes as user edits.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;

namespace TordaRo.UI
{
    /// <summary>Review the ERP documents and the resulting declaration lines.</summary>
    internal sealed class ReviewPage : UserControl
    {
        /// <summary>
        /// Background for locked rows (credit or not-declared documents); it takes priority over
        /// the notes highlight in FillDocRow.
        /// </summary>
        private static readonly Color CreditBack = Color.FromArgb(240, 240, 240);

        /// <summary>
        /// The same settings object is passed to DeclarationBuilder and FsaCodeCatalog, and is
        /// written to and saved when the user changes a code.
        /// </summary>
        private readonly AppSettings settings;
        /// <summary>
        /// True while the page itself writes cells, so the CellValueChanged events raised by those
        /// writes are ignored by OnDocCellChanged instead of being handled as user edits.
        /// </summary>
        private bool rendering;

        private readonly DataGridView gridDocs = NewGrid();
        private readonly DataGridView gridLines = NewGrid();
        /// <summary>
        /// A MaximumSize height of 0 leaves the height free, so the label wraps at the given width
        /// and grows downwards; the Resize handler later narrows that width to the page.
        /// </summary>
        private readonly Label lblMessages = new Label { AutoSize = true, Font = Ui.BaseFont, Margin = new Padding(3, 3, 3, 6), MaximumSize = new Size(1600, 0) };
        private readonly Label lblTotals = Ui.Label("", Ui.BoldFont);

        /// <summary>What will actually go into the declaration.</summary>
        public List<DeclarationLine> Lines { get; private set; } = new List<DeclarationLine>();

        public ReviewPage(AppSettings settings)
        {
            this.settings = settings;
            Dock = DockStyle.Fill;
            Font = Ui.BaseFont;
            Padding = new Padding(8, 4, 8, 4);

            ConfigureDocsGrid();
            ConfigureLinesGrid();

            var split = new SplitContainer { Dock = DockStyle.Fill, Orientation = Orientation.Horizontal, SplitterWidth = 6 };
            var gbDocs = new GroupBox { Text = "Τιμολόγια ταμείων του μήνα στο ERP  (κλικ στον τίτλο μιας στήλης για ταξινόμηση)", Dock = DockStyle.Fill, Padding = new Padding(6) };
            gbDocs.Controls.Add(gridDocs);
            var gbLines = new GroupBox { Text = "Τι θα καταχωρηθεί στο ΦΣΑ (μία εγγραφή ανά κωδικό ταμείου)", Dock = DockStyle.Fill, Padding = new Padding(6) };
            gbLines.Controls.Add(gridLines);

            // Right-to-left flow puts the totals label against the right edge of the lines group.
            var foot = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft };
            foot.Controls.Add(lblTotals);
            gbLines.Controls.Add(foot);

            split.Panel1.Controls.Add(gbDocs);
            split.Panel2.Controls.Add(gbLines);
            Controls.Add(split);
            Controls.Add(lblMessages);
            lblMessages.Dock = DockStyle.Top;

            // Split the space fairly once we know its height; afterwards let the
            // user decide (the divider resets each visit otherwise).
            bool userMoved = false;
            // SplitterMoving is raised when the divider is dragged; once set, FitSplit stops
            // adjusting for the rest of the page's life.
            split.SplitterMoving += (s, e) => userMoved = true;
            void FitSplit()
            {
                // Example: with height 500, Panel2MinSize 25 and splitter width 6, available is
                // 469 and 58% of 500 is 290, so the distance becomes Max(Panel1MinSize, Min(469,
                // 290)) = 290.
                int available = split.Height - split.Panel2MinSize - split.SplitterWidth;
                // Skipping when there is no room keeps SplitterDistance within the range the
                // control accepts, for example before layout has given the split a real height.
                if (userMoved || available <= split.Panel1MinSize) return;
                split.SplitterDistance = Math.Max(split.Panel1MinSize, Math.Min(available, (int)(split.Height * 0.58)));
            }
            Load += (s, e) => FitSplit();
            split.SizeChanged += (s, e) => FitSplit();

            // Wrapping labels need a width, and they only get one after layout.
            Resize += (s, e) =>
            {
                // Below 300 pixels the old width is kept; otherwise the wrap width is the client
                // width minus the horizontal padding (16) and 8 more.
                if (ClientSize.Width > 300) lblMessages.MaximumSize = new Size(ClientSize.Width - Padding.Horizontal - 8, 0);
            };
        }

        public event EventHandler LinesChanged;
        public ErpMonthResult Result { get; private set; }

        /// <summary>
        /// Unmapped documents nobody left an opinion on: no code, not declared,
        /// not ticked. These would otherwise vanish without a word.
        /// </summary>
        public List<ErpDocument> UnmappedDocuments =>
            Result?.Documents.Where(d => !d.Included && !Locked(d) && d.Code == null && d.CodeSource != CodeSource.User).ToList() ?? new List<ErpDocument>();

        /// <summary>
        /// Counts the same rows FillDocRow paints with the highlight, since locked rows get
        /// CreditBack instead.
        /// </summary>
        public int DocumentsWithNotes => Result?.Documents.Count(d => d.Notes.Count > 0 && !Locked(d)) ?? 0;

        /// <summary>
        /// Locked documents keep their include and code cells read-only, and any edit that still
        /// reaches them is undone by OnDocCellChanged.
        /// </summary>
        private static bool Locked(ErpDocument d) => d.IsCredit || d.NotDeclared;

        /// <summary>
        /// Called from the field initializers, so both grids exist before the constructor body
        /// configures their columns.
        /// </summary>
        private static DataGridView NewGrid()
        {
            return new DataGridView
            {
                Dock = DockStyle.Fill,
                AllowUserToAddRows = false,
                AllowUserToDeleteRows = false,
                AllowUserToResizeRows = false,
                RowHeadersVisible = false,
                SelectionMode = DataGridViewSelectionMode.FullRowSelect,
                BackgroundColor = SystemColors.Window,
                AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
                EditMode = DataGridViewEditMode.EditOnKeystrokeOrF2,
                ColumnHeadersHeightSizeMode = DataGridViewColumnHeadersHeightSizeMode.AutoSize,
                // Let the column titles wrap when a column gets narrow.
                ColumnHeadersDefaultCellStyle = { WrapMode = DataGridViewTriState.True },
            };
        }

        private void ConfigureDocsGrid()
        {
            var g = gridDocs;
            g.Columns.Add(new DataGridViewCheckBoxColumn { Name = "inc", HeaderText = "Δήλωση", Width = 62, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ToolTipText = "Ξετσεκάρετε ένα παραστατικό για να μη δηλωθεί." });
            g.Columns.Add(new DataGridViewTextBoxColumn { Name = "code", HeaderText = "Κωδ. ΦΣΑ", Width = 66, AutoSizeMode = DataGridViewAutoSizeColumnMode.None, ToolTipText = "Κωδικός ταμείου στο ΦΣΑ. Γράψτε άλλον αν χρειάζεται: η επιλογή σας θα θυμάται." });
            g.Columns.Add(FillColumn("fsaName", "Ταμείο ΦΣΑ", 170, 110));
            g.Columns.Add(FillColumn("fund", "Ταμείο ERP / κατηγορία", 200, 130));
            g.Columns.Add(TextColumn("number", "Αριθμός", 70));
            g.Columns.Add(TextColumn("period", "Περίοδος", 128));
            g.Columns.Add(MoneyColumn("total", "Σύνολο (Αιτούμενο)", 108));
            g.Columns.Add(FillColumn("notes", "Σημειώσεις", 300, 180, wrap: true));
            g.Columns.Add(FillColumn("type", "Παραστατικό", 150, 100));
            g.Columns.Add(TextColumn("date", "Έκδοση", 84));
            g.Columns.Add(MoneyColumn("net", "Καθαρή αξία", 100));
            g.Columns.Add(MoneyColumn("vat", "ΦΠΑ", 90));
            g.Columns.Add(FillColumn("source", "Προέλευση κωδικού", 110, 90));

            // Sorting uses the underlying values for the listed columns (numbers, dates, the
            // catalogue sort key) instead of the formatted cell text; the other columns return
            // null.
            GridSorting.Enable(g, (row, column) =>
            {
                var d = (ErpDocument)row.Tag;
                switch (column)
                {
                    case "inc": return d.Included;
                    case "code": return FsaCodeCatalog.SortKey(d.Code);
                    case "number": return GridSorting.Number(d.Number);
                    // The period sorts by its start, falling back to its end; with neither, the
                    // document sorts as DateTime.MinValue.
                    case "period": return d.PeriodFrom ?? d.PeriodTo ?? DateTime.MinValue;
                    case "date": return d.IssueDate;
                    case "total": return d.Total;
                    case "net": return d.Net;
                    case "vat": return d.Vat;
                    default: return null;
                }
            });

            // Commit the checkbox the moment it is clicked, not when focus leaves.
            g.CurrentCellDirtyStateChanged += (s, e) =>
            {
                // Committing straight away raises CellValueChanged on the click itself, so the
                // lines update without the user leaving the cell.
                if (g.IsCurrentCellDirty && g.CurrentCell is DataGridViewCheckBoxCell)
                    g.CommitEdit(DataGridViewDataErrorContexts.Commit);
            };

            g.CellValueChanged += OnDocCellChanged;
            g.CellValidating += (s, e) =>
            {
                // Only the code column is checked; the other editable column is the checkbox.
                if (g.Columns[e.ColumnIndex].Name != "code") return;
                var text = (Convert.ToString(e.FormattedValue) ?? "").Trim();
                // An empty code passes (it clears the mapping), "96" passes, "9a" is refused;
                // e.Cancel keeps the cell in edit mode until the text is fixed.
                if (text.Length > 0 && !text.All(char.IsDigit))
                {
                    e.Cancel = true;
                    Ui.Info(this, "Ο κωδικός ΦΣΑ είναι αριθμός (π.χ. 96). Αφήστε τον κενό αν το παραστατικό δεν δηλώνεται.");
                }
            };
        }

        private void ConfigureLinesGrid()
        {
            var g = gridLines;
            // The lower grid is derived output; it is only ever refilled by RebuildLines.
            g.ReadOnly = true;
            g.Columns.Add(TextColumn("code", "Κωδ. ΦΣΑ", 80));
            g.Columns.Add(FillColumn("name", "Ταμείο ΦΣΑ", 320, 160));
            g.Columns.Add(MoneyColumn("amount", "Αιτούμενο ποσό", 120));
            g.Columns.Add(FillColumn("docs", "Παραστατικά ERP", 320, 150, wrap: true));

            GridSorting.Enable(g, (row, column) =>
            {
                var l = (DeclarationLine)row.Tag;
                switch (column)
                {
                    case "code": return FsaCodeCatalog.SortKey(l.Code);
                    case "amount": return l.Amount;
                    default: return null;
                }
            });
        }

        /// <summary>
        /// Fixed-width, read-only text column that does not take part in fill sizing.
        /// </summary>
        private static DataGridViewTextBoxColumn TextColumn(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
            };
        }

        /// <summary>
        /// A column that takes part of the leftover width rather than a fixed slice.
        /// On a high-resolution screen that lets every column grow instead of the
        /// one daily-useful column being the only one that can.
        /// </summary>
        private static DataGridViewTextBoxColumn FillColumn(string name, string header, int weight, int minimum, bool wrap = false)
        {
            // Fill columns share the leftover width in proportion to FillWeight, e.g. "fund" at
            // 200 gets about 1.18 times the width of "fsaName" at 170, but never less than the
            // given minimum.
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill,
                FillWeight = weight,
                MinimumWidth = minimum,
                DefaultCellStyle = { WrapMode = wrap ? DataGridViewTriState.True : DataGridViewTriState.False },
            };
        }

        /// <summary>
        /// Fixed-width, read-only column with right-aligned text so amounts line up by their last
        /// digit.
        /// </summary>
        private static DataGridViewTextBoxColumn MoneyColumn(string name, string header, int width)
        {
            return new DataGridViewTextBoxColumn
            {
                Name = name,
                HeaderText = header,
                Width = width,
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.None,
                DefaultCellStyle = { Alignment = DataGridViewContentAlignment.MiddleRight },
            };
        }

        // ------------------------------------------------------------------
        // Filling the grids

        public void Display(ErpMonthResult result)
        {
            // Stored first because RenderDocuments, RebuildLines and the edit handler all read
            // Result.
            Result = result;
            // Codes decide which FSA entry a document is even an entry for, so they
            // are assigned before the rows are drawn. Notes attach later, once the
            // duplicates between documents are known.
            DeclarationBuilder.ApplyCodes(result.Documents, settings);
            // Rows are drawn after the codes exist, because code, name and source cells come from
            // them, and before RebuildLines, which builds the declaration from the same documents.
            RenderDocuments();
            RebuildLines();
        }

        /// <summary>Rules changed (own codes added); re-assign and redraw.</summary>
        public void Reapply()
        {
            // Nothing to redo before the first Display.
            if (Result == null) return;
            // Runs the full Display sequence on the stored result, so codes are assigned again
            // under the current settings.
            Display(Result);
        }

        private void RenderDocuments()
        {
            // Suppresses OnDocCellChanged while rows are cleared and filled; each row's Tag holds
            // its document, and the handlers and sorting read it from there.
            rendering = true;
            gridDocs.Rows.Clear();
            foreach (var d in Result.Documents)
            {
                int i = gridDocs.Rows.Add();
                gridDocs.Rows[i].Tag = d;
                FillDocRow(gridDocs.Rows[i], d);
            }
            gridDocs.ClearSelection();
            // With no current cell no editor is open and no row looks chosen after a refill.
            gridDocs.CurrentCell = null;
            rendering = false;

            // Read after filling, so the count matches the highlighted rows.
            int noted = DocumentsWithNotes;
            // A copy, so the inserted and added notices do not change Result.Messages.
            var notices = new List<string>(Result.Messages);
            if (Result.Documents.Count == 0)
                notices.Insert(0, "Δεν βρέθηκαν τιμολόγια ταμείων στο ERP για τον μήνα " + Result.Month + ".");
            if (noted > 0)
                notices.Add("⚠ " + noted + (noted == 1 ? " παραστατικό χρειάζεται" : " παραστατικά χρειάζονται") + " προσοχή: δείτε τις κίτρινες γραμμές και τη στήλη «Σημειώσεις».");

            // Warning colour when any document needs attention or nothing was found; muted
            // otherwise.
            lblMessages.ForeColor = noted > 0 || Result.Documents.Count == 0 ? Ui.Warn : Ui.Muted;
            // Notices are joined with three spaces and always followed by the read time and the
            // document count.
            lblMessages.Text = (notices.Count > 0 ? string.Join("   ", notices) + "   " : "")
                + "Ανάγνωση από το ERP: " + Result.ReadAt.ToString("HH:mm") + ", " + Result.Documents.Count + " παραστατικά.";
        }

        private void FillDocRow(DataGridViewRow row, ErpDocument d)
        {
            row.Cells["inc"].Value = d.Included;
            row.Cells["code"].Value = d.Code ?? "";
            // A code the catalogue cannot name shows a placeholder marking it as unknown; a
            // missing code leaves the cell blank.
            row.Cells["fsaName"].Value = FsaCodeCatalog.NameOf(d.Code, settings) ?? (d.Code == null ? "" : "(άγνωστος κωδικός)");
            row.Cells["fund"].Value = d.Fund + (d.Category != null ? " / " + d.Category : "");
            row.Cells["type"].Value = d.DocumentType;
            row.Cells["number"].Value = d.Number;
            row.Cells["date"].Value = d.IssueDate.ToString("dd/MM/yyyy");
            row.Cells["period"].Value = d.PeriodText;
            row.Cells["total"].Value = Ui.Money(d.Total);
            row.Cells["net"].Value = Ui.Money(d.Net);
            row.Cells["vat"].Value = Ui.Money(d.Vat);
            row.Cells["source"].Value = SourceText(d.CodeSource);
            row.Cells["notes"].Value = string.Join(" ", d.Notes);

            var locked = Locked(d);
            // Read-only cells stop direct edits of locked documents; OnDocCellChanged also reverts
            // them.
            row.Cells["inc"].ReadOnly = locked;
            row.Cells["code"].ReadOnly = locked;

            // Excluded documents are greyed; background priority is locked, then notes, then the
            // normal window colour.
            row.DefaultCellStyle.ForeColor = d.Included ? SystemColors.ControlText : Ui.Muted;
            row.DefaultCellStyle.BackColor = locked ? CreditBack
                : d.Notes.Count > 0 ? Ui.Highlight
                : SystemColors.Window;
        }

        /// <summary>
        /// Values not listed, such as no source, show a dash.
        /// </summary>
        private static string SourceText(CodeSource source)
        {
            switch (source)
            {
                case CodeSource.ErpFund: return "ERP (ταμείο)";
                case CodeSource.ErpCategory: return "ERP (κατηγορία)";
                case CodeSource.BuiltInRule: return "Κανόνας ΦΣΑ";
                case CodeSource.User: return "Δική σας επιλογή";
                default: return "—";
            }
        }

        // ------------------------------------------------------------------
        // Editing

        private void OnDocCellChanged(object sender, DataGridViewCellEventArgs e)
        {
            // Skips the page's own writes and the header row, whose index is -1.
            if (rendering || e.RowIndex < 0) return;
            var row = gridDocs.Rows[e.RowIndex];
            var doc = row.Tag as ErpDocument;
            if (doc == null) return;

            var column = gridDocs.Columns[e.ColumnIndex].Name;
            // Redrawing the row from the document restores its old values; the flag keeps this
            // redraw from re-entering the handler.
            if (Locked(doc))
            {
                rendering = true;
                FillDocRow(row, doc);
                rendering = false;
                return;
            }

            if (column == "inc")
            {
                doc.Included = Convert.ToBoolean(row.Cells["inc"].Value);
                // A document cannot be declared without a code; the flag is turned back off here,
                // and the full redraw below unticks the box.
                if (doc.Included && doc.Code == null)
                {
                    Ui.Info(this, "Γράψτε πρώτα τον κωδικό ΦΣΑ αυτού του παραστατικού (στήλη «Κωδ. ΦΣΑ»).");
                    doc.Included = false;
                }
            }
            else if (column == "code")
            {
                var text = (Convert.ToString(row.Cells["code"].Value) ?? "").Trim();
                int code;
                // Only a positive whole number is kept, in canonical form: "096" becomes "96",
                // while "0", an empty cell or a number too large for int becomes null, which
                // clears the code.
                var value = text.Length > 0 && int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out code) && code > 0
                    ? code.ToString(CultureInfo.InvariantCulture) : null;
                // A cleared code is stored as an empty string under the document's mapping key, so
                // the choice to leave it unmapped is also remembered.
                settings.CodeOverrides[doc.MappingKey] = value ?? "";   // remember the choice
                settings.CodeOverrideLabels[doc.MappingKey] = doc.MappingLabel;
                // A failed save is only logged; the change still applies to the documents in
                // memory.
                TrySaveSettings();

                // Changing a fund code changes the whole mapping, so every open
                // document of that fund moves with it.
                foreach (var other in Result.Documents.Where(x => x.MappingKey == doc.MappingKey && !Locked(x)))
                {
                    other.Code = value;
                    other.CodeSource = CodeSource.User;
                    other.Included = value != null;
                }
                // New codes can create or remove duplicates between documents, so the marks and
                // their notes are worked out again.
                DeclarationBuilder.MarkDuplicates(Result.Documents);
            }
            else
            {
                // No other column is editable, so nothing else needs redrawing.
                return;
            }

            rendering = true;
            // Every row is redrawn, because a code change can alter other documents of the same
            // fund.
            foreach (DataGridViewRow r in gridDocs.Rows) FillDocRow(r, (ErpDocument)r.Tag);
            rendering = false;
            RebuildLines();
        }

        private void RebuildLines()
        {
            // With no result there is nothing to declare, so Lines becomes an empty list.
            Lines = Result == null ? new List<DeclarationLine>() : DeclarationBuilder.Build(Result.Documents, settings);

            gridLines.Rows.Clear();
            foreach (var line in Lines)
            {
                // Values are given in column order: code, name, formatted amount, document
                // numbers.
                int i = gridLines.Rows.Add(line.Code, line.Name, Ui.Money(line.Amount), line.DocumentNumbers);
                gridLines.Rows[i].Tag = line;
            }
            gridLines.ClearSelection();

            // The footer shows the total amount, the sum of FsaCodeCatalog.SortKey over all line
            // codes, and the number of lines; with no lines it shows only the nothing-to-declare
            // message.
            lblTotals.Text = Lines.Count == 0
                ? "Δεν υπάρχει τίποτε για καταχώριση."
                : "Σύνολο αξιών: " + Ui.Money(Lines.Sum(l => l.Amount))
                  + "    Σύν. κωδικών ταμείων: " + Lines.Sum(l => FsaCodeCatalog.SortKey(l.Code))
                  + "    Εγγραφές: " + Lines.Count;

            // Raised after every rebuild, including the one at the end of Display.
            LinesChanged?.Invoke(this, EventArgs.Empty);
        }

        private void TrySaveSettings()
        {
            // Errors are logged and swallowed so that a failed save does not interrupt the edit in
            // progress.
            try { settings.Save(); }
            catch (Exception ex) { Log.Error("Settings could not be saved.", ex); }
        }
    }
}
