using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.Serialization;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TordaRo.Core;
using TordaRo.Erp.Sql;

namespace TordaRo.Erp.Pylon
{
    /// <summary>
    /// Όλη η γνώση για την PYLON (Epsilon Net): εντοπισμός της βάσης, οι πίνακες και οι στήλες που διαβάζει,
    /// και ο κανόνας που αποφασίζει ποια παραστατικά είναι τιμολόγια προς τα ταμεία.
    /// </summary>
    internal sealed class PylonProvider : IErpProvider
    {
        /// <summary>
        /// Fund code compared in SuggestCode with the link's or the customer fund's code; a match
        /// sends an invoice down the part-code path.
        /// </summary>
        private const string EopyyFund = "38";
        private const string ScreeningFund = "60";

        public string Id { get { return "pylon"; } }
        public string DisplayName { get { return "PYLON (Epsilon Net)"; } }
        public bool IsImplemented { get { return true; } }
        public string[] KnownInstanceNames { get { return new[] { "CSASQL" }; } }

        /// <summary>
        /// Tables whose presence alone is checked by ProbeDatabase; a database lacking any of them
        /// is not offered as a candidate.
        /// </summary>
        private static readonly string[] RequiredTables = new[]
        {
            "PCSOCIALSECURITIES", "PCSCSCCLEARANCES", "PCSCSCCLEARANCEREL", "HEDOCENTRIES",
            "HECOMMERCIALENTRIES", "HEDOCSERIES", "HECUSTOMERS"
        };

        /// <summary>
        /// Table and column pairs that ValidateSchema checks before every SQL read. It covers three
        /// tables beyond RequiredTables (clearance dims, prescription types and item lines), which
        /// the SQL readers below join or query.
        /// </summary>
        private static readonly Tuple<string, string[]>[] RequiredColumns = new[]
        {
            Tuple.Create("PCSOCIALSECURITIES", new[] { "HEID", "HECODE", "HENAME", "HESHORTNAME", "HETRDRID" }),
            Tuple.Create("PCSCSCCLEARANCES", new[] { "HEID", "HESCSCID", "HEREFYEAR", "HEREFMONTH" }),
            Tuple.Create("PCSCSCCLEARANCEREL", new[] { "HESSCLID", "HEDENTID", "HEKMESTYPE", "HEKIND", "HESCDMID" }),
            Tuple.Create("PCSCSCCLEARANCEDIMS", new[] { "HEID", "HEDEPSCSCID", "HESTRING" }),
            Tuple.Create("PCPRESCRIPTIONTYPES", new[] { "HEID", "HECODE", "HENAME" }),
            Tuple.Create("HEDOCENTRIES", new[] { "HEID", "HEDOCCODE", "HEOFFICIALDATE", "HESTATUS", "HEDCSRID", "HEBTOTALVAL", "HEBVATVAL" }),
            Tuple.Create("HECOMMERCIALENTRIES", new[] { "HEDENTID", "HEBILLCSTMID", "HETIN", "HEBNETVAL" }),
            Tuple.Create("HEDOCSERIES", new[] { "HEID", "HECODE", "HENAME", "HEISCANCELLING" }),
            Tuple.Create("HECUSTOMERS", new[] { "HEID", "HETRDRID", "HENAME" }),
            Tuple.Create("HECENTLINES", new[] { "HEDENTID", "HEITEMDESCRIPTION" })
        };

        /// <summary>
        /// Κωδικός τύπου συνταγής (PCPRESCRIPTIONTYPES.HECODE) → κωδικός ΦΣΑ· null όταν το ΦΣΑ δεν έχει δικό του κωδικό.
        /// </summary>
        private static readonly Dictionary<string, string> PrescriptionTypeCodes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
        {
            { "#00002", "93" },     // ΕΜΒΟΛΙΑ
            { "#00003", null },     // Ηπαρίνες: παλιά υπηρεσία, δεν δηλώνεται στο ΦΣΑ.
            { "#00005", "71" },     // ΥΓΕΙΟΝΟΜΙΚΟ
            { "#00006", "72" },     // ΔΙΑΙΤΟΛΟΓΙΚΑ
            { "#00007", "73" },     // ΟΡΘΟΠΕΔΙΚΑ - ΒΑΡΥΚΟΙΑ
            { "#00008", "74" },     // eu.ΥΓΕΙΟΝΟΜΙΚΟ
            { "#00009", "75" },     // eu.ΔΙΑΙΤΟΛΟΓΙΚΑ
            { "#00010", "76" },     // eu.ΟΡΘΟΠΕΔΙΚΑ - ΒΑΡΥΚΟΙΑ
            { "#00011", "95" },     // ΡΑΝΤΕΒΟΥ
            { "#00012", "63" },     // Προσωπικός Γιατρός
            { "#00013", "98" },     // ΑΥΤΟΔΙΑΓΝΩΣΤΙΚΑ (SELF - TEST)
            { "#00014", "99" },     // ΔΙΑΚΙΝΗΣΗ
        };

        /// <summary>
        /// Τμήμα εκκαθάρισης ΕΟΠΥΥ (PCSCSCCLEARANCEREL.HEKMESTYPE) → κωδικός ΦΣΑ.
        /// </summary>
        private static readonly Dictionary<int, string> EopyyPartCodes = new Dictionary<int, string>
        {
            {  1, "96" },
            {  2, "92" },
            {  3, "93" },
            {  4, null },   // Ηπαρίνες: δεν δηλώνονται στο ΦΣΑ.
            {  5, "94" },
            { 10, "90" },
            { 11, "99" },
        };

        /// <summary>
        /// Returns null unless every RequiredTables entry exists in the named database; otherwise
        /// it builds a candidate ranked by name and by its latest document date. Both queries run
        /// on the master connection with three-part names, so no change of database is needed.
        /// </summary>
        public ErpDatabaseCandidate ProbeDatabase(SqlConnection masterConnection, string database)
        {
            // The quoted name is embedded inside N'…' string literals in the OBJECT_ID calls, so
            // any single quote in it is doubled.
            string quoted = SqlErp.QuoteName(database).Replace("'", "''");
            // One OBJECT_ID test per table, joined with AND, so a single scalar query answers for
            // all seven: 1 when every table exists, else 0.
            string tables = string.Join(" AND ", RequiredTables.Select(t => "OBJECT_ID(N'" + quoted + ".dbo." + t + "') IS NOT NULL"));

            using (var check = SqlErp.Command(masterConnection,
                string.Format(CultureInfo.InvariantCulture, "SELECT CASE WHEN {0} THEN 1 ELSE 0 END", tables)))
            {
                if (Convert.ToInt32(check.ExecuteScalar()) != 1) return null;
            }

            // A database carrying one particular name gets NameRank 1 and all others get 0; the
            // name comparison ignores case.
            var candidate = new ErpDatabaseCandidate { Name = database, NameRank = string.Equals(database, "Farmakon", StringComparison.OrdinalIgnoreCase) ? 1 : 0 };

            // Latest official date, ignoring entries dated two days or more past the server's
            // current time, so far-future entries don't make a database look recently used.
            using (var cmd = SqlErp.Command(masterConnection, string.Format(CultureInfo.InvariantCulture,
                "SELECT MAX(HEOFFICIALDATE) FROM {0}.dbo.HEDOCENTRIES WHERE HEOFFICIALDATE < DATEADD(day, 2, GETDATE())",
                SqlErp.QuoteName(database))))
            {
                object value = cmd.ExecuteScalar();
                // MAX over no rows yields NULL, which arrives as DBNull; LastActivity is then left
                // unset.
                if (value is DateTime date) candidate.LastActivity = date;
            }
            return candidate;
        }

