using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using TordaRo.Erp.Sql;

namespace TordaRo.Erp.Selvitor
{
    /// <summary>
    /// Binary search over dense key ranges of a table whose rows are ordered in time along the
    /// key, so the first row at or after a given value can be found without scanning.
    /// </summary>
    internal static class KeyRange
    {
        /// <summary>
        /// Loads the key bounds first. An empty table gives null without any search.
        /// </summary>
        public static int? FirstKeyAtOrAfter(SqlConnection connection, string table, string keyColumn, string column, object value)
        {
            var bounds = Bounds(connection, table, keyColumn);
            if (bounds == null) return null;
            return FirstKeyAtOrAfter(connection, table, keyColumn, column, value, bounds.Value);
        }

        public static (int Min, int Max)? Bounds(SqlConnection connection, string table, string keyColumn)
        {
            using (var command = SqlErp.Command(connection, "SELECT MIN(" + keyColumn + "), MAX(" + keyColumn + ") FROM " + table))
            using (var reader = command.ExecuteReader())
            {
                // An empty table still returns one row, with both columns NULL, so testing the
                // first column is enough.
                if (!reader.Read() || reader.IsDBNull(0)) return null;
                return (Convert.ToInt32(reader.GetValue(0)), Convert.ToInt32(reader.GetValue(1)));
            }
        }

        public static int? FirstKeyAtOrAfter(
            SqlConnection connection, string table, string keyColumn, string column, object value, (int Min, int Max) bounds)
        {
            int low = bounds.Min, high = bounds.Max;
            // If even the row at the last key falls short of value, no key qualifies.
            if (!IsAtOrAfter(connection, table, keyColumn, column, high, value)) return null;
            // Invariant: high always qualifies, and every key below low does not.
            while (low < high)
            {
                // Written as an offset from low so that low + high cannot overflow int.
                var mid = low + (high - low) / 2;
                if (IsAtOrAfter(connection, table, keyColumn, column, mid, value)) high = mid;
                else low = mid + 1;
            }
            return low;
        }

        /// <summary>
        /// Same search with interpolation, for a numeric column that grows with the key. Every
        /// other probe is aimed where the value should lie between the bracketing rows, the rest
        /// are plain bisection steps. Each probe is clamped inside the bracket, so the
        /// interpolation can choose a different path but never a different answer.
        /// </summary>
        public static int? FirstKeyAtOrAfterNumber(
            SqlConnection connection, string table, string keyColumn, string column, long value, (int Min, int Max) bounds)
        {
            int low = bounds.Min, high = bounds.Max;
            var highRow = FirstRowAtOrAfter(connection, table, keyColumn, column, high);
            if (highRow == null || highRow.Value.Value < value) return null;
            long highValue = highRow.Value.Value;
            var lowRow = FirstRowAtOrAfter(connection, table, keyColumn, column, low);
            if (lowRow == null) return null;
            // The first row already reaches value, so the lowest key is the answer.
            if (lowRow.Value.Value >= value) return low;
            long lowValue = lowRow.Value.Value;
            // Keys can have gaps, so the row found may lie past low. Everything up to that row is
            // known to fall short.
            low = lowRow.Value.Key + 1;
            for (var round = 0; low < high; round++)
            {
                // Example: a bracket of keys 100..200 holding values 1000..2000, searched for
                // 1500, gives guess 150. The highValue > lowValue test keeps the divisor above
                // zero.
                long guess = round % 2 == 0 && highValue > lowValue
                    ? low + (long)((double)(value - lowValue) / (highValue - lowValue) * (high - low))
                    : low + (high - low) / 2;
                // Clamped into [low, high - 1] so every probe shrinks the bracket. high itself is
                // already known to qualify.
                int mid = (int)Math.Max(low, Math.Min(high - 1, guess));
                var row = FirstRowAtOrAfter(connection, table, keyColumn, column, mid);
                // A probe past the last row counts as qualifying, which moves the bracket left.
                if (row == null || row.Value.Value >= value)
                {
                    high = mid;
                    if (row != null) highValue = row.Value.Value;
                }
                else
                {
                    low = row.Value.Key + 1;
                    lowValue = row.Value.Value;
                }
            }
            // The result can be a key with no row of its own. The first row at or after it is the
            // first one that reaches value.
            return high;
        }

        /// <summary>First existing row at or after the key, with its sort value.</summary>
        private static (int Key, long Value)? FirstRowAtOrAfter(
            SqlConnection connection, string table, string keyColumn, string column, int key)
        {
            using (var command = SqlErp.Command(connection,
                       "SELECT TOP (1) " + keyColumn + ", " + column + " FROM " + table +
                       " WHERE " + keyColumn + " >= @k ORDER BY " + keyColumn))
            {
                command.Parameters.Add("@k", SqlDbType.Int).Value = key;
                using (var reader = command.ExecuteReader())
                {
                    if (!reader.Read() || reader.IsDBNull(1)) return null;
                    return (Convert.ToInt32(reader.GetValue(0)), Convert.ToInt64(reader.GetValue(1)));
                }
            }
        }

        private static bool IsAtOrAfter(SqlConnection connection, string table, string keyColumn, string column, int key, object value)
        {
            using (var command = SqlErp.Command(connection,
                       "SELECT TOP (1) " + column + " FROM " + table + " WHERE " + keyColumn + " >= @k ORDER BY " + keyColumn))
            {
                command.Parameters.Add("@k", SqlDbType.Int).Value = key;
                var actual = command.ExecuteScalar();
                // A key past the last row, or a NULL value, counts as at or after, so the search
                // moves left over it.
                if (actual == null || actual is DBNull) return true;
                // The stored value is converted to the runtime type of value before comparing, so
                // that type decides the ordering.
                return Comparer<object>.Default.Compare(Convert.ChangeType(actual, value.GetType(), CultureInfo.InvariantCulture), value) >= 0;
            }
        }
    }
}
