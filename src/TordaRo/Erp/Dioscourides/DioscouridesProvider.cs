/*
 * Reads one month of documents issued to funds, either from the ERP's SQL Server tables or from a
 * folder of JSON snapshot files, and turns each kept document into an ErpDocument with a suggested
 * code, a mapping key and notes. Both sources sit behind IData, so Classify applies the same rules
 * to either. It loads document types, fund customers, EOPYY type names, headers with their lines,
 * eDAPY items and per-customer text history, then drops cancelled or fully reversed documents. It
 * also drops documents whose derived declared month is not the requested one. For each remaining
 * document, SuggestCode applies a fixed order of rules. ProbeDatabase and ValidateSchema check
 * tables and columns before any reading starts.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using TordaRo.Core;
using TordaRo.Erp.Sql;

namespace TordaRo.Erp.Dioscourides
{
    /// <summary>
    /// ΔΙΟΣΚΟΥΡΙΔΗΣ (ILYDA). Διαβάζει τα παραστατικά προς ταμεία (DP_PAR_HEAD / DP_PAR_LINES)
    /// του μήνα, βρίσκει την περίοδο κάθε παραστατικού από το κείμενό του και προτείνει
    /// κωδικό ΦΣΑ. Ακυρωμένα και ολόκληρα αντιλογισμένα τιμολόγια δεν λαμβάνονται υπόψη.
    /// </summary>
    sealed class DioscouridesProvider : IErpProvider
    {
        public string Id { get { return "dioscourides"; } }
        public string DisplayName { get { return "ΔΙΟΣΚΟΥΡΙΔΗΣ (ILYDA)"; } }
        public bool IsImplemented { get { return true; } }
        public string[] KnownInstanceNames { get { return new[] { "SQLEXPRESS", "SQL_ILYDA" }; } }

        // ------------------------------------------------------------------
        public ErpDatabaseCandidate ProbeDatabase(SqlConnection masterConnection, string database)
        {
            // The name is bracket-quoted and then its single quotes are doubled, because it is
            // placed inside the N'...' literal given to OBJECT_ID. All RequiredTables tests are
            // joined with AND into one CASE, so a single round trip decides whether the database
            // is offered at all.
            string escaped = SqlErp.QuoteName(database).Replace("'", "''");
            // Όλοι οι πίνακες πρέπει να υπάρχουν· αλλιώς η βάση δεν παρουσιάζεται καθόλου.
            string tables = string.Join(" AND ",
                RequiredTables.Select(t => "OBJECT_ID(N'" + escaped + ".dbo." + t + "') IS NOT NULL"));
            using (SqlCommand check = SqlErp.Command(masterConnection, "SELECT CASE WHEN " + tables + " THEN 1 ELSE 0 END"))
            {
                // A null result means the database is not a candidate, for example when any one
                // required table is absent.
                if (Convert.ToInt32(check.ExecuteScalar()) != 1) return null;
            }

            // NameRank is 1 only for a database named FARMAKIO in any letter case, and 0 for every
            // other name.
            var candidate = new ErpDatabaseCandidate
            {
                Name = database,
                NameRank = string.Equals(database, "FARMAKIO", StringComparison.OrdinalIgnoreCase) ? 1 : 0,
            };

            // LastActivity is the latest HME_PAR before two days from now, so dates further in the
            // future are ignored. With no rows, MAX yields NULL, which arrives as DBNull, so the
            // type test fails and LastActivity keeps its default.
            using (SqlCommand last = SqlErp.Command(masterConnection, "SELECT MAX(HME_PAR) FROM " + SqlErp.QuoteName(database) + ".dbo.DP_PAR_HEAD WHERE HME_PAR < DATEADD(day, 2, GETDATE())"))
            {
                object value = last.ExecuteScalar();
                if (value is DateTime date) candidate.LastActivity = date;
            }

            // Session counting is optional: any SqlException from the DMV query is only logged,
            // and the candidate is still returned with its session count left at the default.
            try
            {
                // Counts user sessions connected to this database whose program_name starts with
                // the fixed prefix in the LIKE pattern.
                using (SqlCommand sessions = SqlErp.Command(masterConnection, "SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1 AND program_name LIKE N'MegaTron%' AND database_id = DB_ID(@db)"))
                {
                    sessions.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = database;
                    candidate.ErpClientSessions = Convert.ToInt32(sessions.ExecuteScalar());
                }
            }
            catch (SqlException ex)
            {
                Log.Info("Session check not available: " + ex.Message);
            }

            return candidate;
        }

        // ------------------------------------------------------------------
        public ErpMonthResult ReadMonth(ErpConnectionSettings connectionSettings, ReferenceMonth month, System.Threading.CancellationToken cancellation)
        {
            try
            {
                // The connection lives only inside this using, so the SqlData built on it below
                // must not be kept after ReadMonth returns.
                using (SqlConnection connection = SqlErp.Open(connectionSettings))
                {
                    // The schema is checked first, so a wrong database produces an ErpException
                    // listing the missing objects instead of a failing query halfway through
                    // Classify.
                    ValidateSchema(connection, connectionSettings);
                    return Classify(new SqlData(connection), month, DisplayName + " · " + connectionSettings.Describe(), cancellation);
                }
            }
            catch (SqlException ex)
            {
                // If the token was cancelled when the SQL error surfaced, the cancellation is
                // raised instead of a translated connection error.
                cancellation.ThrowIfCancellationRequested();
                throw SqlErp.Translate(ex, connectionSettings);
            }
        }

        /// <summary>
        /// Επανάληψη της ταξινόμησης από αρχεία JSON ενός snapshot
        /// (types/customers_afm/customers_idika/eopyy_types/headers/lines/edapy).
        /// </summary>
        internal static ErpMonthResult Replay(string snapshotFolder, ReferenceMonth month)
        {
            // Replays the same classification against JSON files in the folder. It uses
            // CancellationToken.None, so a replay cannot be cancelled.
            return Classify(new SnapshotData(snapshotFolder), month,
                "ΔΙΟΣΚΟΥΡΙΔΗΣ (ILYDA) · snapshot " + snapshotFolder, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Shared core for live and snapshot reads: all data is fetched first, then one pass over
        /// the headers decides, for each document, whether it is kept, counted as cancelled or
        /// counted as reversed.
        /// </summary>
        private static ErpMonthResult Classify(IData data, ReferenceMonth month, string source, System.Threading.CancellationToken cancellation)
        {
            ErpMonthResult result = new ErpMonthResult
            {
                Month = month,
                ReadAt = DateTime.Now,
                Source = source,
            };
            // Counts documents of the requested month that are left out as cancelled, either
            // through status "9" or through a matching cancellation document.
            int cancelled = 0;

            Dictionary<string, DocType> types = data.DocumentTypes();
            Dictionary<string, Customer> customers = data.FundCustomers();
            // Τύποι τιμολόγησης ΕΟΠΥΥ του ίδιου του ERP (DI_PP_EOP_TYP_TIMOL).
            Dictionary<string, string> eopyyTypeNames = data.EopyyTypeNames();
            cancellation.ThrowIfCancellationRequested();

            // Τα παραστατικά φορτώνονται από τον προηγούμενο μήνα έως την τελευταία ημέρα
            // έκδοσης· η περίοδος του καθενός βγαίνει από το κείμενό του.
            var headers = data.Headers(customers, month.Start.AddMonths(-1), month.LastIssueExclusive);
            // Lines are fetched for every loaded header, including those from the previous month,
            // because the period of each document is derived from its line text.
            var linesByDocument = data.Lines(headers.Select(h => h.Id));
            // eDAPY items start three months before the month, so a document whose text points at
            // an earlier period can still be matched against that period's prescriptions.
            var allEdapy = data.Edapy(month.Start.AddMonths(-3), month.LastIssueExclusive);
            // Only customers having at least one header whose type is a consumables type get a
            // text history, which keeps the 24-month query small.
            var edapyCustomers = headers
                .Where(h => { DocType t; return types.TryGetValue(h.Type, out t) && t.Consumables; })
                .Select(h => h.CustomerKey).Distinct().ToList();
            // Ιστορικό κειμένων ανά πελάτη με τιμολόγια αναλωσίμων.
            var customerHistory = CustomerHistory(data, customers, edapyCustomers,
                month.Start.AddMonths(-24), month.LastIssueExclusive);
            // This is the last cancellation checkpoint: the loop below does no I/O and does not
            // check the token again.
            cancellation.ThrowIfCancellationRequested();

            // Ακυρωτικά και πιστωτικά που δείχνουν το παραστατικό που ακυρώνουν.
            var cancelling = headers.Where(h => h.Cancels.Length > 0 && h.Number.Length > 0
                    && h.Status != "9" && types.ContainsKey(h.Type)
                    && (types[h.Type].Kind == DocKind.Cancellation || types[h.Type].Kind == DocKind.Credit))
                .ToList();
            // Keys of documents voided by cancellation documents. Example: a cancellation for
            // customer "1/DAP" pointing at number "123" with total -45.5 gives "1/DAP|123|45.50",
            // which matches an invoice 123 of 45.50 for the same customer because CancelKey uses
            // the absolute total.
            var cancelledKeys = new HashSet<string>(cancelling
                .Where(h => types[h.Type].Kind == DocKind.Cancellation)
                .Select(h => CancelKey(h.CustomerKey, h.Cancels, h.Total)), StringComparer.OrdinalIgnoreCase);
            // Credits pointing at an invoice with the same absolute total mark it as fully
            // reversed, so a partial credit never matches. Headers arrive ordered by date and id,
            // so when several credits share a key, the earliest one is kept and ToDictionary never
            // sees a duplicate key.
            var invoiceReplaced = cancelling.Where(h => types[h.Type].Kind == DocKind.Credit)
                .GroupBy(h => CancelKey(h.CustomerKey, h.Cancels, h.Total), StringComparer.OrdinalIgnoreCase)
                .ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);

            // Holds "invoice → credit" number pairs for the summary message.
            List<string> reversed = new List<string>();
            foreach (Header h in headers)
            {
                DocType type;
                Customer customer;
                // Unknown types, Other and cancellation documents themselves are skipped. Credits
                // continue and later become negative documents.
                if (!types.TryGetValue(h.Type, out type) || type.Kind == DocKind.Other || type.Kind == DocKind.Cancellation) continue;
                // Also skipped are documents of customers outside the fund set, those with an
                // empty number and those with a zero total; a NULL SYN_AXIA has already been
                // turned into zero.
                if (!customers.TryGetValue(h.CustomerKey, out customer) || h.Number.Length == 0 || h.Total == 0m) continue;

                List<Line> lines;
                // A document without lines leaves the out value null, so the next line substitutes
                // an empty list.
                linesByDocument.TryGetValue(h.Id, out lines);
                lines = lines ?? new List<Line>();
                // The uppercased line texts joined with " | " are the only text used for the
                // period, and, combined with the customer name, for the code rules.
                string lineText = FundCodes.Upper(string.Join(" | ", lines.Select(l => l.Text)));
                string periodNote;
                // May return the previous month of issue together with a note when the text gives
                // no usable month.
                ReferenceMonth period = PeriodOf(h, lineText, out periodNote);
                string mixedPeriodNote;
                // DeclaredWith decides the month the document is declared in from its period and
                // issue date. Only documents whose declared month equals the requested one go on,
                // so the cancelled and reversed counts cover only this month.
                ReferenceMonth declaredMonth = ReferenceMonth.DeclaredWith(period, h.Date, out mixedPeriodNote);
                if (declaredMonth != month) continue;
                // Status "9" and a matching cancellation key both count as cancelled. These tests
                // come after the month test so that other months' cancellations are not counted.
                if (h.Status == "9" || cancelledKeys.Contains(CancelKey(h.CustomerKey, h.Number, h.Total))) { cancelled++; continue; }
                Header replacing;
                // Only invoices can be reversed. The credit itself still passes this test and is
                // added as a negative document further down.
                if (type.Kind == DocKind.Invoice && invoiceReplaced.TryGetValue(CancelKey(h.CustomerKey, h.Number, h.Total), out replacing))
                {
                    reversed.Add(h.Number + " → " + replacing.Number);
                    continue;
                }
                // Prescriptions match on the customer code, ignoring case, and on the document's
                // period rather than on its declared month.
                var prescribed = allEdapy.Where(e => string.Equals(e.Customer, customer.Code, StringComparison.OrdinalIgnoreCase)
                    && e.Month == period).ToList();
                List<HistoryText> history;
                // The current document is removed from its own history so it cannot confirm its
                // own category.
                customerHistory.TryGetValue(h.CustomerKey, out history);
                ErpDocument doc = ToDocument(h, type, customer, lines, lineText, period, declaredMonth, prescribed,
                    (history ?? new List<HistoryText>()).Where(x => x.Id != h.Id).ToList());
                // Τιμολόγια με τύπο τιμολόγησης ΕΟΠΥΥ: κατηγορία η ονομασία του τύπου στο ERP.
                string eopyyCategory;
                // ":EOP-" appears only when SuggestCode used the ERP's EOPYY invoice type; then
                // the ERP's own name for that type replaces the category taken from the first
                // line, if the name is known.
                if (doc.MappingKey.Contains(":EOP-") && eopyyTypeNames.TryGetValue(h.EopyyType, out eopyyCategory))
                    doc.Category = eopyyCategory;
                // Credits get no period notes. A mixed-period note takes precedence, so at most
                // one period note is added.
                if (type.Kind != DocKind.Credit)
                {
                    if (mixedPeriodNote != null) doc.Notes.Add(mixedPeriodNote);
                    else if (periodNote != null) doc.Notes.Add(periodNote);
                }
                result.Documents.Add(doc);
            }

            // Singular and plural wording for the skipped counts; no message is added when a count
            // is zero.
            if (cancelled > 0) result.Messages.Add(cancelled == 1
                ? "1 ακυρωμένο παραστατικό ταμείου δεν λαμβάνεται υπόψη."
                : cancelled + " ακυρωμένα παραστατικά ταμείων δεν λαμβάνονται υπόψη.");
            if (reversed.Count > 0) result.Messages.Add((reversed.Count == 1
                ? "1 τιμολόγιο αντιλογίστηκε" : reversed.Count + " τιμολόγια αντιλογίστηκαν")
                + " ολόκληρα με πιστωτικό και δεν λαμβάνονται υπόψη (" + string.Join(", ", reversed) + ").");

            // The invariant culture keeps the logged numbers free of local formatting.
            Log.Info(string.Format(System.Globalization.CultureInfo.InvariantCulture,
                "ΔΙΟΣΚΟΥΡΙΔΗΣ {0}: {1} documents, {2} cancelled and {3} reversed left out.",
                month.ToKey(), result.Documents.Count, cancelled, reversed.Count));
            return result;
        }

        /// <summary>
        /// Trims and collapses each whitespace run to one space, and treats null as empty. Example:
        /// "  A   12 " becomes "A 12", so numbers written with different spacing give equal cancel
        /// keys.
        /// </summary>
        private static string Number(string raw)
        {
            return Regex.Replace((raw ?? "").Trim(), @"\s+", " ");
        }

        /// <summary>
        /// Combines customer key, number and absolute total with two decimals in invariant culture.
        /// Example: ("1/DAP", "77", -12.5) gives "1/DAP|77|12.50".
        /// </summary>
        private static string CancelKey(string customerKey, string number, decimal total)
        {
            return customerKey + "|" + number + "|" + Math.Abs(total).ToString("0.00", System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Κλειδί πελάτη: «κωδικός εταιρείας/κωδικός πελάτη».
        /// </summary>
        private static string CustomerKey(string company, string code)
        {
            // Company code is only trimmed while the customer code is also uppercased. Example: ("
            // 1 ", "dap2") gives "1/DAP2". The dictionaries holding these keys ignore case anyway.
            return (company ?? "").Trim() + "/" + (code ?? "").Trim().ToUpperInvariant();
        }

        /// <summary>
        /// Ιστορικό κειμένων ανά πελάτη: τα παραστατικά του πελάτη στο διάστημα, με το
        /// κείμενο των γραμμών τους και την πρώτη γραμμή που αναφέρει κατηγορία.
        /// </summary>
        private static Dictionary<string, List<HistoryText>> CustomerHistory(
            IData data, Dictionary<string, Customer> customers, List<string> customerKeys, DateTime from, DateTime to)
        {
            // Keys ignore case, like the customer dictionary they are looked up against.
            Dictionary<string, List<HistoryText>> result = new Dictionary<string, List<HistoryText>>(StringComparer.OrdinalIgnoreCase);
            // With no consumables customers nothing is queried and the result is empty.
            if (customerKeys.Count == 0) return result;

            HashSet<string> wanted = new HashSet<string>(customerKeys, StringComparer.OrdinalIgnoreCase);
            // Restricting the customers restricts the code list used by Headers to the wanted
            // customers only.
            var byCode = customers.Where(c => wanted.Contains(c.Key))
                .ToDictionary(c => c.Key, c => c.Value, StringComparer.OrdinalIgnoreCase);

            // Headers filter on customer code alone, so rows are filtered again on the full
            // company/code key.
            var rows = data.Headers(byCode, from, to).Where(d => wanted.Contains(d.CustomerKey)).ToList();
            Dictionary<decimal, List<Line>> linesByDocument = data.Lines(rows.Select(d => d.Id));
            foreach (Header h in rows)
            {
                List<Line> lines;
                // Documents without lines give no text and are left out of the history.
                if (!linesByDocument.TryGetValue(h.Id, out lines)) continue;
                List<HistoryText> list;
                if (!result.TryGetValue(h.CustomerKey, out list)) result[h.CustomerKey] = list = new List<HistoryText>();
                // The 24-month window reaches up to the month being read, so current documents
                // appear here too; Classify removes each document from its own list.
                string text = FundCodes.Upper(string.Join(" | ", lines.Select(l => l.Text)));
                // Το δείγμα που δείχνεται: η πρώτη γραμμή που αναφέρει κατηγορία.
                string shown = lines.Select(l => l.Text)
                    .FirstOrDefault(t => TextCategory(FundCodes.Upper(t), true) != null) ?? "";
                // Shown is the first line whose text yields any category, MIXED included, or ""
                // when none does.
                list.Add(new HistoryText { Id = h.Id, Number = h.Number, Text = text, Shown = shown });
            }
            return result;
        }

        /// <summary>Κατηγορία από το κείμενο (71/72/73), «MIXED» αν αναφέρει πολλές, null αν
        /// καμία. Με generic=false το «ΑΝΑΛΩΣΙΜ» δεν μετρά.</summary>
        private static string TextCategory(string upper, bool generic = true)
        {
            // Expects already uppercased text and tests substrings. Example: "ΓΑΛΑ ΔΙΑΤΡΟΦΗΣ"
            // gives "72"; "ΟΡΘΟΠΕΔΙΚΑ ΚΑΙ ΑΝΑΛΩΣΙΜΑ" finds 73 and 71 and gives "MIXED". With
            // generic=false, "ΑΝΑΛΩΣΙΜΑ" alone gives null.
            HashSet<string> found = new HashSet<string>();
            if (upper.Contains("ΔΙΑΤΡΟΦ") || upper.Contains("ΔΙΑΙΤΗΤ")) found.Add("72");
            if (upper.Contains("ΟΡΘΟΠ") || upper.Contains("ΑΝΑΠΝ") || upper.Contains("ΑΚΟΥΣΤ") || upper.Contains("ΒΑΡΗΚ")) found.Add("73");
            if ((generic && upper.Contains("ΑΝΑΛΩΣΙΜ")) || upper.Contains("ΥΓΕΙΟΝΟΜ") || upper.Contains("ΥΓ.ΥΛΙΚ")) found.Add("71");
            return found.Count == 0 ? null : (found.Count == 1 ? found.First() : "MIXED");
        }

        /// <summary>
        /// Κατηγορία του πελάτη από τον τίτλο του ή από τον κωδικό DAP/DAPE. Επιστρέφει και
        /// αν ο πελάτης είναι Ευρωπαϊκής Κάρτας.
        /// </summary>
        private static string CustomerCategory(Customer customer, out bool european, out string source)
        {
            // The European flag comes from the title. A title naming exactly one category wins
            // over the code.
            string title = FundCodes.Upper(customer.Title);
            european = title.Contains("ΕΥΡ.") || title.Contains("ΕΥΡΩΠ");
            string fromText = TextCategory(title);
            if (fromText != null && fromText != "MIXED")
            {
                source = "«" + customer.Title + "»";
                return fromText;
            }
            // Κωδικός DAP[E][2|3]: «E» Ευρωπαϊκή Κάρτα, 2 → 72, 3 → 73, αλλιώς 71.
            Match m = Regex.Match(customer.Code ?? "", @"^DAP(E?)([23]?)$", RegexOptions.IgnoreCase);
            // A title naming several categories (MIXED) blocks the code rule too, so such a
            // customer gets no category and a null source.
            if (fromText == null && m.Success)
            {
                european |= m.Groups[1].Length > 0;
                source = "κωδικός πελάτη " + customer.Code;
                if (m.Groups[2].Value == "2") return "72";
                if (m.Groups[2].Value == "3") return "73";
                return "71";
            }
            source = null;
            return null;
        }

        /// <summary>Κωδικός ΦΣΑ και κλειδί αντιστοίχισης ανά κατηγορία, απλή ή Ευρωπαϊκής Κάρτας.</summary>
        private static Tuple<string, string> DapyCode(string category, bool european)
        {
            // Any category other than 72 or 73, null included, falls to supplies. Example: ("73",
            // true) gives ("76", "EU-ORTHO"), and ("72", false) gives ("72", "DIET").
            switch (category)
            {
                case "72": return european ? new Tuple<string, string>("75", "EU-DIET") : new Tuple<string, string>("72", "DIET");
                case "73": return european ? new Tuple<string, string>("76", "EU-ORTHO") : new Tuple<string, string>("73", "ORTHO");
                default: return european ? new Tuple<string, string>("74", "EU-SUPPLIES") : new Tuple<string, string>("71", "SUPPLIES");
            }
        }

        private static DocType NewDocType(string name, string cancelFlag)
        {
            // Names are trimmed and uppercased before the tests. Null name or flag is treated as
            // empty.
            name = (name ?? "").Trim();
            string upper = FundCodes.Upper(name);
            DocKind kind;
            // The cancel flag or a name starting with ΑΚΥΡ is tested first, so a cancelling credit
            // note is a Cancellation. Credit comes next. An invoice needs ΤΙΜΟΛ or ΤΙΜ. and none
            // of the excluded stems. Example: "ΤΙΜΟΛΟΓΙΟ ΑΓΟΡΩΝ" is Other.
            if ((cancelFlag ?? "").Trim() == "1" || upper.StartsWith("ΑΚΥΡ")) kind = DocKind.Cancellation;
            else if (upper.Contains("ΠΙΣΤΩΤ") || upper.Contains("ΠΙΣΤ.")) kind = DocKind.Credit;
            else if ((upper.Contains("ΤΙΜΟΛ") || upper.Contains("ΤΙΜ.")) && !upper.Contains("ΠΡΟΤΙΜ") && !upper.Contains("ΑΓΟΡ") && !upper.Contains("ΕΞΟΔ")) kind = DocKind.Invoice;
            else kind = DocKind.Other;
            // Consumables is set from the name independently of the kind.
            return new DocType { Name = name, Kind = kind, Consumables = upper.Contains("ΑΝΑΛΩΣ") };
        }

        /// <summary>
        /// Collects every missing table and column before failing, so a single error reports all
        /// problems.
        /// </summary>
        private static void ValidateSchema(SqlConnection connection, ErpConnectionSettings settings)
        {
            List<string> missing = new List<string>();
            foreach (string table in RequiredTables)
            {
                // OBJECT_ID returns NULL both when the table is absent and when the user cannot
                // see it, which is why the message also mentions read permission.
                using (SqlCommand c = SqlErp.Command(connection, "SELECT OBJECT_ID(@t)"))
                {
                    c.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + table;
                    if (c.ExecuteScalar() is DBNull) missing.Add(table);
                }
            }
            // Columns of a missing table are not probed, so each missing table appears once
            // instead of once per column.
            foreach (var requirement in RequiredColumns.Where(r => !missing.Contains(r.Item1)))
            {
                string table = requirement.Item1;
                foreach (string column in requirement.Item2)
                {
                    // COL_LENGTH returns NULL for a missing column, and that arrives as DBNull.
                    using (SqlCommand c = SqlErp.Command(connection, "SELECT COL_LENGTH(@t, @c)"))
                    {
                        c.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + table;
                        c.Parameters.Add("@c", SqlDbType.NVarChar, 128).Value = column;
                        if (c.ExecuteScalar() is DBNull) missing.Add(table + "." + column);
                    }
                }
            }
            // The full list goes to the log; the user message shows at most five entries, followed
            // by "…" when there are more.
            if (missing.Count == 0) return;
            Log.Warn("ΔΙΟΣΚΟΥΡΙΔΗΣ schema mismatch: " + string.Join(", ", missing), null);
            throw new ErpException("Η βάση «" + settings.Database + "» δεν έχει τη μορφή ΔΙΟΣΚΟΥΡΙΔΗ που γνωρίζει η εφαρμογή "
                                   + "(λείπουν: " + string.Join(", ", missing.Take(5)) + (missing.Count > 5 ? ", …" : "")
                                   + "). Ελέγξτε ότι επιλέξατε τη σωστή βάση ή ότι ο χρήστης έχει δικαίωμα ανάγνωσης (db_datareader).");
        }

        private static Dictionary<string, DocType> DocumentTypes(SqlConnection connection)
        {
            var result = new Dictionary<string, DocType>(StringComparer.OrdinalIgnoreCase);
            // Reads all document types in one query. A row with a NULL code is skipped, and a
            // repeated code keeps the last row read.
            using (SqlCommand c = SqlErp.Command(connection, "SELECT KPP_TYP_PAR, PER_TYP_PAR, FL_CANCEL FROM dbo.PP_TYP_PAR"))
            using (SqlDataReader r = c.ExecuteReader())
                while (r.Read())
                {
                    if (r.IsDBNull(0)) continue;
                    result[Convert.ToString(r.GetValue(0)).Trim()] = NewDocType(
                        r.IsDBNull(1) ? "" : Convert.ToString(r.GetValue(1)),
                        r.IsDBNull(2) ? "" : Convert.ToString(r.GetValue(2)));
                }
            return result;
        }

        /// <summary>
        /// Συνταγές eΔΑΠΥ που εκτελέστηκαν στο διάστημα, με την κατηγορία που προκύπτει
        /// από την περιγραφή τους. Κενή λίστα σε βάσεις χωρίς τους πίνακες eΔΑΠΥ.
        /// </summary>
        private static List<EdapyItem> EdapyItems(SqlConnection connection, DateTime from, DateTime to)
        {
            var result = new List<EdapyItem>();
            // The IF guard makes databases without the eDAPY tables or columns return no result
            // set, so Read returns false at once and the list stays empty. The execution date
            // window is inclusive at the start and exclusive at the end.
            using (SqlCommand c = SqlErp.Command(connection, @"
IF OBJECT_ID(N'dbo.DI_ESYNTAGH_EDAPY') IS NOT NULL AND OBJECT_ID(N'dbo.DI_ESYNTAGH_EDAPY_EXEC') IS NOT NULL
   AND COL_LENGTH(N'dbo.DI_ESYNTAGH_EDAPY', N'ASF_TAM') IS NOT NULL AND COL_LENGTH(N'dbo.DI_ESYNTAGH_EDAPY_EXEC', N'EDAPY_CODE') IS NOT NULL
    SELECT e.ASF_TAM, e.HME_EKTEL, x.EDAPY_CODE, x.DESCR
    FROM dbo.DI_ESYNTAGH_EDAPY e JOIN dbo.DI_ESYNTAGH_EDAPY_EXEC x ON x.GUID_DI_ESYNTAGH_EDAPY = e.GUID_DI_ESYNTAGH_EDAPY
    WHERE e.HME_EKTEL >= @from AND e.HME_EKTEL < @to"))
            {
                c.Parameters.Add("@from", SqlDbType.DateTime).Value = from;
                c.Parameters.Add("@to", SqlDbType.DateTime).Value = to;
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read())
                    {
                        // Rows without a fund code or an execution date cannot be matched to a
                        // customer and month, so they are skipped.
                        if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                        string description = Text(r, 3).Trim();
                        result.Add(new EdapyItem
                        {
                            Customer = Text(r, 0).Trim(),
                            Month = ReferenceMonth.Of(Convert.ToDateTime(r.GetValue(1))),
                            Description = description,
                            FsaCode = EdapyFsaCode(Text(r, 2).Trim(), description),
                        });
                    }
            }
            return result;
        }

        /// <summary>
        /// Κατηγορία συνταγής eΔΑΠΥ από την περιγραφή του είδους: 73 συσκευές, 71 υγειονομικό
        /// υλικό, 72 διατροφή (και ποσότητα σε γραμμάρια)· null αν δεν προκύπτει μία μόνο.
        /// </summary>
        private static string EdapyFsaCode(string edapyCode, string description)
        {
            // The appended space lets "NAN " match at the very end of a description. Each word
            // list adds its category once; when two or three lists match, the result is null.
            string text = FundCodes.Upper(description) + " ";
            HashSet<string> found = new HashSet<string>();
            if (DeviceWords.Any(text.Contains)) found.Add("73");
            if (SupplyWords.Any(text.Contains)) found.Add("71");
            if (NutritionWords.Any(text.Contains)) found.Add("72");
            // The grams rule applies only when no word matched. Example: "ΓΑΛΑ 400 GR" already
            // matched ΓΑΛΑ, while "XYZ 400GR" matches only this rule and gives "72".
            if (found.Count == 0 && Regex.IsMatch(text, @"\d\s?(G|GR|ΓΡ)\b")) found.Add("72");
            return found.Count == 1 ? found.First() : null;
        }

        /// <summary>
        /// Τύποι τιμολόγησης ΕΟΠΥΥ του ERP (DI_PP_EOP_TYP_TIMOL, KOD_ANTIST → PER_EOP_TYP_TIMOL),
        /// σε βάσεις που έχουν τον πίνακα.
        /// </summary>
        private static Dictionary<string, string> EopyyTypeNames(SqlConnection connection)
        {
            // Keys ignore case, matching how REFFER_HEAD values are looked up in Classify.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            // Databases without the table or its KOD_ANTIST column return no result set, so the
            // dictionary stays empty. Rows with a NULL key or name are skipped, and a repeated key
            // keeps the last row.
            using (SqlCommand c = SqlErp.Command(connection, @"
IF OBJECT_ID(N'dbo.DI_PP_EOP_TYP_TIMOL') IS NOT NULL AND COL_LENGTH(N'dbo.DI_PP_EOP_TYP_TIMOL', N'KOD_ANTIST') IS NOT NULL
    SELECT KOD_ANTIST, PER_EOP_TYP_TIMOL FROM dbo.DI_PP_EOP_TYP_TIMOL"))
            using (SqlDataReader r = c.ExecuteReader())
                while (r.Read())
                {
                    if (r.IsDBNull(0) || r.IsDBNull(1)) continue;
                    result[Text(r, 0).Trim()] = Text(r, 1).Trim();
                }
            return result;
        }

        /// <summary>
        /// Πελάτες-ταμεία: πελάτες με ΑΦΜ γνωστού ταμείου, και όσοι έχουν ταμεία ΗΔΙΚΑ
        /// (PE_PEL_PRO_HEAD_IDIKA_ASF) όπου υπάρχει ο πίνακας.
        /// </summary>
        private static Dictionary<string, Customer> FundCustomers(SqlConnection connection)
        {
            // Merges two customer sources into one dictionary keyed by company/code: customers
            // whose AFM is a known fund, then customers listed in the IDIKA table.
            var customers = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
            List<string> afms = FundCodes.KnownFundAfms.ToList();
            // DIA_TIT (διάφορος τίτλος) — μόνο σε βάσεις που το έχουν.
            string titleExpr = HasColumn(connection, "PE_PEL_PRO_HEAD", "DIA_TIT") ? "p.DIA_TIT" : "NULL";
            // Each AFM gets its own parameter: @a0, @a1 and so on in list order.
            string sql = "SELECT p.KPP_KOD_ETA, p.PEL_PRO_CODE, p.EPONYM, p.AFM, " + titleExpr + " FROM dbo.PE_PEL_PRO_HEAD p WHERE p.FL_PEL_PRO = '1' AND p.AFM IN ("
                         + string.Join(",", afms.Select((a, i) => "@a" + i)) + ")";
            using (SqlCommand c = SqlErp.Command(connection, sql))
            {
                for (int i = 0; i < afms.Count; i++)
                    c.Parameters.Add("@a" + i, SqlDbType.VarChar, 20).Value = afms[i];
                ReadCustomers(c, customers);
            }
            bool hasIdikaTable = false;
            using (SqlCommand c = SqlErp.Command(connection, "SELECT CASE WHEN OBJECT_ID(N'dbo.PE_PEL_PRO_HEAD_IDIKA_ASF') IS NULL THEN 0 ELSE 1 END"))
                hasIdikaTable = Convert.ToInt32(c.ExecuteScalar()) == 1;
            // Without the IDIKA table, only the AFM customers are returned.
            if (!hasIdikaTable) return customers;
            // One row per customer and IDIKA fund code, merged by key, so a customer already found
            // by AFM simply gains its IDIKA codes.
            using (SqlCommand c = SqlErp.Command(connection, @"
SELECT p.KPP_KOD_ETA, p.PEL_PRO_CODE, p.EPONYM, p.AFM, " + titleExpr + @", a.IDIKA_ASF_TAM_CODE
FROM dbo.PE_PEL_PRO_HEAD_IDIKA_ASF a
JOIN dbo.PE_PEL_PRO_HEAD p ON p.FL_PEL_PRO = a.FL_PEL_PRO AND p.KPP_KOD_ETA = a.KPP_KOD_ETA AND p.PEL_PRO_CODE = a.PEL_PRO_CODE
WHERE a.FL_PEL_PRO = '1'"))
                ReadCustomers(c, customers, true);
            return customers;
        }

        /// <summary>
        /// The first row seen for a key creates the customer. Later rows only add IDIKA codes, and
        /// only when withIdika is set, so column 5 is never read from the five-column AFM query.
        /// </summary>
        private static void ReadCustomers(SqlCommand cmd, Dictionary<string, Customer> customers, bool withIdika = false)
        {
            using (SqlDataReader r = cmd.ExecuteReader())
                while (r.Read())
                {
                    string key = CustomerKey(Text(r, 0), Text(r, 1));
                    Customer customer;
                    if (!customers.TryGetValue(key, out customer)) customers[key] = customer = new Customer
                    {
                        Code = Text(r, 1).Trim(),
                        Name = Text(r, 2).Trim(),
                        Afm = Text(r, 3).Trim(),
                        Title = Text(r, 4).Trim(),
                    };
                    int i;
                    // Codes that are not integers in invariant culture are ignored.
                    if (withIdika && !r.IsDBNull(5) && int.TryParse(Convert.ToString(r.GetValue(5), System.Globalization.CultureInfo.InvariantCulture).Trim(), out i))
                        customer.IdikaFunds.Add(i);
                }
        }

        /// <summary>
        /// Returns true when COL_LENGTH is not NULL, that is, when the column exists.
        /// </summary>
        private static bool HasColumn(SqlConnection connection, string table, string column)
        {
            using (SqlCommand c = SqlErp.Command(connection, "SELECT COL_LENGTH(@t, @c)"))
            {
                c.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + table;
                c.Parameters.Add("@c", SqlDbType.NVarChar, 128).Value = column;
                return !(c.ExecuteScalar() is DBNull);
            }
        }

        /// <summary>
        /// NULL becomes "", and other values are formatted in invariant culture, so every caller
        /// can Trim without a null check.
        /// </summary>
        private static string Text(SqlDataReader r, int i)
        {
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), System.Globalization.CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Filters by customer code only, not company, so callers that need exact customers filter
        /// again on CustomerKey.
        /// </summary>
        private static List<Header> ReadHeaders(SqlConnection connection, Dictionary<string, Customer> customers, DateTime from, DateTime to)
        {
            var docs = new List<Header>();
            // Φίλτρο με τον κωδικό πελάτη (PEL_PRO_CODE).
            var codes = customers.Values.Select(c => c.Code).Distinct(StringComparer.OrdinalIgnoreCase).ToList();
            // With no fund customers nothing is queried.
            if (codes.Count == 0) return docs;

            // DP_PAR_HEAD.SXE_DEL_APO: το παραστατικό που ακυρώνει, όπου υπάρχει η στήλη.
            // DP_PAR_HEAD.REFFER_HEAD: ο τύπος τιμολόγησης ΕΟΠΥΥ.
            string cancelExpr = HasColumn(connection, "DP_PAR_HEAD", "SXE_DEL_APO") ? "h.SXE_DEL_APO" : "NULL";
            string sql = @"
SELECT h.RN_DP_PAR_HEAD, h.HME_PAR, h.KPP_TYP_PAR, h.PAR_NBR, h.KPP_KOD_ETA, h.PEL_PRO_CODE, h.SYN_AXIA, h.FL_STATUS, h.REFFER_HEAD,
  h.PARAT_1, h.PARAT_2, h.PARAT_3, " + cancelExpr + @"
FROM dbo.DP_PAR_HEAD h
WHERE h.FL_PEL_PRO = '1' AND h.PEL_PRO_CODE IN (" + string.Join(",", codes.Select((c, i) => "@c" + i)) + @")
  AND h.HME_PAR >= @from AND h.HME_PAR < @to
ORDER BY h.HME_PAR, h.RN_DP_PAR_HEAD";
            // The date window is inclusive at from and exclusive at to. Ordering by date and id
            // fixes which credit is kept first in Classify.
            using (SqlCommand c = SqlErp.Command(connection, sql))
            {
                // Each customer code gets its own parameter: @c0, @c1 and so on.
                for (int i = 0; i < codes.Count; i++) c.Parameters.Add("@c" + i, SqlDbType.VarChar, 50).Value = codes[i];
                c.Parameters.Add("@from", SqlDbType.DateTime).Value = from;
                c.Parameters.Add("@to", SqlDbType.DateTime).Value = to;
                // A NULL total becomes zero, so Classify skips the document. Totals are rounded
                // away from zero to two decimals: 10.005 becomes 10.01. Remarks joins PARAT_1 to
                // PARAT_3 with spaces.
                using (SqlDataReader r = c.ExecuteReader())
                    while (r.Read()) docs.Add(new Header
                    {
                        Id = Convert.ToDecimal(r.GetValue(0)),
                        Date = Convert.ToDateTime(r.GetValue(1)),
                        Type = Text(r, 2).Trim(),
                        Number = Number(Text(r, 3)),
                        CustomerKey = CustomerKey(Text(r, 4), Text(r, 5)),
                        Total = r.IsDBNull(6) ? 0m : Math.Round(Convert.ToDecimal(r.GetValue(6)), 2, MidpointRounding.AwayFromZero),
                        Status = Text(r, 7).Trim(),
                        EopyyType = Text(r, 8).Trim(),
                        Remarks = string.Join(" ", new[] { Text(r, 9), Text(r, 10), Text(r, 11) }).Trim(),
                        Cancels = Number(Text(r, 12)),
                    });
            }
            return docs;
        }

        /// <summary>
        /// Documents with no lines are absent from the result, and an empty id list runs no query.
        /// </summary>
        private static Dictionary<decimal, List<Line>> ReadLines(SqlConnection connection, IEnumerable<decimal> documentIds)
        {
            var result = new Dictionary<decimal, List<Line>>();
            // Γραμμές σε ομάδες των 200 παραστατικών.
            foreach (var batch in documentIds.Distinct().Select((id, i) => new { id, i }).GroupBy(x => x.i / 200, x => x.id))
            {
                // Invariant formatting keeps decimal ids as plain SQL literals such as 1234.
                string ids = string.Join(",", batch.Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture)));
                // Lines keep their RN_DP_PAR_LINES order, which matters because the first
                // qualifying line becomes the title and the history sample.
                using (SqlCommand c = SqlErp.Command(connection, "SELECT RN_DP_PAR_HEAD, EID_PERIGR, AXIA, AXI_FPA FROM dbo.DP_PAR_LINES WHERE RN_DP_PAR_HEAD IN (" + ids + ") ORDER BY RN_DP_PAR_HEAD, RN_DP_PAR_LINES"))
                {
                    using (SqlDataReader r = c.ExecuteReader())
                        while (r.Read())
                        {
                            decimal id = Convert.ToDecimal(r.GetValue(0));
                            List<Line> lines;
                            if (!result.TryGetValue(id, out lines)) result[id] = lines = new List<Line>();
                            lines.Add(new Line
                            {
                                Text = Text(r, 1).Trim(),
                                Net = r.IsDBNull(2) ? 0m : Convert.ToDecimal(r.GetValue(2)),
                                Vat = r.IsDBNull(3) ? 0m : Convert.ToDecimal(r.GetValue(3)),
                            });
                        }
                }
            }
            return result;
        }

        /// <summary>
        /// Η περίοδος είναι ο τελευταίος μήνας που αναφέρει το κείμενο των γραμμών, αν δεν
        /// είναι μετά τον μήνα έκδοσης· αλλιώς ο προηγούμενος μήνας της έκδοσης, με σημείωση.
        /// </summary>
        private static ReferenceMonth PeriodOf(Header h, string lineText, out string note)
        {
            // Example: for a document issued on 05/03, text yielding January and February gives
            // February with no note. Text yielding April, which is after March, gives February
            // with a note. No month found also gives February, with the other note.
            note = null;
            List<ReferenceMonth> found = FundCodes.MonthsInText(lineText).ToList();
            ReferenceMonth issue = ReferenceMonth.Of(h.Date.AddMonths(-1));
            // Only the latest month in the text is tested; if it lies after the issue month, every
            // earlier month in the text is ignored too.
            if (found.Count > 0 && found.Max().CompareTo(ReferenceMonth.Of(h.Date)) <= 0) return found.Max();
            note = found.Count > 0
                ? "Ο μήνας στο κείμενο (" + found.Max().ToString() + ") είναι μετά την έκδοση ("
                  + h.Date.ToString("dd/MM/yyyy", System.Globalization.CultureInfo.InvariantCulture)
                  + ")· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης (" + issue.ToString() + "). Ελέγξτε το."
                : "Δεν βρέθηκε ο μήνας στο κείμενο του παραστατικού· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης.";
            return issue;
        }

        private static ErpDocument ToDocument(Header h, DocType type, Customer customer, List<Line> lines,
                                              string lineText, ReferenceMonth period, ReferenceMonth reference,
                                              List<EdapyItem> prescribed, List<HistoryText> history)
        {
            // Credits skip SuggestCode and always carry the mapping key "CREDIT" with no code.
            bool credit = type.Kind == DocKind.Credit;

            string suggested, mappingKey, note;
            if (!credit)
            {
                var s = SuggestCode(h, type, customer, lineText, prescribed, history);
                suggested = s.Item1; mappingKey = s.Item2; note = s.Item3;
            }
            else
            {
                suggested = null;
                mappingKey = "CREDIT";
                note = null;
            }

            // Credit amounts are forced negative with -Abs, whatever sign the database stores.
            // Other documents keep their signs.
            decimal total = credit ? -Math.Abs(h.Total) : h.Total;
            // Net and VAT are sums of the lines rounded to two decimals, while Total comes from
            // the header.
            decimal net = Math.Round(lines.Sum(l => l.Net), 2);
            decimal vat = Math.Round(lines.Sum(l => l.Vat), 2);

            // Τίτλος υπηρεσίας από τις γραμμές (χωρίς τις «---» και «Αριθμός Σύμβασης…»).
            string title = lines.Select(l => l.Text).FirstOrDefault(t => t.Length > 3 && !t.StartsWith("---") && !t.StartsWith("Αριθμός Σύμβασης"));

            // Example MappingKey: customer "1/DAP", key "SUPPLIES", type "12" give
            // "dioscourides:1/DAP:SUPPLIES:DOC12". Only keys starting with "EOP-" are marked
            // UserMapping; other suggestions count as Rule. DuplicateKey joins type, customer,
            // key, period and absolute total.
            ErpDocument doc = new ErpDocument
            {
                Id = "DP:" + h.Id.ToString(System.Globalization.CultureInfo.InvariantCulture),
                MappingKey = "dioscourides:" + h.CustomerKey + ":" + mappingKey + ":DOC" + h.Type,
                MappingLabel = customer.Name + " · " + type.Name,
                DocumentType = type.Name,
                Number = h.Number,
                IssueDate = h.Date,
                PeriodFrom = period.Start,
                PeriodTo = period.EndExclusive.AddDays(-1),
                ReferenceMonth = reference,
                Fund = (customer.Afm == FundCodes.EopyyAfm ? "Ε.Ο.Π.Υ.Υ." : customer.Name) + (string.IsNullOrEmpty(customer.Code) ? "" : " [" + customer.Code + "]"),
                Category = title == null ? null : (title.Length > 80 ? title.Substring(0, 80) + "…" : title),
                // Πιστωτικά: αρνητικά ποσά.
                Net = credit ? -Math.Abs(net) : net,
                Vat = credit ? -Math.Abs(vat) : vat,
                Total = total,
                IsCredit = credit,
                SuggestedCode = suggested,
                SuggestedCodeSource = suggested == null ? CodeSource.None : (mappingKey.StartsWith("EOP-") ? CodeSource.UserMapping : CodeSource.Rule),
                DuplicateKey = string.Join("|", h.Type, h.CustomerKey, mappingKey,
                    period.ToKey(), Math.Abs(h.Total).ToString(System.Globalization.CultureInfo.InvariantCulture)),
            };
            // The SuggestCode note comes first, before any period note Classify adds.
            if (note != null) doc.Notes.Add(note);
            // Παραστατικά που δεν δηλώνονται στο ΦΣΑ.
            doc.NotDeclared = mappingKey == "HDIKA" || mappingKey == "HEPARINS" || mappingKey == "EOP-HEP";
            // Credits and documents without a suggested code are unticked by default. The generic
            // "no code" note is added only when SuggestCode gave no note of its own.
            if (credit)
            {
                doc.IncludeByDefault = false;
                doc.Notes.Add("Πιστωτικό" + (h.Cancels.Length > 0 ? " του " + h.Cancels : "") + ": δεν δηλώνεται στο ΦΣΑ.");
            }
            else if (suggested == null)
            {
                doc.IncludeByDefault = false;
                if (note == null) doc.Notes.Add("Δεν βρέθηκε κωδικός ΦΣΑ. Επιλέξτε κωδικό αν δηλώνεται στο ΦΣΑ.");
            }
            else doc.IncludeByDefault = true;
            return doc;
        }

        /// <summary>
        /// Returns code, mapping key and note. Rules are tried in a fixed order and the first match
        /// wins. A null code with a note means the user must choose.
        /// </summary>
        private static Tuple<string, string, string> SuggestCode(Header h, DocType type, Customer customer,
                                                                 string lineText, List<EdapyItem> prescribed, List<HistoryText> history)
        {
            bool isEopyy = customer.Afm == FundCodes.EopyyAfm;
            // For an AFM missing from ByAfm, fund stays the default tuple, so both its current and
            // old codes are null.
            FundCodes.ByAfm.TryGetValue(customer.Afm ?? "", out var fund);
            string HintMain() { return fund.current == null ? "" : " (πιθανώς " + fund.current + ")"; }

            string upperCustomer = FundCodes.Upper(customer.Name + " | " + customer.Title);
            // t adds the customer name and title to the line text, so keyword rules below also
            // fire on words in the customer's name.
            string t = upperCustomer + " | " + lineText;

            // Πελάτης ΕΟΠΥΥ: κατηγορία από τον τίτλο ή τον κωδικό του πελάτη.
            bool european = false; string customerCatSource = null;
            // Only EOPYY customers get a category from title or code; for others the category
            // stays null and european stays false.
            string customerCat = isEopyy ? CustomerCategory(customer, out european, out customerCatSource) : null;
            // Τιμολόγιο ΕΟΠΥΥ με τύπο τιμολόγησης ΕΟΠΥΥ στο ERP.
            if (isEopyy && customerCat == null && h.EopyyType.Length > 0)
            {
                // The ERP's EOPYY type is used only when the customer has no category. Example:
                // REFFER_HEAD "vac" gives ("93", "EOP-VAC"). "HEP" maps to null, giving key
                // "EOP-HEP" with the not-declared note. An unknown type gives key "EOP-" plus the
                // type and asks the user.
                string eopyyCode;
                if (EopyyInvoiceTypes.TryGetValue(h.EopyyType, out eopyyCode))
                {
                    if (eopyyCode == null)
                        return Tuple.Create((string)null, "EOP-" + h.EopyyType.ToUpperInvariant(),
                            FundCodes.HeparinsNotDeclared);
                    return Tuple.Create(eopyyCode, "EOP-" + h.EopyyType.ToUpperInvariant(), (string)null);
                }
                return Tuple.Create((string)null, "EOP-" + h.EopyyType.ToUpperInvariant(),
                    "Τύπος τιμολόγησης ΕΟΠΥΥ «" + h.EopyyType + "» που η εφαρμογή δεν γνωρίζει· επιλέξτε κωδικό ΦΣΑ. "
                    + "Η επιλογή σας θα θυμάται.");
            }
            if (customer.Afm == FundCodes.HdikaAfm)
                return Tuple.Create((string)null, "HDIKA",
                    FundCodes.HdikaNotDeclared);
            // Διορθωτικό παραστατικό (αντιλογισμός/περικοπή): συνήθως δεν δηλώνεται.
            if (lineText.Contains("ΑΝΤΙΛΟΓΙΣΜ") || lineText.Contains("ΠΕΡΙΚΟΠ"))
                return Tuple.Create((string)null, "CORRECTION",
                    "Τιμολόγιο διόρθωσης (περικοπή / αντιλογισμός πιστωτικού), όχι τιμολόγιο συνταγών: συνήθως δεν δηλώνεται στο ΦΣΑ. Επιλέξτε κωδικό μόνο αν δηλώνεται.");

            // The keyword rules use t and are checked in this order. Example: text with both
            // ΔΙΑΚΙΝΗΣ and SELF TEST gives "99". The correction check just above uses only the
            // line text, so a customer name alone cannot trigger it.
            if (t.Contains("ΔΙΑΚΙΝΗΣ")) return Tuple.Create("99", "DIAKINISI", (string)null);
            if (t.Contains("ΡΑΝΤΕΒΟΥ ΕΜΒΟΛΙΑΣΜ") || (t.Contains("COVID") && t.Contains("ΕΜΒΟΛΙΑΣΜ"))) return Tuple.Create("95", "COVID-APPOINTMENT", (string)null);
            if (t.Contains("SELF TEST") || t.Contains("SELF-TEST") || t.Contains("ΑΥΤΟΔΙΑΓΝΩΣΤ")) return Tuple.Create("98", "SELF-TEST", (string)null);
            // Προσωπικός ιατρός.
            if (Regex.IsMatch(t, @"ΠΡΟΣΩΠ\S*\s*Γ?ΙΑΤΡ"))
                return Tuple.Create("63", "PERSONAL-DOCTOR", (string)null);
            // Ηπαρίνες: δεν δηλώνονται στο ΦΣΑ.
            if (t.Contains("ΗΠΑΡΙΝ")) return Tuple.Create((string)null, "HEPARINS", FundCodes.HeparinsNotDeclared);

            // The European flag comes from text markers, or from a European customer that also has
            // a category.
            bool euCategory = t.Contains("Ε.Κ.Α.Α") || t.Contains("ΕΚΑΑ") || t.Contains("ΕΥΡΩΠ") || (customerCat != null && european);

            // Κατηγορία από το κείμενο: διατροφή, ορθοπεδικά, υγειονομικό υλικό.
            bool diet = t.Contains("ΔΙΑΤΡΟΦ") || t.Contains("ΔΙΑΙΤΗΤ");
            // The same stems as TextCategory, but applied to t, and each category becomes its own
            // flag.
            bool ortho = t.Contains("ΟΡΘΟΠ") || t.Contains("ΑΝΑΠΝ") || t.Contains("ΑΚΟΥΣΤ") || t.Contains("ΒΑΡΗΚ");
            bool misc = t.Contains("ΑΝΑΛΩΣΙΜ") || t.Contains("ΥΓΕΙΟΝΟΜ") || t.Contains("ΥΓ.ΥΛΙΚ");

            // Entered when the type is a consumables type, when the text mentions a category, or
            // when the customer has one; no later rule is reached in that case.
            if (type.Consumables || diet || ortho || misc || customerCat != null)
            {
                // Non-EOPYY funds get no code here. The hint names the fund's current code when
                // ByAfm knows it.
                if (!isEopyy)
                {
                    return Tuple.Create((string)null, "CONSUMABLES", "Αναλώσιμα προς ταμείο εκτός ΕΟΠΥΥ: το ΦΣΑ δεν έχει δικό τους κωδικό· αν δηλώνονται, επιλέξτε τον κωδικό του ταμείου" + HintMain() + ". Η επιλογή σας θα θυμάται.");
                }
                // The customer's category wins over the text. The text is re-read with
                // generic=false so that a plain "ΑΝΑΛΩΣΙΜ" does not trigger a mismatch note.
                // Example: a DAP2 customer whose text says ΟΡΘΟΠ gets "72" with a note about 73.
                if (customerCat != null)
                {
                    // Κατηγορία του πελάτη· σημείωση αν το κείμενο αναφέρει άλλη.
                    Tuple<string, string> dapy = DapyCode(customerCat, euCategory);
                    string textCat = TextCategory(lineText, false);
                    return Tuple.Create(dapy.Item1, dapy.Item2,
                        textCat != null && textCat != customerCat
                            ? "Ο πελάτης " + customer.Code + " είναι κατηγορίας " + customerCat + " (" + customerCatSource + ") αλλά το κείμενο αναφέρει " + (textCat == "MIXED" ? "πολλές κατηγορίες" : "την κατηγορία " + textCat) + ": ελέγξτε τον κωδικό."
                            : null);
                }
                if (diet || ortho || misc)
                {
                    // Priority is diet, then ortho, then supplies. Example: text with both ΔΙΑΤΡΟΦ
                    // and ΑΝΑΛΩΣΙΜ gives "72".
                    Tuple<string, string> cat = DapyCode(diet ? "72" : ortho ? "73" : "71", euCategory);
                    return Tuple.Create(cat.Item1, cat.Item2, (string)null);
                }

                // Χωρίς κατηγορία στο κείμενο: από τις συνταγές eΔΑΠΥ του μήνα για τον
                // πελάτη και από άλλα παραστατικά του πελάτη, όταν συμφωνούν.
                List<string> prescribedCats = prescribed.Select(p => p.FsaCode).Where(c => c != null).Distinct().ToList();
                // eDAPY gives a category only when every prescription has a code and all agree;
                // with no prescriptions, the count is zero and the result is null.
                string fromEdapy = prescribedCats.Count == 1 && prescribed.All(p => p.FsaCode != null)
                    ? prescribedCats[0] : null;
                var prescribedNames = prescribed.Select(p => p.Description).Distinct().Take(3).ToList();
                // Up to three distinct descriptions are shown, followed by "…" when there are
                // more.
                string textNames = string.Join(", ", prescribedNames) + (prescribed.Select(p => p.Description).Distinct().Count() > 3 ? ", …" : "");
                // History uses generic TextCategory, so "ΑΝΑΛΩΣΙΜ" counts here, and it gives a
                // category only when the history shows a single non-MIXED category.
                var historyTexts = history.Select(x => new { x, Category = TextCategory(x.Text) }).Where(x => x.Category != null).ToList();
                List<string> historyCats = historyTexts.Select(x => x.Category).Distinct().ToList();
                string fromHistory = historyCats.Count == 1 && historyCats[0] != "MIXED" ? historyCats[0] : null;
                HistoryText anchor = historyTexts.FirstOrDefault(x => x.Category == fromHistory)?.x;
                string edapyNote = "Κατηγορία από τις συνταγές eΔΑΠΥ του μήνα για τον πελάτη " + customer.Code + ": " + textNames + ".";
                string historyNote = anchor == null ? null
                    : "Κατηγορία από άλλο παραστατικό του πελάτη " + customer.Code + ": " + anchor.Number + " «" + anchor.Shown + "».";
                // Example: eDAPY 71 and history 72 are ambiguous, so no code is suggested. eDAPY
                // 71 with no categorized history gives ("71", "DAPY-71") with the eDAPY note.
                bool ambiguous = prescribedCats.Count > 1 || historyCats.Count > 1
                    || historyCats.Contains("MIXED") || (fromEdapy != null && fromHistory != null && fromEdapy != fromHistory);
                // European documents never get a code from eDAPY or history; they fall through to
                // the manual choice.
                if (!euCategory && !ambiguous)
                {
                    if (fromEdapy != null && fromHistory != null) return Tuple.Create(fromEdapy, "DAPY-" + fromEdapy, edapyNote + " " + historyNote);
                    if (fromEdapy != null) return Tuple.Create(fromEdapy, "DAPY-" + fromEdapy, edapyNote);
                    if (fromHistory != null) return Tuple.Create(fromHistory, "DAPY-" + fromHistory, historyNote);
                }

                return Tuple.Create((string)null, "CONSUMABLES",
                    "Τιμολόγιο αναλωσίμων ΕΟΠΥΥ χωρίς κατηγορία στο κείμενο"
                    + (prescribed.Count > 0 ? " (συνταγές eΔΑΠΥ του μήνα: " + textNames + ")" : "")
                    + (historyNote != null || historyCats.Count > 1
                        ? " (άλλα παραστατικά του πελάτη: " + string.Join(", ", historyTexts.Select(x => x.x.Number + " " + x.Category).Distinct().Take(4)) + ")"
                        : "")
                    + ": επιλέξτε 71 (υγειονομικό υλικό), 72 (ειδική διατροφή) ή 73 "
                    + "(ορθοπεδικά / αναπνευστικά). Η επιλογή σας θα θυμάται.");
            }

            // EOPYY documents with no consumables signal get "92" only when European markers
            // exist; otherwise the user chooses.
            if (isEopyy)
            {
                if (euCategory)      return Tuple.Create("92", "EU", (string)null);
                return Tuple.Create((string)null, "EOPYY-OTHER",
                    "Τιμολόγιο προς ΕΟΠΥΥ χωρίς τύπο τιμολόγησης ΕΟΠΥΥ (π.χ. πώληση ειδών)· επιλέξτε κωδικό ΦΣΑ αν δηλώνεται. Η επιλογή σας θα θυμάται.");
            }

            // Other funds use the current and old codes from ByAfm.
            string mainCode = fund.current, fykCode = fund.old;
            // Without a known AFM, all of the customer's IDIKA codes must map to the same known
            // code. An unmapped code adds null as a second distinct value, so known plus unknown
            // gives no code, and so does an empty set.
            if (mainCode == null)
            {
                // Ταμείο χωρίς γνωστό ΑΦΜ: αν όλα τα ταμεία ΗΔΙΚΑ (IDIKA_ASF_TAM_CODE) του
                // πελάτη δίνουν τον ίδιο γνωστό κωδικό ΦΣΑ, αυτός.
                var family = customer.IdikaFunds.Select(f =>
                {
                    return FundCodes.ByIdikaCode.TryGetValue(f.ToString(System.Globalization.CultureInfo.InvariantCulture), out var idika) ? idika.current : null;
                }).Distinct().ToList();
                if (family.Count == 1 && family[0] != null) mainCode = family[0];
            }
            if (mainCode == null) return Tuple.Create((string)null, "OTHER", "Ταμείο που η εφαρμογή δεν γνωρίζει· επιλέξτε κωδικό ΦΣΑ αν δηλώνεται. Η επιλογή σας θα θυμάται.");
            // Text where FundCodes.MentionsHighCost finds nothing gets the main code. Otherwise
            // the old code is used when the fund has one, and when it has none the user is asked,
            // with the main code as a hint.
            if (!FundCodes.MentionsHighCost(t)) return Tuple.Create(mainCode, "MAIN", (string)null);
            if (fykCode != null) return Tuple.Create(fykCode, "FYK", (string)null);
            return Tuple.Create((string)null, "FYK", "Φ.Υ.Κ. προς ταμείο χωρίς ξεχωριστό κωδικό Φ.Υ.Κ. στο ΦΣΑ· αν δηλώνεται, επιλέξτε τον κωδικό του ταμείου (πιθανώς " + mainCode + "). Η επιλογή σας θα θυμάται.");
        }

        /// <summary>
        /// Used by ProbeDatabase, where all tables must exist, and by ValidateSchema, which reports
        /// the missing ones.
        /// </summary>
        private static readonly string[] RequiredTables =
        {
            "DP_PAR_HEAD", "DP_PAR_LINES", "PE_PEL_PRO_HEAD", "PP_TYP_PAR", "DI_ESYNTAGH_HEAD",
        };

        /// <summary>
        /// Columns probed by ValidateSchema. SXE_DEL_APO and DIA_TIT are tested separately with
        /// HasColumn and replaced by NULL when absent.
        /// </summary>
        private static readonly Tuple<string, string[]>[] RequiredColumns =
        {
            Tuple.Create("DP_PAR_HEAD", new[] { "RN_DP_PAR_HEAD", "HME_PAR", "KPP_TYP_PAR", "PAR_NBR", "FL_PEL_PRO", "KPP_KOD_ETA", "PEL_PRO_CODE", "SYN_AXIA", "FL_STATUS", "REFFER_HEAD" }),
            Tuple.Create("DP_PAR_LINES", new[] { "RN_DP_PAR_HEAD", "RN_DP_PAR_LINES", "EID_PERIGR", "AXIA", "AXI_FPA" }),
            Tuple.Create("PE_PEL_PRO_HEAD", new[] { "FL_PEL_PRO", "KPP_KOD_ETA", "PEL_PRO_CODE", "EPONYM", "AFM" }),
            Tuple.Create("PP_TYP_PAR", new[] { "KPP_TYP_PAR", "PER_TYP_PAR", "FL_CANCEL" }),
        };

        // Τύποι τιμολόγησης ΕΟΠΥΥ του ERP (REFFER_HEAD) → κωδικός ΦΣΑ· null: δεν δηλώνεται.
        private static readonly Dictionary<string, string> EopyyInvoiceTypes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "FAR", "96" }, { "VAC", "93" }, { "LIM", "94" }, { "YPETHA", "90" }, { "DIAKFYK", "99" },
            { "EKAA", "92" }, { "RDV", "95" }, { "SELF", "98" }, { "DOC", "63" }, { "HEP", null },
        };

        // Λέξεις για την κατηγορία των συνταγών eΔΑΠΥ από την περιγραφή του είδους.
        private static readonly string[] DeviceWords = { "ΟΡΘΟΠ", "ΑΝΑΠΝ", "ΑΚΟΥΣΤ", "ΒΑΡΗΚ", "ΝΕΦΕΛΟΠΟΙΗΤ", "ΟΞΥΓΟΝ", "ΕΙΣΠΝΟ", "ΑΕΡΟΘΑΛΑΜ", "CPAP", "BIPAP" };
        /// <summary>
        /// Stems of supply items, matched as substrings of the uppercased description.
        /// </summary>
        private static readonly string[] SupplyWords = { "ΣΑΚΧΑΡ", "ΣΚΑΡΦΙΣΤ", "ΒΕΛΟΝ", "ΙΝΣΟΥΛ", "ΓΛΥΚΟΖ", "ΑΙΣΘΗΤΗΡ", "ΣΥΡΙΓΓ", "ΚΕΤΟΝ", "ΤΑΙΝΙΕΣ ΜΕΤΡΗΣ", "ΚΑΘΕΤΗΡ", "ΣΤΟΜΙ", "ΟΥΡΟΣΥΛΛΕΚ", "ΠΑΝΕΣ", "ΓΑΖ", "ΕΠΙΘΕΜ" };
        /// <summary>
        /// "NAN " keeps its trailing space so that it matches only where the word ends.
        /// EdapyFsaCode appends a space to the description so this also works at the very end.
        /// </summary>
        private static readonly string[] NutritionWords = { "ΔΙΑΤΡΟΦ", "ΔΙΑΙΤΗΤ", "ΓΑΛΑ", "ΣΚΟΝΗ", "NOVALAC", "FRISO", "ALMIRON", "APTAMIL", "HUMANA", "NUTRICIA", "NEOCATE", "NUTRAMIGEN", "ALFARE", "PEPTI", "HEPARON", "PRENAN", "NAN ", "ALLERNOVA", "KETOCAL", "FORTIMEL", "ENSURE", "NUTRISON", "PKU", "INFATRINI" };

        /// <summary>
        /// Built only by NewDocType, from PP_TYP_PAR or the types snapshot.
        /// </summary>
        private sealed class DocType
        {
            public string Name;
            public DocKind Kind;
            public bool Consumables;
        }

        /// <summary>
        /// Title defaults to "" so uppercasing and substring tests never see null.
        /// </summary>
        private sealed class Customer
        {
            public string Code;
            public string Name;
            public string Afm;
            public string Title = "";
            /// <summary>
            /// Numeric IDIKA fund codes, used when the AFM is not a known fund.
            /// </summary>
            public HashSet<int> IdikaFunds = new HashSet<int>();
        }

        /// <summary>
        /// Id is RN_DP_PAR_HEAD. Status "9" marks a cancelled document. Number and Cancels are
        /// normalized by Number so they can be compared in CancelKey.
        /// </summary>
        private sealed class Header
        {
            public decimal Id;
            public DateTime Date;
            public string Type;
            public string Number;
            public string CustomerKey;
            public decimal Total;
            public string Status;
            public string EopyyType;
            public string Remarks;
            /// <summary>
            /// Empty when the document points at no other document, so Classify does not treat it
            /// as cancelling.
            /// </summary>
            public string Cancels = "";
        }

        /// <summary>
        /// Net and Vat are zero when the database value is NULL.
        /// </summary>
        private sealed class Line
        {
            public string Text;
            public decimal Net;
            public decimal Vat;
        }

        /// <summary>Κείμενο άλλου παραστατικού του πελάτη.</summary>
        private sealed class HistoryText
        {
            /// <summary>
            /// Lets Classify remove a document from its own history.
            /// </summary>
            public decimal Id;
            public string Number;
            public string Text;
            public string Shown;
        }

        /// <summary>
        /// Each method runs its queries on demand against the one connection, which ReadMonth owns
        /// and closes.
        /// </summary>
        private sealed class SqlData : IData
        {
            private readonly SqlConnection connection;
            public SqlData(SqlConnection connection) { this.connection = connection; }
            public Dictionary<string, DocType> DocumentTypes() { return DioscouridesProvider.DocumentTypes(connection); }
            public Dictionary<string, Customer> FundCustomers() { return DioscouridesProvider.FundCustomers(connection); }
            public Dictionary<string, string> EopyyTypeNames() { return DioscouridesProvider.EopyyTypeNames(connection); }
            public List<Header> Headers(Dictionary<string, Customer> customers, DateTime from, DateTime to) { return ReadHeaders(connection, customers, from, to); }
            public Dictionary<decimal, List<Line>> Lines(IEnumerable<decimal> documentIds) { return ReadLines(connection, documentIds); }
            public List<EdapyItem> Edapy(DateTime from, DateTime to) { return DioscouridesProvider.EdapyItems(connection, from, to); }
        }

        /// <summary>
        /// Each method re-reads its JSON file from the folder on every call and applies the same
        /// filters and ordering as the SQL queries.
        /// </summary>
        private sealed class SnapshotData : IData
        {
            private readonly string folder;
            public SnapshotData(string folder) { this.folder = folder; }

            /// <summary>
            /// Snapshot rows use the database column names as member names; dates are kept as
            /// strings and parsed by Date.
            /// </summary>
            [System.Runtime.Serialization.DataContract]
            private sealed class TypeRow
            {
                [System.Runtime.Serialization.DataMember] public string KPP_TYP_PAR;
                [System.Runtime.Serialization.DataMember] public string PER_TYP_PAR;
                [System.Runtime.Serialization.DataMember] public string FL_CANCEL;
            }

            [System.Runtime.Serialization.DataContract]
            private sealed class EopyyRow
            {
                [System.Runtime.Serialization.DataMember] public string KOD_ANTIST;
                [System.Runtime.Serialization.DataMember] public string PER_EOP_TYP_TIMOL;
            }

            [System.Runtime.Serialization.DataContract]
            private sealed class CustomerRow
            {
                [System.Runtime.Serialization.DataMember] public string KPP_KOD_ETA;
                [System.Runtime.Serialization.DataMember] public string PEL_PRO_CODE;
                [System.Runtime.Serialization.DataMember] public string EPONYM;
                [System.Runtime.Serialization.DataMember] public string AFM;
                [System.Runtime.Serialization.DataMember] public string DIA_TIT;
                [System.Runtime.Serialization.DataMember] public string IDIKA_ASF_TAM_CODE;
            }

            [System.Runtime.Serialization.DataContract]
            private sealed class HeaderRow
            {
                [System.Runtime.Serialization.DataMember] public decimal RN_DP_PAR_HEAD;
                [System.Runtime.Serialization.DataMember] public decimal? SYN_AXIA;
                [System.Runtime.Serialization.DataMember] public string HME_PAR;
                [System.Runtime.Serialization.DataMember] public string KPP_TYP_PAR;
                [System.Runtime.Serialization.DataMember] public string PAR_NBR;
                [System.Runtime.Serialization.DataMember] public string KPP_KOD_ETA;
                [System.Runtime.Serialization.DataMember] public string PEL_PRO_CODE;
                [System.Runtime.Serialization.DataMember] public string FL_STATUS;
                [System.Runtime.Serialization.DataMember] public string REFFER_HEAD;
                [System.Runtime.Serialization.DataMember] public string PARAT_1;
                [System.Runtime.Serialization.DataMember] public string PARAT_2;
                [System.Runtime.Serialization.DataMember] public string PARAT_3;
                [System.Runtime.Serialization.DataMember] public string SXE_DEL_APO;
            }

            [System.Runtime.Serialization.DataContract]
            private sealed class LineRow
            {
                [System.Runtime.Serialization.DataMember] public decimal RN_DP_PAR_HEAD;
                [System.Runtime.Serialization.DataMember] public decimal RN_DP_PAR_LINES;
                [System.Runtime.Serialization.DataMember] public decimal? AXIA;
                [System.Runtime.Serialization.DataMember] public decimal? AXI_FPA;
                [System.Runtime.Serialization.DataMember] public string EID_PERIGR;
            }

            [System.Runtime.Serialization.DataContract]
            private sealed class EdapyRow
            {
                [System.Runtime.Serialization.DataMember] public string ASF_TAM;
                [System.Runtime.Serialization.DataMember] public string HME_EKTEL;
                [System.Runtime.Serialization.DataMember] public string EDAPY_CODE;
                [System.Runtime.Serialization.DataMember] public string DESCR;
            }

            /// <summary>
            /// Reads folder/name.json as UTF-8. A missing file makes the call throw.
            /// </summary>
            private List<T> Load<T>(string name)
            {
                return Json.Parse<List<T>>(File.ReadAllText(Path.Combine(folder, name + ".json"), Encoding.UTF8));
            }

            /// <summary>
            /// Parses in invariant culture; a string without an offset is taken as local time, like
            /// the DateTime values read from SQL.
            /// </summary>
            private static DateTime Date(string s)
            {
                return DateTime.Parse(s, System.Globalization.CultureInfo.InvariantCulture, System.Globalization.DateTimeStyles.AssumeLocal);
            }

            /// <summary>
            /// Unlike the SQL reader, a repeated code keeps its first row. Rows with a null code
            /// are skipped.
            /// </summary>
            public Dictionary<string, DocType> DocumentTypes()
            {
                return Load<TypeRow>("types").Where(t => t.KPP_TYP_PAR != null)
                    .GroupBy(t => t.KPP_TYP_PAR.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => NewDocType(g.First().PER_TYP_PAR, g.First().FL_CANCEL), StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Merges customers_afm and customers_idika exactly as ReadCustomers merges the two
            /// queries; an IDIKA code is added from any row whose value parses as an integer.
            /// </summary>
            public Dictionary<string, Customer> FundCustomers()
            {
                var customers = new Dictionary<string, Customer>(StringComparer.OrdinalIgnoreCase);
                foreach (CustomerRow p in Load<CustomerRow>("customers_afm").Concat(Load<CustomerRow>("customers_idika")))
                {
                    string key = DioscouridesProvider.CustomerKey(p.KPP_KOD_ETA, p.PEL_PRO_CODE);
                    Customer customer;
                    if (!customers.TryGetValue(key, out customer)) customers[key] = customer = new Customer
                    {
                        Code = (p.PEL_PRO_CODE ?? "").Trim(),
                        Name = (p.EPONYM ?? "").Trim(),
                        Afm = (p.AFM ?? "").Trim(),
                        Title = (p.DIA_TIT ?? "").Trim(),
                    };
                    int i;
                    if (int.TryParse((p.IDIKA_ASF_TAM_CODE ?? "").Trim(), out i)) customer.IdikaFunds.Add(i);
                }
                return customers;
            }

            /// <summary>
            /// Rows with a null key or name are skipped, and a repeated key keeps its first row.
            /// </summary>
            public Dictionary<string, string> EopyyTypeNames()
            {
                return Load<EopyyRow>("eopyy_types").Where(e => e.KOD_ANTIST != null && e.PER_EOP_TYP_TIMOL != null)
                    .GroupBy(e => e.KOD_ANTIST.Trim(), StringComparer.OrdinalIgnoreCase)
                    .ToDictionary(g => g.Key, g => g.First().PER_EOP_TYP_TIMOL.Trim(), StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Same filters and ordering as the SQL query: customer code only, dates from inclusive
            /// to exclusive, then by date and id. A null SYN_AXIA becomes zero before rounding.
            /// </summary>
            public List<Header> Headers(Dictionary<string, Customer> customers, DateTime from, DateTime to)
            {
                var codes = new HashSet<string>(customers.Values.Select(c => c.Code), StringComparer.OrdinalIgnoreCase);
                return Load<HeaderRow>("headers").Where(r => codes.Contains((r.PEL_PRO_CODE ?? "").Trim())).Select(r => new { Row = r, Date = Date(r.HME_PAR) })
                    .Where(x => x.Date >= from && x.Date < to).OrderBy(x => x.Date).ThenBy(x => x.Row.RN_DP_PAR_HEAD)
                    .Select(x => new Header
                    {
                        Id = x.Row.RN_DP_PAR_HEAD,
                        Date = x.Date,
                        Type = (x.Row.KPP_TYP_PAR ?? "").Trim(),
                        Number = DioscouridesProvider.Number(x.Row.PAR_NBR),
                        CustomerKey = DioscouridesProvider.CustomerKey(x.Row.KPP_KOD_ETA, x.Row.PEL_PRO_CODE),
                        Total = Math.Round(x.Row.SYN_AXIA.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero),
                        Status = (x.Row.FL_STATUS ?? "").Trim(),
                        EopyyType = (x.Row.REFFER_HEAD ?? "").Trim(),
                        Remarks = string.Join(" ", new[] { x.Row.PARAT_1, x.Row.PARAT_2, x.Row.PARAT_3 }).Trim(),
                        Cancels = DioscouridesProvider.Number(x.Row.SXE_DEL_APO),
                    }).ToList();
            }

            /// <summary>
            /// Lines are ordered by line number within each document; documents without lines are
            /// absent, as in ReadLines.
            /// </summary>
            public Dictionary<decimal, List<Line>> Lines(IEnumerable<decimal> documentIds)
            {
                var wanted = new HashSet<decimal>(documentIds);
                return Load<LineRow>("lines").Where(l => wanted.Contains(l.RN_DP_PAR_HEAD)).OrderBy(l => l.RN_DP_PAR_HEAD).ThenBy(l => l.RN_DP_PAR_LINES)
                    .GroupBy(l => l.RN_DP_PAR_HEAD)
                    .ToDictionary(g => g.Key, g => g.Select(l => new Line { Text = (l.EID_PERIGR ?? "").Trim(), Net = l.AXIA.GetValueOrDefault(), Vat = l.AXI_FPA.GetValueOrDefault() }).ToList());
            }

            /// <summary>
            /// Rows without a fund code or an execution date are skipped, as in the SQL reader.
            /// </summary>
            public List<EdapyItem> Edapy(DateTime from, DateTime to)
            {
                return Load<EdapyRow>("edapy").Where(e => e.ASF_TAM != null && e.HME_EKTEL != null).Select(e => new { Row = e, Date = Date(e.HME_EKTEL) })
                    .Where(x => x.Date >= from && x.Date < to)
                    .Select(x => new EdapyItem
                    {
                        Customer = x.Row.ASF_TAM.Trim(),
                        Month = ReferenceMonth.Of(x.Date),
                        Description = (x.Row.DESCR ?? "").Trim(),
                        FsaCode = DioscouridesProvider.EdapyFsaCode((x.Row.EDAPY_CODE ?? "").Trim(), (x.Row.DESCR ?? "").Trim()),
                    }).ToList();
            }
        }

        /// <summary>
        /// Customer holds the fund code (ASF_TAM) that Classify compares with Customer.Code; Month
        /// is the execution month.
        /// </summary>
        private sealed class EdapyItem
        {
            public string Customer;
            public ReferenceMonth Month;
            public string Description;
            // Κατηγορία από την περιγραφή του είδους· null αν δεν προκύπτει μία μόνο.
            public string FsaCode;
        }

        /// <summary>
        /// The only data access Classify uses, so live reads and replays share every rule.
        /// </summary>
        private interface IData
        {
            Dictionary<string, DocType> DocumentTypes();
            Dictionary<string, Customer> FundCustomers();
            Dictionary<string, string> EopyyTypeNames();
            List<Header> Headers(Dictionary<string, Customer> customers, DateTime from, DateTime to);
            Dictionary<decimal, List<Line>> Lines(IEnumerable<decimal> documentIds);
            List<EdapyItem> Edapy(DateTime from, DateTime to);
        }

        /// <summary>
        /// Other documents are skipped in Classify, and Cancellation documents serve only to build
        /// cancel keys.
        /// </summary>
        private enum DocKind { Other, Invoice, Credit, Cancellation }
    }
}