        /// <summary>
        /// Opens its own connection for each call and disposes it once classification finishes.
        /// Schema validation runs first, so a database of the wrong shape fails with one message
        /// listing the missing columns instead of a query error.
        /// </summary>
        public ErpMonthResult ReadMonth(ErpConnectionSettings connectionSettings, ReferenceMonth month, CancellationToken cancellation)
        {
            try
            {
                using (var connection = SqlErp.Open(connectionSettings))
                {
                    ValidateSchema(connection, connectionSettings);
                    return Classify(new SqlData(connection), month, DisplayName + " · " + connectionSettings.Describe(), cancellation);
                }
            }
            catch (SqlException ex)
            {
                // If cancellation was requested while a query ran, the OperationCanceledException
                // from this call replaces the translated SQL error.
                cancellation.ThrowIfCancellationRequested();
                throw SqlErp.Translate(ex, connectionSettings);
            }
        }

        /// <summary>
        /// Ίδιος κώδικας ταξινόμησης με την πρόσβαση στην SQL, πάνω σε αρχεία JSON με τα ίδια δεδομένα.
        /// </summary>
        internal static ErpMonthResult Replay(string snapshotFolder, ReferenceMonth month)
        {
            // Same Classify as ReadMonth, with a snapshot folder as the data source. There is no
            // cancellation and no schema validation, and Source names the folder.
            return Classify(new SnapshotData(snapshotFolder), month, "PYLON (Epsilon Net) · snapshot " + snapshotFolder, CancellationToken.None);
        }

        internal static bool IsSnapshot(string folder)
        {
            // A folder counts as a snapshot when it holds the links file. The other files are
            // opened only when needed, and clearances.json may be absent.
            return File.Exists(Path.Combine(folder, "clearance_links.json"));
        }

        /// <summary>
        /// Data flows from funds, to documents of fund customers, to the latest clearance link and
        /// the item lines of each document, to each document's kind, period, reference month and
        /// code, then through reversal matching to conversion. The load window starts one month
        /// before month.Start. Invoices referenced to earlier months that load this way serve as
        /// partners for reversals and for the duplicate warning.
        /// </summary>
        private static ErpMonthResult Classify(IData data, ReferenceMonth month, string source, CancellationToken cancellation)
        {
            var result = new ErpMonthResult { Month = month, ReadAt = DateTime.Now, Source = source };

            var funds = data.Funds();
            // Several fund rows may share one trader id, and the first one read wins. Funds with
            // an empty trader id are left out, so documents of their customers get no
            // CustomerFund.
            var fundsByTrader = funds.Where(f => f.TraderId.Length > 0).GroupBy(f => f.TraderId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.First(), StringComparer.OrdinalIgnoreCase);
            var prescriptionTypes = data.PrescriptionTypes();
            cancellation.ThrowIfCancellationRequested();

            var traders = fundsByTrader.Keys.ToList();
            // Documents in cancelling series are dropped here, before any link or line lookup.
            // Documents flagged as cancelled by Status stay and are counted later.
            var candidates = data.Documents(traders, month.Start.AddMonths(-1), month.LastIssueExclusive).Where(d => !d.Cancelling).ToList();
            var ids = candidates.Select(d => d.Id).ToList();
            // Ανά παραστατικό η τελευταία κατά χρόνο εκκαθάριση που το συμπεριέλαβε.
            var linksByDocument = data.Links(ids).GroupBy(l => l.DocumentId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.OrderByDescending(l => l.Year * 100 + l.Month).First(), StringComparer.OrdinalIgnoreCase);
            // Item lines are grouped per document in the order the source returned them; documents
            // without lines get an empty list below.
            var linesByDocument = data.Lines(ids).GroupBy(l => l.DocumentId, StringComparer.OrdinalIgnoreCase).ToDictionary(g => g.Key, g => g.Select(l => l.Text).ToList(), StringComparer.OrdinalIgnoreCase);
            cancellation.ThrowIfCancellationRequested();

            var classified = new List<Classified>();
            foreach (var d in candidates)
            {
                Link link;
                // The link feeds KindOf, since a link of kind 2 turns any series into a credit.
                // Documents that are neither invoice nor credit are discarded here and never reach
                // reversal or duplicate checks.
                var kind = KindOf(d, linksByDocument.TryGetValue(d.Id, out link) ? link : null);
                if (kind == DocKind.Other) continue;
                Fund fund;
                // fund stays null when the document's trader id matched no fund, for example a
                // document picked up only by its TIN.
                fundsByTrader.TryGetValue(d.TraderId, out fund);
                List<string> lineList;
                linesByDocument.TryGetValue(d.Id, out lineList);
                var c = new Classified { Doc = d, Kind = kind, Link = link, CustomerFund = fund, Lines = lineList ?? new List<string>() };
                // DependentName is the short name of the fund whose code equals the dependent fund
                // code. It falls back to the raw code when no fund matches or the short name is
                // null.
                if (link != null && link.DependentFund.Length > 0)
                {
                    c.DependentName = funds.FirstOrDefault(f => f.Code == link.DependentFund)?.ShortName ?? link.DependentFund;
                }
                // LineText joins all item lines with " | " and passes them through
                // FundCodes.Upper; PeriodOf and SuggestCode search this text.
                c.LineText = FundCodes.Upper(string.Join(" | ", c.Lines));
                c.Period = PeriodOf(c, out c.PeriodNote);
                // Period is the month the document covers. Reference is the month it is declared
                // with, derived by DeclaredWith from the period and the issue date, which also
                // sets LateNote.
                c.Reference = ReferenceMonth.DeclaredWith(c.Period, d.Date, out c.LateNote);
                if (kind == DocKind.Invoice)
                {
                    var suggestion = SuggestCode(c, prescriptionTypes);
                    c.Code = suggestion.code; c.Category = suggestion.category; c.CodeNote = suggestion.note;
                    // DuplicateKey joins trader id, TIN, code (or the category when there is no
                    // code), period key and total with two decimals; a total of 123.4 gives
                    // "123.40". The key feeds the duplicate warning below, and credits get no key.
                    c.DuplicateKey = string.Join("|", d.TraderId, d.Tin, c.Code ?? c.Category, c.Period.ToKey(),
                        d.Total.ToString("0.00", CultureInfo.InvariantCulture));
                }
                classified.Add(c);
            }

            // Πιστωτικά που αντιλογίζουν ολόκληρο τιμολόγιο: το τιμολόγιο δεν λαμβάνεται υπόψη.
            var reversedIds = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var reversals = new List<string>();
            // Credits are matched oldest first, and reversedIds lets each invoice be consumed by
            // at most one credit. Two equal credits therefore reverse two distinct invoices, not
            // the same one twice.
            foreach (var credit in classified.Where(c => c.Kind == DocKind.Credit && c.Doc.Status == 0).OrderBy(c => c.Doc.Date))
            {
                // An invoice is reversed only by a credit that has the same customer, an absolute
                // total exactly equal to the invoice total (a credit of -50.00 matches an invoice
                // of 50.00), a date on or after the invoice, and the same item lines in any order.
                // Among several matching invoices, the latest one wins.
                var reversed = classified.Where(c => c.Kind == DocKind.Invoice && c.Doc.Status == 0 && !reversedIds.Contains(c.Doc.Id)
                    && SameCustomer(c.Doc, credit.Doc) && c.Doc.Total == Math.Abs(credit.Doc.Total) && c.Doc.Date <= credit.Doc.Date
                    && SameLines(c.Lines, credit.Lines))
                    .OrderByDescending(c => c.Doc.Date).FirstOrDefault();
                if (reversed == null) continue;
                reversedIds.Add(reversed.Doc.Id);
                credit.Reverses = reversed.Doc.Number;
                // A reversal pair is reported only when the reversed invoice belongs to the
                // requested month, but the invoice is excluded either way.
                if (reversed.Reference == month) reversals.Add(reversed.Doc.Number + " → " + credit.Doc.Number);
            }

            int cancelled = 0;
            // Only documents referenced to the requested month become output, whatever their issue
            // date.
            foreach (var c in classified.Where(x => x.Reference == month))
            {
                // Reversed invoices drop out here without a note; they were listed in reversals
                // above when they belonged to this month.
                if (reversedIds.Contains(c.Doc.Id)) continue;
                // Any non-zero Status counts as cancelled: the document is counted for the message
                // and skipped.
                if (c.Doc.Status != 0) { cancelled++; continue; }
                var doc = ToDocument(c, prescriptionTypes);
                // The duplicate partner must be another active, unreversed invoice with the same
                // DuplicateKey that is referenced to an earlier month, and the earliest issued one
                // is named. Invoices in the same month with equal keys don't warn each other.
                var also = c.Kind != DocKind.Invoice ? null : classified.Where(o => !ReferenceEquals(o, c) && o.Kind == DocKind.Invoice
                    && o.Doc.Status == 0 && !reversedIds.Contains(o.Doc.Id) && o.DuplicateKey == c.DuplicateKey
                    && o.Reference.CompareTo(month) < 0).OrderBy(o => o.Doc.Date).FirstOrDefault();
                if (also != null)
                    doc.Notes.Add("Προσοχή: ίδιο ταμείο, κατηγορία, περίοδος και ποσό με το " + also.Doc.Number + ", που δηλώνεται με τον μήνα " + also.Reference + ". Αν είναι το ίδιο τιμολόγιο εκδομένο δύο φορές, ξετσεκάρετέ το· αν είναι δύο διαφορετικά, αφήστε το τσεκαρισμένο για να δηλωθούν και τα δύο.");
                // Period notes are skipped for credits and for the HDIKA category. A
                // late-declaration note takes precedence over a period-guess note, so at most one
                // of the two is added.
                if (c.Kind != DocKind.Credit && c.Category != "HDIKA")
                {
                    if (c.LateNote != null) doc.Notes.Add(c.LateNote);
                    else if (c.PeriodNote != null) doc.Notes.Add(c.PeriodNote);
                }
                result.Documents.Add(doc);
            }
            // Raised only when the source has no clearance rows at all. The snapshot source
            // reports 1 when its clearances file is absent, so replays without that file never
            // show this message.
            if (data.ClearanceCount() == 0)
                result.Messages.Add("Η βάση PYLON δεν έχει καμία εκκαθάριση ταμείων: η τιμολόγηση των ταμείων γίνεται μάλλον σε άλλο πρόγραμμα (π.χ. FARMAKON, βάση Farnet_…). Ελέγξτε το πρόγραμμα φαρμακείου στις Ρυθμίσεις.");
            if (cancelled > 0) result.Messages.Add(cancelled == 1 ? "1 ακυρωμένο παραστατικό ταμείου δεν λαμβάνεται υπόψη." : cancelled + " ακυρωμένα παραστατικά ταμείων δεν λαμβάνονται υπόψη.");
            if (reversals.Count > 0) result.Messages.Add((reversals.Count == 1 ? "1 τιμολόγιο αντιλογίστηκε" : reversals.Count + " τιμολόγια αντιλογίστηκαν") + " ολόκληρα με πιστωτικό και δεν λαμβάνονται υπόψη (" + string.Join(", ", reversals) + ").");
            Log.Info(string.Format("PYLON {0}: {1} documents, {2} cancelled and {3} reversed left out.", month.ToKey(), result.Documents.Count, cancelled, reversals.Count));
            return result;
        }

        /// <summary>Ίδιος πελάτης: ίδια καρτέλα όταν υπάρχει, αλλιώς ίδιο ΑΦΜ· το όνομα δεν είναι ταυτότητα.</summary>
        private static bool SameCustomer(Doc a, Doc b)
        {
            // When the first document has a trader id, only trader ids decide
            // (case-insensitively), even if the second document has none. Without one, both TINs
            // must be equal and non-empty.
            if (a.TraderId.Length > 0) return string.Equals(a.TraderId, b.TraderId, StringComparison.OrdinalIgnoreCase);
            return a.Tin.Length > 0 && a.Tin == b.Tin;
        }

        /// <summary>Ίδιες γραμμές, ανεξαρτήτως σειράς.</summary>
        private static bool SameLines(List<string> a, List<string> b)
        {
            // Both lists pass through FundCodes.Upper and are sorted ordinally before a pairwise
            // comparison, so ["X","Y"] matches ["Y","X"], while lists of different length never
            // match.
            return a.Count == b.Count && a.Select(FundCodes.Upper).OrderBy(x => x, StringComparer.Ordinal).SequenceEqual(b.Select(FundCodes.Upper).OrderBy(x => x, StringComparer.Ordinal));
        }

        private static DocKind KindOf(Doc d, Link link)
        {
            string series = FundCodes.Upper(d.SeriesName);
            // The credit test runs first, so a series whose name holds both markers, or any series
            // on a link of kind 2, counts as a credit.
            if (series.Contains("ΠΙΣΤ") || (link != null && link.Kind == 2)) return DocKind.Credit;
            // Invoice markers are searched in the normalised series name; anything else is Other
            // and is dropped by Classify.
            if (series.Contains("ΤΙΜΟΛ") || series.Contains("ΤΙΜ.")) return DocKind.Invoice;
            return DocKind.Other;
        }

        private enum DocKind { Other, Invoice, Credit }

        private static string Text(SqlDataReader r, int i)
        {
            // DBNull becomes an empty string, so callers test Length rather than null. Other
            // values are converted with the invariant culture; ids already arrive as text from
            // CONVERT(nvarchar(36)).
            return r.IsDBNull(i) ? "" : Convert.ToString(r.GetValue(i), CultureInfo.InvariantCulture);
        }

        /// <summary>
        /// Reformats a document code by dropping the leading zeros after its last hyphen and
        /// replacing that hyphen with a space: "AB-000123" gives "AB 123", and "AB-000" gives "AB
        /// 0".
        /// </summary>
        private static string Number(string code)
        {
            code = (code ?? "").Trim();
            int i = code.LastIndexOf('-');
            // Codes with no hyphen, a leading hyphen or a trailing hyphen come back trimmed but
            // otherwise unchanged, for example "-12" and "AB-".
            if (i <= 0 || i == code.Length - 1) return code;
            string digits = code.Substring(i + 1).TrimStart('0');
            return code.Substring(0, i) + " " + (digits.Length > 0 ? digits : "0");
        }

        /// <summary>
        /// Issues one COL_LENGTH query per listed column and gathers every missing one before
        /// failing. The log gets the full list, while the user message shows at most five.
        /// </summary>
        private static void ValidateSchema(SqlConnection connection, ErpConnectionSettings settings)
        {
            var missing = new List<string>();
            foreach (var table in RequiredColumns)
            {
                string name = table.Item1;
                foreach (string column in table.Item2)
                {
                    using (var check = SqlErp.Command(connection, "SELECT COL_LENGTH(@t, @c)"))
                    {
                        check.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + name;
                        check.Parameters.Add("@c", SqlDbType.NVarChar, 128).Value = column;
                        // COL_LENGTH returns NULL both for a missing table or column and for one
                        // the login can't see, which is why the error text also mentions read
                        // permission.
                        if (check.ExecuteScalar() is DBNull) missing.Add(name + "." + column);
                    }
                }
            }
            if (missing.Count == 0) return;
            Log.Warn("PYLON schema mismatch: " + string.Join(", ", missing));
            // Example: with seven missing columns, the message lists the first five followed by ",
            // …".
            throw new ErpException("Η βάση «" + settings.Database + "» δεν έχει τη μορφή PYLON που γνωρίζει η εφαρμογή (λείπουν: " + string.Join(", ", missing.Take(5)) + (missing.Count > 5 ? ", …" : "") + "). Ελέγξτε ότι επιλέξατε τη σωστή βάση ή ότι ο χρήστης έχει δικαίωμα ανάγνωσης (db_datareader).");
        }

        /// <summary>
        /// Chooses the month a document covers in three steps. First comes the clearance link's
        /// year and month. Next comes the latest month named in the line text, if it is not after
        /// the issue month. Last comes the month before issue, with a note explaining the guess.
        /// </summary>
        private static ReferenceMonth PeriodOf(Classified c, out string note)
        {
            note = null;
            // A link month outside 1..12 is ignored, and the text is tried instead.
            if (c.Link != null && c.Link.Month >= 1 && c.Link.Month <= 12)
                return new ReferenceMonth(c.Link.Year, c.Link.Month);
            var months = FundCodes.MonthsInText(c.LineText).ToList();
            var issued = ReferenceMonth.Of(c.Doc.Date.AddMonths(-1));
            // Example: for a document issued in month 5 whose text names months 3 and 4, the
            // period is 4. If the text names 6, the period falls back to 4, with a note saying the
            // text month is after issue.
            if (months.Count > 0 && months.Max().CompareTo(ReferenceMonth.Of(c.Doc.Date)) <= 0)
                return months.Max();
            note = months.Count > 0
                ? "Ο μήνας στο κείμενο (" + months.Max() + ") είναι μετά την έκδοση (" + c.Doc.Date.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + ")· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης (" + issued + "). Ελέγξτε το."
                : "Δεν βρέθηκε ο μήνας στο κείμενο του παραστατικού· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης.";
            return issued;
        }

        /// <summary>
        /// Builds the user-facing ErpDocument from a classified document. Credits get negative
        /// amounts and are excluded by default, and the HDIKA and heparin categories are marked not
        /// declared. Other invoices are preselected only when a code was found.
        /// </summary>
        private static ErpDocument ToDocument(Classified c, Dictionary<string, PrescriptionType> prescriptionTypes)
        {
            var d = c.Doc;
            bool credit = c.Kind == DocKind.Credit;
            var fund = c.CustomerFund;
            PrescriptionType pt = null;
            // The prescription type on the link supplies the category label. Without one, a
            // dependent fund shows as "μέσω" plus its name; otherwise Category falls back to the
            // first item line below.
            if (c.Link != null && c.Link.PrescriptionTypeId.Length > 0) prescriptionTypes.TryGetValue(c.Link.PrescriptionTypeId, out pt);
            string category = pt != null ? pt.Name : (c.DependentName != null ? "μέσω " + c.DependentName : null);
            // MappingKey ties a remembered choice to the fund code (or the TIN when no fund
            // matched) and to the category, and all credits of a fund share one CREDIT key. Credit
            // amounts are forced negative whatever their stored sign, so 50 and -50 both become
            // -50. PeriodTo is one day before EndExclusive.
            var result = new ErpDocument
            {
                Id = "DENT:" + d.Id, MappingKey = "pylon:" + (fund != null ? fund.Code : d.Tin) + ":" + (credit ? "CREDIT" : c.Category),
                MappingLabel = (fund != null ? fund.ShortName : d.Customer) + (category != null ? " / " + category : "") + " · " + d.SeriesName,
                DocumentType = d.SeriesName, Number = d.Number, IssueDate = d.Date,
                PeriodFrom = c.Period.Start, PeriodTo = c.Period.EndExclusive.AddDays(-1),
                ReferenceMonth = c.Reference,
                Fund = (fund != null && fund.ShortName.Length > 0 ? fund.ShortName : d.Customer) + (fund != null ? " [" + fund.Code + "]" : ""),
                Category = category ?? c.Lines.FirstOrDefault(),
                Net = credit ? -Math.Abs(d.Net) : d.Net, Vat = credit ? -Math.Abs(d.Vat) : d.Vat, Total = credit ? -Math.Abs(d.Total) : d.Total,
                IsCredit = credit,
                SuggestedCode = credit ? null : c.Code,
                SuggestedCodeSource = credit || c.Code == null ? CodeSource.None : (c.Link != null ? CodeSource.FromErp : CodeSource.FromText),
                DuplicateKey = c.DuplicateKey
            };
            // Credits never get a code and are never preselected; the note names the reversed
            // invoice when one was matched.
            if (credit)
            {
                result.IncludeByDefault = false;
                result.Notes.Add("Πιστωτικό" + (c.Reverses != null ? " του " + c.Reverses : "") + ": δεν δηλώνεται στο ΦΣΑ.");
                return result;
            }
            if (c.CodeNote != null) result.Notes.Add(c.CodeNote);
            // HDIKA and heparin invoices keep their code note but stop here as not declared and
            // unchecked, skipping the remaining notes.
            if (c.Category == "HDIKA" || c.Category == "HEPARINS") { result.NotDeclared = true; result.IncludeByDefault = false; return result; }
            if (c.Link == null && c.Code != null) result.Notes.Add("Δεν ανήκει σε εκκαθάριση ταμείου του PYLON· ο κωδικός βγήκε από το ταμείο και το κείμενο. Ελέγξτε το.");
            // An invoice is preselected only when a code was suggested. The generic missing-code
            // note is added only when SuggestCode gave no note of its own.
            result.IncludeByDefault = c.Code != null;
            if (c.Code == null && c.CodeNote == null) result.Notes.Add("Δεν βρέθηκε κωδικός ΦΣΑ. Επιλέξτε κωδικό αν δηλώνεται στο ΦΣΑ.");
            return result;
        }

        /// <summary>
        /// Προτεινόμενος κωδικός ΦΣΑ, κατηγορία για τη μνήμη των επιλογών και σημείωση προς τον χρήστη.
        /// </summary>
        private static (string code, string category, string note) SuggestCode(Classified c, Dictionary<string, PrescriptionType> prescriptionTypes)
        {
            // Decision order, where the first match wins: screening fund or HDIKA TIN; heparin
            // prescription type; listed prescription type; dependent fund on the link; high-cost
            // prescription type; the EopyyFund path through part, type #00001, text or a default;
            // and finally the fund's main code by TIN or fund code, switched to the old code when
            // the text mentions high cost.
            var d = c.Doc;
            var link = c.Link;
            // The fund code from the link takes priority over the customer fund's code. With
            // neither, fund is empty and only TIN-based lookups can match.
            string fund = (link != null ? link.Fund : null) ?? (c.CustomerFund?.Code ?? "");
            FundCodes.ByAfm.TryGetValue(d.Tin, out var byAfm);
            FundCodes.ByIdikaCode.TryGetValue(fund, out var byIdika);
            // The part-code path applies when the fund code equals EopyyFund, or when no fund code
            // is known and the TIN equals FundCodes.EopyyAfm.
            bool eopyy = fund == EopyyFund || (fund.Length == 0 && d.Tin == FundCodes.EopyyAfm);
            // The search text combines the customer name, the customer fund's name and the item
            // lines, so a keyword in any of them counts. A missing fund contributes empty text.
            string text = FundCodes.Upper(d.Customer + " | " + c.CustomerFund?.Name) + " | " + c.LineText;

            if (fund == ScreeningFund || d.Tin == FundCodes.HdikaAfm)
                return (null, "HDIKA", FundCodes.HdikaNotDeclared);

            PrescriptionType type = null;
            if (link != null && link.PrescriptionTypeId.Length > 0) prescriptionTypes.TryGetValue(link.PrescriptionTypeId, out type);
            // The heparin type is caught before the table lookup, so its null entry in
            // PrescriptionTypeCodes never produces the generic choose-a-code note.
            if (type != null && type.Code == "#00003")
                return (null, "HEPARINS", FundCodes.HeparinsNotDeclared);

            string typeCode;
            // A listed type with a null code gets category "PT" plus the type code and a prompt to
            // choose. A listed type with a code returns that code directly.
            if (type != null && PrescriptionTypeCodes.TryGetValue(type.Code, out typeCode))
            {
                if (typeCode == null)
                    return (null, "PT" + type.Code, "Τιμολόγιο «" + type.Name + "»: το ΦΣΑ δεν έχει δικό του κωδικό· επιλέξτε τον σωστό αν δηλώνεται. Η επιλογή σας θα θυμάται.");
                return (typeCode, "PT" + type.Code, null);
            }

            // A dependent fund on the link decides next: its current code when FundCodes knows
            // that fund code, otherwise a prompt under a DEP category kept per dependent fund.
            if (link != null && link.DependentFund.Length > 0)
            {
                if (FundCodes.ByIdikaCode.TryGetValue(link.DependentFund, out var dependent))
                    return (dependent.current, "DEP" + link.DependentFund, null);
                return (null, "DEP" + link.DependentFund, "Τμήμα εκκαθάρισης για το ταμείο " + link.DependentFund + " που η εφαρμογή δεν γνωρίζει· επιλέξτε κωδικό ΦΣΑ. Η επιλογή σας θα θυμάται.");
            }

            // High-cost prescription types (code #00004, or a name FundCodes.MentionsHighCost
            // accepts) use the old code, with the TIN lookup tried first.
            if (type != null && (type.Code == "#00004" || FundCodes.MentionsHighCost(FundCodes.Upper(type.Name))))
            {
                string highCost = byAfm.old ?? byIdika.old;
                if (highCost == null)
                    return (null, "FYK", "Φ.Υ.Κ. προς ταμείο χωρίς ξεχωριστό κωδικό Φ.Υ.Κ. στο ΦΣΑ· επιλέξτε κωδικό αν δηλώνεται. Η επιλογή σας θα θυμάται.");
                return (highCost, "FYK", null);
            }

            if (eopyy)
            {
                // Part comes from HEKMESTYPE and is null when the link or that value is absent.
                // Parts listed in EopyyPartCodes win, and the null entry there returns the heparin
                // result.
                int? part = link != null ? link.Part : null;
                string partCode;
                if (part.HasValue && EopyyPartCodes.TryGetValue(part.Value, out partCode))
                {
                    if (partCode == null)
                        return (null, "HEPARINS", FundCodes.HeparinsNotDeclared);
                    return (partCode, "PART" + part.Value, null);
                }
                // Without a listed part, type #00001 gives "96", and then TextCode keywords are
                // tried. A document with no link at all defaults to "96", while a linked document
                // with an unknown or missing part asks the user.
                if (type != null && type.Code == "#00001")
                    return ("96", "PT#00001", null);
                var fromText = TextCode(text);
                if (fromText.code != null)
                    return (fromText.code, fromText.category, null);
                if (link == null)
                    return ("96", "EOPYY", null);
                return (null, "PART" + link.Part, "Τμήμα εκκαθάρισης ΕΟΠΥΥ που η εφαρμογή δεν γνωρίζει (" + link.Part + ")· επιλέξτε κωδικό ΦΣΑ. Η επιλογή σας θα θυμάται.");
            }

            // For other funds, the current code by TIN wins over the code by fund code. With
            // neither, the category is FUND plus the fund code, so choices are remembered per
            // fund.
            string main = byAfm.current ?? byIdika.current;
            if (main == null)
                return (null, "FUND" + fund, "Ταμείο που η εφαρμογή δεν γνωρίζει (" + (c.CustomerFund?.Name ?? d.Customer) + ")· επιλέξτε κωδικό ΦΣΑ αν δηλώνεται. Η επιλογή σας θα θυμάται.");
            // When the search text mentions high cost and an old code exists, the old code
            // replaces the main code; without an old code, the main code stands.
            if (FundCodes.MentionsHighCost(text))
            {
                string highCost = byAfm.old ?? byIdika.old;
                if (highCost != null) return (highCost, "FYK", null);
            }
            return (main, "MAIN", null);
        }

        /// <summary>Κωδικός ΦΣΑ και κατηγορία από το κείμενο του παραστατικού (ΕΟΠΥΥ).</summary>
        private static (string code, string category) TextCode(string text)
        {
            // The keyword checks run in this order and the first hit wins, so a text containing
            // both this first keyword and the vaccine keyword yields "99".
            if (text.Contains("ΔΙΑΚΙΝΗΣ")) return ("99", "DIAKINISI");
            if (text.Contains("ΡΑΝΤΕΒΟΥ")) return ("95", "APPOINTMENT");
            if (text.Contains("ΑΥΤΟΔΙΑΓΝΩΣΤ") || text.Contains("SELF TEST")) return ("98", "SELF-TEST");
            // Matches the stem ΠΡΟΣΩΠ, then any non-space characters, optional whitespace and an
            // optional Γ before ΙΑΤΡ, which covers both joined and spaced spellings.
            if (Regex.IsMatch(text, @"ΠΡΟΣΩΠ\S*\s*Γ?ΙΑΤΡ")) return ("63", "PERSONAL-DOCTOR");
            // The European flag only switches the diet, orthopaedic and supplies codes to their EU
            // variants and, when nothing else matched, gives "92". Vaccine text yields "93" either
            // way.
            bool european = text.Contains("ΕΚΑΑ") || text.Contains("Ε.Κ.Α.Α") || text.Contains("ΕΥΡΩΠ");
            if (text.Contains("ΔΙΑΙΤΗΤ") || text.Contains("ΔΙΑΤΡΟΦ"))
                return european ? ("75", "EU-DIET") : ("72", "DIET");
            if (text.Contains("ΟΡΘΟΠ") || text.Contains("ΑΝΑΠΝ") || text.Contains("ΑΚΟΥΣΤ") || text.Contains("ΒΑΡΥΚ") || text.Contains("ΒΑΡΗΚ"))
                return european ? ("76", "EU-ORTHO") : ("73", "ORTHO");
            if (text.Contains("ΥΓΕΙΟΝΟΜ"))
                return european ? ("74", "EU-SUPPLIES") : ("71", "SUPPLIES");
            if (text.Contains("ΕΜΒΟΛΙ")) return ("93", "VACCINES");
            if (european) return ("92", "EU");
            return (null, null);
        }

        /// <summary>
        /// One row of the fund table. Code is matched against clearance and dependent-fund codes,
        /// and TraderId against the trader ids of document customers.
        /// </summary>
        private sealed class Fund
        {
            public string Id;
            public string Code;
            public string Name;
            public string ShortName;
            public string TraderId;
        }

        private sealed class PrescriptionType
        {
            public string Code;
            public string Name;
        }

        /// <summary>
        /// A document header joined with its commercial entry, series and customer. Both readers
        /// round its amounts to two decimals.
        /// </summary>
        private sealed class Doc
        {
            public string Id;
            public string Number;
            public DateTime Date;
            /// <summary>
            /// 0 means active throughout Classify, and any other value counts as cancelled. A null
            /// in the source becomes 0.
            /// </summary>
            public int Status;
            public decimal Total;
            public decimal Vat;
            public decimal Net;
            public string Series;
            public string SeriesName;
            public bool Cancelling;
            public string Tin;
            public string TraderId;
            public string Customer;
        }

        /// <summary>
        /// A clearance relation for a document, carrying the clearance's reference year and month.
        /// Both readers skip relations that lack either one.
        /// </summary>
        private sealed class Link
        {
            public string DocumentId;
            public int Year;
            public int Month;
            public string Fund;
            /// <summary>
            /// Null when the source has no part value, in which case SuggestCode skips the
            /// EopyyPartCodes lookup.
            /// </summary>
            public int? Part;
            /// <summary>
            /// Value 2 makes KindOf classify the document as a credit; a missing value reads as 0.
            /// </summary>
            public int Kind;
            public string PrescriptionTypeId;
            public string DependentFund;
        }

        private sealed class Line
        {
            public string DocumentId;
            public string Text;
        }

        private sealed class Classified
        {
            public Doc Doc;
            public DocKind Kind;
            public Link Link;
            public Fund CustomerFund;
            public List<string> Lines;
            public string LineText;
            public ReferenceMonth Period;
            public ReferenceMonth Reference;
            public string PeriodNote;
            public string LateNote;
            public string Code;
            public string Category;
            public string CodeNote;
            public string DuplicateKey;
            public string Reverses;
            public string DependentName;
        }

        /// <summary>
        /// Data source shared by the SQL reader and the JSON snapshot reader, so Classify runs
        /// unchanged over either. Documents are limited to a [from, to) date window and to fund
        /// customers or known fund TINs.
        /// </summary>
        private interface IData
        {
            List<Fund> Funds();
            Dictionary<string, PrescriptionType> PrescriptionTypes();
            List<Doc> Documents(List<string> fundTraders, DateTime from, DateTime to);
            List<Link> Links(List<string> documentIds);
            List<Line> Lines(List<string> documentIds);
            int ClearanceCount();
        }

        /// <summary>
        /// Reads through the caller's open connection and neither opens nor disposes it; ReadMonth
        /// owns the connection.
        /// </summary>
        private sealed class SqlData : IData
        {
            private readonly SqlConnection connection;

            public SqlData(SqlConnection connection)
            {
                this.connection = connection;
            }

            /// <summary>
            /// Ids are converted to nvarchar(36) in SQL, so they compare as text like the
            /// snapshot's string ids. Codes and names are trimmed, but trader ids are not.
            /// </summary>
            public List<Fund> Funds()
            {
                var funds = new List<Fund>();
                using (var cmd = SqlErp.Command(connection, "SELECT CONVERT(nvarchar(36), HEID), HECODE, HENAME, HESHORTNAME, CONVERT(nvarchar(36), HETRDRID) FROM dbo.PCSOCIALSECURITIES"))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        funds.Add(new Fund { Id = Text(r, 0), Code = Text(r, 1).Trim(), Name = Text(r, 2).Trim(), ShortName = Text(r, 3).Trim(), TraderId = Text(r, 4) });
                }
                return funds;
            }

            /// <summary>
            /// The SELECT runs only when the table exists. Keys are type ids, which match the
            /// link's PrescriptionTypeId, and a repeated id keeps the last row read.
            /// </summary>
            public Dictionary<string, PrescriptionType> PrescriptionTypes()
            {
                var types = new Dictionary<string, PrescriptionType>(StringComparer.OrdinalIgnoreCase);
                using (var cmd = SqlErp.Command(connection, @"
IF OBJECT_ID(N'dbo.PCPRESCRIPTIONTYPES') IS NOT NULL
    SELECT CONVERT(nvarchar(36), HEID), HECODE, HENAME FROM dbo.PCPRESCRIPTIONTYPES"))
                using (var r = cmd.ExecuteReader())
                {
                    while (r.Read())
                        types[Text(r, 0)] = new PrescriptionType { Code = Text(r, 1).Trim(), Name = Text(r, 2).Trim() };
                }
                return types;
            }

            public List<Doc> Documents(List<string> fundTraders, DateTime from, DateTime to)
            {
                var docs = new List<Doc>();
                var afms = FundCodes.KnownFundAfms.ToList();
                string sql = @"
SELECT CONVERT(nvarchar(36), d.HEID), d.HEDOCCODE, d.HEOFFICIALDATE, d.HESTATUS, d.HEBTOTALVAL, d.HEBVATVAL, ce.HEBNETVAL,
  ser.HECODE, ser.HENAME, ser.HEISCANCELLING, ce.HETIN, CONVERT(nvarchar(36), cu.HETRDRID), cu.HENAME
FROM dbo.HEDOCENTRIES d
JOIN dbo.HECOMMERCIALENTRIES ce ON ce.HEDENTID = d.HEID
JOIN dbo.HEDOCSERIES ser ON ser.HEID = d.HEDCSRID
LEFT JOIN dbo.HECUSTOMERS cu ON cu.HEID = ce.HEBILLCSTMID
WHERE d.HEOFFICIALDATE >= @from AND d.HEOFFICIALDATE < @to
  AND (cu.HETRDRID IN (SELECT s.HETRDRID FROM dbo.PCSOCIALSECURITIES s) OR ce.HETIN IN (" + string.Join(",", afms.Select((a, i) => "@a" + i)) + @"))
ORDER BY d.HEOFFICIALDATE, d.HEDOCCODE";
                using (var cmd = SqlErp.Command(connection, sql))
                {
                    cmd.Parameters.Add("@from", SqlDbType.DateTime).Value = from;
                    cmd.Parameters.Add("@to", SqlDbType.DateTime).Value = to;
                    // Each known TIN gets a parameter whose name matches the placeholder generated
                    // in the SQL text from the same index.
                    for (int i = 0; i < afms.Count; i++)
                        cmd.Parameters.Add("@a" + i, SqlDbType.NVarChar, 20).Value = afms[i];
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Net comes from the commercial entry, while total and VAT come from
                            // the document. Number reformats the code, and a null cancelling flag
                            // reads as false.
                            docs.Add(new Doc
                            {
                                Id = Text(r, 0), Number = Number(Text(r, 1)), Date = Convert.ToDateTime(r.GetValue(2)),
                                Status = r.IsDBNull(3) ? 0 : Convert.ToInt32(r.GetValue(3)),
                                Total = Money(r, 4), Vat = Money(r, 5), Net = Money(r, 6),
                                Series = Text(r, 7).Trim(), SeriesName = Text(r, 8).Trim(),
                                Cancelling = !r.IsDBNull(9) && Convert.ToInt32(r.GetValue(9)) != 0,
                                Tin = Text(r, 10).Trim(), TraderId = Text(r, 11), Customer = Text(r, 12).Trim()
                            });
                        }
                    }
                }
                return docs;
            }

            public List<Link> Links(List<string> documentIds)
            {
                var links = new List<Link>();
                // Ids are sent in batches, so each IN list holds at most 200 GUID literals.
                foreach (string chunk in Chunks(documentIds))
                {
                    using (var cmd = SqlErp.Command(connection, @"
SELECT CONVERT(nvarchar(36), r.HEDENTID), c.HEREFYEAR, c.HEREFMONTH, s.HECODE, r.HEKMESTYPE, r.HEKIND, dm.HESTRING, ds.HECODE
FROM dbo.PCSCSCCLEARANCEREL r
JOIN dbo.PCSCSCCLEARANCES c ON c.HEID = r.HESSCLID
JOIN dbo.PCSOCIALSECURITIES s ON s.HEID = c.HESCSCID
LEFT JOIN dbo.PCSCSCCLEARANCEDIMS dm ON dm.HEID = r.HESCDMID
LEFT JOIN dbo.PCSOCIALSECURITIES ds ON ds.HEID = dm.HEDEPSCSCID
WHERE r.HEDENTID IN (" + chunk + ")"))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                        {
                            // Relations without a reference year or month are skipped, matching
                            // the snapshot reader's filter.
                            if (r.IsDBNull(1) || r.IsDBNull(2)) continue;
                            links.Add(new Link
                            {
                                DocumentId = Text(r, 0), Year = Convert.ToInt32(r.GetValue(1)), Month = Convert.ToInt32(r.GetValue(2)),
                                Fund = Text(r, 3).Trim(),
                                Part = r.IsDBNull(4) ? (int?)null : Convert.ToInt32(r.GetValue(4)),
                                Kind = r.IsDBNull(5) ? 0 : Convert.ToInt32(r.GetValue(5)),
                                PrescriptionTypeId = Text(r, 6).Trim(),
                                DependentFund = Text(r, 7).Trim()
                            });
                        }
                    }
                }
                return links;
            }

            public List<Line> Lines(List<string> documentIds)
            {
                var lines = new List<Line>();
                foreach (string chunk in Chunks(documentIds))
                {
                    using (var cmd = SqlErp.Command(connection, "SELECT CONVERT(nvarchar(36), HEDENTID), HEITEMDESCRIPTION FROM dbo.HECENTLINES WHERE HEDENTID IN (" + chunk + ")"))
                    using (var r = cmd.ExecuteReader())
                    {
                        while (r.Read())
                            lines.Add(new Line { DocumentId = Text(r, 0), Text = Text(r, 1).Trim() });
                    }
                }
                return lines;
            }

            /// <summary>
            /// Counts all clearance rows, not only those of the requested month; Classify only
            /// checks for zero.
            /// </summary>
            public int ClearanceCount()
            {
                using (var cmd = SqlErp.Command(connection, "SELECT COUNT(*) FROM dbo.PCSCSCCLEARANCES"))
                {
                    return Convert.ToInt32(cmd.ExecuteScalar());
                }
            }

            /// <summary>Τα αναγνωριστικά ως GUID σε ομάδες των 200, έτοιμα για λίστα IN.</summary>
            private static IEnumerable<string> Chunks(List<string> ids)
            {
                // Every id is parsed as a GUID, which throws on any other text, then de-duplicated
                // and numbered, and index / 200 forms the groups. For example, 450 ids give
                // batches of 200, 200 and 50, each a comma-separated list of quoted D-format
                // GUIDs.
                return ids.Select(id => Guid.Parse(id)).Distinct()
                    .Select((g, i) => (Id: g, Index: i))
                    .GroupBy(x => x.Index / 200)
                    .Select(g => string.Join(",", g.Select(x => "'" + x.Id.ToString("D") + "'")));
            }

            /// <summary>
            /// Rounds to two decimals with halves away from zero, so 2.345 becomes 2.35 and -2.345
            /// becomes -2.35; DBNull gives 0.
            /// </summary>
            private static decimal Money(SqlDataReader r, int i)
            {
                return r.IsDBNull(i) ? 0m : Math.Round(Convert.ToDecimal(r.GetValue(i)), 2, MidpointRounding.AwayFromZero);
            }
        }

        /// <summary>
        /// Reads the same rows from JSON files in one folder and applies in memory the filters the
        /// SQL reader applies in its queries. Every call reloads its file.
        /// </summary>
        private sealed class SnapshotData : IData
        {
            private readonly string folder;

            public SnapshotData(string folder)
            {
                this.folder = folder;
            }

            /// <summary>
            /// Loads the file named by name plus ".json" from the folder as UTF-8 and parses it
            /// into a list of row objects.
            /// </summary>
            private List<T> Load<T>(string name)
            {
                return Json.Parse<List<T>>(File.ReadAllText(Path.Combine(folder, name + ".json"), Encoding.UTF8));
            }

            /// <summary>
            /// A null amount counts as 0, and the rounding then matches the SQL reader's Money.
            /// </summary>
            private static decimal Money(decimal? v)
            {
                return Math.Round(v.GetValueOrDefault(), 2, MidpointRounding.AwayFromZero);
            }

            public List<Fund> Funds()
            {
                return Load<FundRow>("funds").Select(f => new Fund
                {
                    Id = f.HEID ?? "", Code = (f.HECODE ?? "").Trim(), Name = (f.HENAME ?? "").Trim(),
                    ShortName = (f.HESHORTNAME ?? "").Trim(), TraderId = f.HETRDRID ?? ""
                }).ToList();
            }

            public Dictionary<string, PrescriptionType> PrescriptionTypes()
            {
                return Load<TypeRow>("prescription_types").Where(t => t.HEID != null).ToDictionary(t => t.HEID,
                    t => new PrescriptionType { Code = (t.HECODE ?? "").Trim(), Name = (t.HENAME ?? "").Trim() }, StringComparer.OrdinalIgnoreCase);
            }

            /// <summary>
            /// Dates are parsed with the invariant culture and taken as local time. The trader
            /// filter uses the ids Classify passes in, and rows are sorted by date and then by the
            /// formatted Number, ordinally.
            /// </summary>
            public List<Doc> Documents(List<string> fundTraders, DateTime from, DateTime to)
            {
                var traders = new HashSet<string>(fundTraders, StringComparer.OrdinalIgnoreCase);
                var afms = new HashSet<string>(FundCodes.KnownFundAfms);
                return Load<DocRow>("documents").Select(d => new Doc
                {
                    Id = d.HEID, Number = Number(d.HEDOCCODE),
                    Date = DateTime.Parse(d.HEOFFICIALDATE, CultureInfo.InvariantCulture, DateTimeStyles.AssumeLocal),
                    Status = d.HESTATUS.GetValueOrDefault(),
                    Total = Money(d.HEBTOTALVAL), Vat = Money(d.HEBVATVAL), Net = Money(d.HEBNETVAL),
                    Series = (d.SERIES ?? "").Trim(), SeriesName = (d.SERIESNAME ?? "").Trim(),
                    Cancelling = d.HEISCANCELLING.GetValueOrDefault() != 0,
                    Tin = (d.HETIN ?? "").Trim(), TraderId = d.TRADER ?? "", Customer = (d.CUSTOMER ?? "").Trim()
                })
                .Where(d => d.Date >= from && d.Date < to && (traders.Contains(d.TraderId) || afms.Contains(d.Tin)))
                .OrderBy(d => d.Date).ThenBy(d => d.Number, StringComparer.Ordinal)
                .ToList();
            }

            public List<Link> Links(List<string> documentIds)
            {
                var wanted = new HashSet<string>(documentIds, StringComparer.OrdinalIgnoreCase);
                // Only rows for wanted documents that have both a reference year and a month
                // survive. Part stays null when absent, and kind defaults to 0.
                return Load<LinkRow>("clearance_links")
                    .Where(l => l.HEDENTID != null && wanted.Contains(l.HEDENTID) && l.HEREFYEAR.HasValue && l.HEREFMONTH.HasValue)
                    .Select(l => new Link
                    {
                        DocumentId = l.HEDENTID, Year = l.HEREFYEAR.Value, Month = l.HEREFMONTH.Value,
                        Fund = (l.FUND ?? "").Trim(), Part = l.HEKMESTYPE, Kind = l.HEKIND.GetValueOrDefault(),
                        PrescriptionTypeId = (l.HESTRING ?? "").Trim(), DependentFund = (l.DEPFUND ?? "").Trim()
                    }).ToList();
            }

            public int ClearanceCount()
            {
                // A missing clearances file reports 1 rather than 0, so Classify raises no
                // no-clearances message; otherwise the row count is returned.
                if (!File.Exists(Path.Combine(folder, "clearances.json"))) return 1;
                return Load<AnyRow>("clearances").Count;
            }

            public List<Line> Lines(List<string> documentIds)
            {
                var wanted = new HashSet<string>(documentIds, StringComparer.OrdinalIgnoreCase);
                // Rows without a document id are skipped; descriptions are trimmed, and null
                // becomes empty.
                return Load<LineRow>("lines")
                    .Where(l => l.HEDENTID != null && wanted.Contains(l.HEDENTID))
                    .Select(l => new Line { DocumentId = l.HEDENTID, Text = (l.HEITEMDESCRIPTION ?? "").Trim() })
                    .ToList();
            }

            /// <summary>
            /// Row shapes for the JSON files. Field names follow the SQL column names, or the
            /// aliases used for joined columns such as SERIES, TRADER, FUND and DEPFUND.
            /// </summary>
            [DataContract]
            private sealed class FundRow
            {
                [DataMember] public string HEID;
                [DataMember] public string HECODE;
                [DataMember] public string HENAME;
                [DataMember] public string HESHORTNAME;
                [DataMember] public string HETRDRID;
            }

            [DataContract]
            private sealed class TypeRow
            {
                [DataMember] public string HEID;
                [DataMember] public string HECODE;
                [DataMember] public string HENAME;
            }

            [DataContract]
            private sealed class DocRow
            {
                [DataMember] public string HEID;
                [DataMember] public string HEDOCCODE;
                [DataMember] public string HEOFFICIALDATE;
                [DataMember] public string SERIES;
                [DataMember] public string SERIESNAME;
                [DataMember] public string HETIN;
                [DataMember] public string TRADER;
                [DataMember] public string CUSTOMER;
                [DataMember] public int? HESTATUS;
                [DataMember] public int? HEISCANCELLING;
                [DataMember] public decimal? HEBTOTALVAL;
                [DataMember] public decimal? HEBVATVAL;
                [DataMember] public decimal? HEBNETVAL;
            }

            [DataContract]
            private sealed class LinkRow
            {
                [DataMember] public string HEDENTID;
                [DataMember] public string FUND;
                [DataMember] public string HESTRING;
                [DataMember] public string DEPFUND;
                [DataMember] public int? HEREFYEAR;
                [DataMember] public int? HEREFMONTH;
                [DataMember] public int? HEKMESTYPE;
                [DataMember] public int? HEKIND;
            }

            [DataContract]
            private sealed class LineRow
            {
                [DataMember] public string HEDENTID;
                [DataMember] public string HEITEMDESCRIPTION;
            }

            /// <summary>
            /// Empty contract: only the number of rows in the clearances file is used.
            /// </summary>
            [DataContract]
            private sealed class AnyRow
            {
            }
        }
    }
}
