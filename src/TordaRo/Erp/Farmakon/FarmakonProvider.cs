using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.Linq;
using System.Threading;
using TordaRo.Core;
using TordaRo.Erp.Sql;

namespace TordaRo.Erp.Farmakon
{
    /// <summary>
    ///  FARMAKON (CSA): database instance CSASQL, databases named Farnet_yyyy.
    /// One MASTER_TM row per fund document, linked to its fund (TAMEIA) and
    /// billing category (POSKAT).
    /// </summary>
    internal sealed class FarmakonProvider : IErpProvider
    {
        private static readonly HashSet<string> InvoiceTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "P16", "P56", "P75" };
        /// <summary>
        /// Credit types get negative amounts and are left out by default.
        /// </summary>
        private static readonly HashSet<string> CreditTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "P17", "P57" };                     // Πιστωτικοι Λογαριασμοι
        /// <summary>
        /// Rows of these basic types are skipped in ReadMonth before any month check and are not
        /// counted as cancelled.
        /// </summary>
        private static readonly HashSet<string> CancellationTypes = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
            { "P19", "P23", "P58", "P59" };       // Ακυρωτικα
        /// <summary>
        /// TM_ST_ID values that mark a document as cancelled; matching rows of the requested month
        /// are only counted for the user message.
        /// </summary>
        private static readonly int[] CancelledStatuses = { 3, 4 };

        // MASTER_TM.TM_PA_GROUP = 5 is the fund-document group.
        private const int FundDocumentGroup = 5;
        private const int EopyyFundId = 71;        // TAMEIA.TA_ID Ε.Ο.Π.Υ.Υ
        private const int SwornAccountantsFundId = 75;
        private const int CategoryHighCost = 8;    // Υψηλου Κοστους
        private const int CategoryArmedForces = 20; // ΥΠ.ΕΘ.Α.

        /// <summary>
        /// Every table.column pair here must be visible in INFORMATION_SCHEMA before ReadMonth runs
        /// its query; keep this list in step with the columns the query selects.
        /// </summary>
        private static readonly Dictionary<string, string[]> RequiredSchema =
            new Dictionary<string, string[]>
            {
                ["MASTER_TM"] = new[] { "TM_ID", "TM_PA_ID", "TM_PA_GROUP", "TM_SEIRA", "TM_AA_PAR",
                    "TM_DATE", "TM_ST_ID", "TM_TA_ID", "TM_KPO_ID", "TM_PERIOD_FROM", "TM_PERIOD_TO",
                    "TM_TOT_AJIA", "TM_TOT_FPA", "TM_TOT_PLHR", "TM_TOT_AJIA_SYM", "TM_AITIOLOGIA" },
                ["PARASTATIKA"] = new[] { "PA_ID", "PA_DESCRIPTION", "PA_BT_ID" },
                ["TAMEIA"] = new[] { "TA_ID", "TA_DESCRIPTION", "TA_SYL_CODE" },
                ["POSKAT"] = new[] { "KPO_ID", "KPO_DESCRIPTION", "KPO_INV_SEPARATELY" },
                ["SYMTAM"] = new[] { "LTA_ID", "LTA_TA_ID", "LTA_KPO_ID", "LTA_BASIC", "LTA_SYL_CODE" },
            };

        /// <summary>
        /// «Υψηλού Κόστους» codes by the fund's own code (TAMEIA.TA_SYL_CODE).
        /// </summary>
        private static readonly Dictionary<string, string> HighCostCodeByFundCode =
            new Dictionary<string, string>
            {
                ["22"] = "15",
                ["16"] = "17",
                ["27"] = "43",
                ["31"] = "64",
                ["33"] = "34",
            };

        /// <summary>
        /// Stable provider id; it also prefixes each document's MappingKey.
        /// </summary>
        public string Id => "farmakon";
        public string DisplayName => "FARMAKON (CSA)";
        public bool IsImplemented => true;
        public string[] KnownInstanceNames => new[] { "CSASQL" };

        /// <summary>
        /// Returns null when the database lacks any of the four tables checked; otherwise returns a
        /// candidate carrying whatever ranking data could be read.
        /// </summary>
        public ErpDatabaseCandidate ProbeDatabase(SqlConnection masterConnection, string database)
        {
            // QuoteName brackets the name and the doubled quotes keep it valid inside the N'…'
            // literals, because OBJECT_ID takes the three-part name as a string.
            string db = SqlErp.QuoteName(database).Replace("'", "''"); // literal inside the probe script
            string script = "SELECT CASE WHEN OBJECT_ID(N'" + db + ".dbo.MASTER_TM') IS NOT NULL\n" +
                "             AND OBJECT_ID(N'" + db + ".dbo.MASTER_TMS') IS NOT NULL\n" +
                "             AND OBJECT_ID(N'" + db + ".dbo.TAMEIA') IS NOT NULL\n" +
                "             AND OBJECT_ID(N'" + db + ".dbo.POSKAT') IS NOT NULL THEN 1 ELSE 0 END";
            using (var check = SqlErp.Command(masterConnection, script))
            {
                if (Convert.ToInt32(check.ExecuteScalar()) != 1) return null;
            }

            var candidate = new ErpDatabaseCandidate { Name = database };
            var match = System.Text.RegularExpressions.Regex.Match(
                database, @"^Farnet_(\d{4})$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            // A name such as Farnet_ followed by four digits sets NameRank to that four-digit
            // number; any other name leaves the rank unset.
            if (match.Success) candidate.NameRank = int.Parse(match.Groups[1].Value, CultureInfo.InvariantCulture);
            // Dates later than two days past the server's current time are ignored, so a wrongly
            // future-dated row does not make the database look active; MAX over no rows gives NULL
            // and LastActivity stays unset.
            using (var last = SqlErp.Command(masterConnection,
                "SELECT MAX(TM_DATE) FROM " + SqlErp.QuoteName(database) +
                ".dbo.MASTER_TM WHERE TM_DATE < DATEADD(day, 2, GETDATE())"))
            {
                object value = last.ExecuteScalar();
                if (value is DateTime date) candidate.LastActivity = date;
            }

            // Any SqlException from the session query is only logged, and the candidate is still
            // returned with its session count unset.
            try
            {
                using (var sessions = SqlErp.Command(masterConnection,
                    "SELECT COUNT(*) FROM sys.dm_exec_sessions WHERE is_user_process = 1 " +
                    "AND program_name LIKE N'FARMAKON%' AND database_id = DB_ID(@db)"))
                {
                    sessions.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = database;
                    candidate.ErpClientSessions = Convert.ToInt32(sessions.ExecuteScalar());
                }
            }
            catch (SqlException ex) { Log.Info("Session check not available: " + ex.Message); }

            return candidate;
        }

        /// <summary>
        /// Reads the documents declared for one reference month: rows come ordered by issue date
        /// and ID, and each surviving row becomes one ErpDocument.
        /// </summary>
        public ErpMonthResult ReadMonth(ErpConnectionSettings connectionSettings,
            ReferenceMonth month, CancellationToken cancellation)
        {
            var result = new ErpMonthResult
            {
                Month = month,
                ReadAt = DateTime.Now,
                Source = DisplayName + " · " + connectionSettings.Describe(),
            };

            // PARASTATIKA is inner-joined, so a row without a document type is dropped, while a
            // missing fund or category only yields NULLs. OUTER APPLY picks a single non-blank,
            // trimmed SYMTAM code for the row's fund and category pair, preferring the highest
            // LTA_BASIC and then the lowest LTA_ID.
            const string sql = @"
SELECT
  tm.TM_ID, tm.TM_PA_ID, pa.PA_DESCRIPTION, pa.PA_BT_ID,
  tm.TM_SEIRA, tm.TM_AA_PAR, tm.TM_DATE, tm.TM_ST_ID,
  tm.TM_TA_ID, ta.TA_DESCRIPTION, ta.TA_SYL_CODE,
  tm.TM_KPO_ID, pos.KPO_DESCRIPTION, pos.KPO_INV_SEPARATELY, sym.LTA_SYL_CODE,
  tm.TM_PERIOD_FROM, tm.TM_PERIOD_TO,
  tm.TM_TOT_AJIA, tm.TM_TOT_FPA, tm.TM_TOT_PLHR, tm.TM_TOT_AJIA_SYM,
  tm.TM_AITIOLOGIA
FROM dbo.MASTER_TM tm
JOIN dbo.PARASTATIKA pa ON pa.PA_ID = tm.TM_PA_ID
LEFT JOIN dbo.TAMEIA ta ON ta.TA_ID = tm.TM_TA_ID
LEFT JOIN dbo.POSKAT pos ON pos.KPO_ID = tm.TM_KPO_ID
OUTER APPLY (
  SELECT TOP (1) LTRIM(RTRIM(s.LTA_SYL_CODE)) AS LTA_SYL_CODE
  FROM dbo.SYMTAM s
  WHERE s.LTA_TA_ID = tm.TM_TA_ID
    AND s.LTA_KPO_ID = tm.TM_KPO_ID
    AND NULLIF(LTRIM(RTRIM(s.LTA_SYL_CODE)), '') IS NOT NULL
  ORDER BY s.LTA_BASIC DESC, s.LTA_ID
) sym
WHERE tm.TM_PA_GROUP = @group
  AND tm.TM_DATE >= @issuedFrom
  AND tm.TM_DATE < @issuedTo
ORDER BY tm.TM_DATE, tm.TM_ID;";

            int leftOut = 0;
            using (var connection = SqlErp.Open(connectionSettings))
            {
                // Runs before the main query so that a wrong database fails with a readable list
                // of missing columns rather than an SQL error.
                ValidateSchema(connection, connectionSettings);
                cancellation.ThrowIfCancellationRequested();

                using (var command = SqlErp.Command(connection, sql))
                {
                    command.Parameters.Add("@group", SqlDbType.TinyInt).Value = FundDocumentGroup;
                    command.Parameters.Add("@issuedFrom", SqlDbType.DateTime).Value = month.Start.AddMonths(-1);
                    command.Parameters.Add("@issuedTo", SqlDbType.DateTime).Value = month.LastIssueExclusive;

                    try
                    {
                        // Cancelling the token cancels the running command, which surfaces as a
                        // SqlException in the catch below.
                        using (cancellation.Register(command.Cancel))
                        using (var reader = command.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                var row = Row.From(reader);
                                if (CancellationTypes.Contains(row.BasicType)) continue;

                                // The effective month comes from the document's period;
                                // DeclaredWith then turns it, with the issue date, into the month
                                // it is declared with, and a non-null late note replaces the
                                // period note.
                                var effective = ReferenceMonthOf(row, out string note);
                                var declared = ReferenceMonth.DeclaredWith(effective, row.IssueDate, out string late);
                                if (declared != month) continue;
                                if (late != null) note = late;

                                // The status is checked only after the month match, so leftOut
                                // counts only cancelled documents of the requested month.
                                if (Array.IndexOf(CancelledStatuses, row.Status) >= 0)
                                {
                                    leftOut++;
                                    continue;
                                }

                                var document = ToDocument(row, declared);
                                if (note != null) document.Notes.Add(note);
                                result.Documents.Add(document);
                            }
                        }
                    }
                    catch (SqlException ex)
                    {
                        // A cancelled read is reported as an OperationCanceledException rather
                        // than as a translated database error.
                        cancellation.ThrowIfCancellationRequested();
                        throw SqlErp.Translate(ex, connectionSettings);
                    }
                }
            }

            // The user message uses the singular form for exactly one document and the plural form
            // with the count otherwise.
            if (leftOut > 0)
                result.Messages.Add(leftOut == 1
                    ? "1 ακυρωμένο παραστατικό του μήνα δεν λαμβάνεται υπόψη."
                    : leftOut + " ακυρωμένα παραστατικά του μήνα δεν λαμβάνονται υπόψη.");
            Log.Info($"FARMAKON {month.ToKey()}: {result.Documents.Count} documents, {leftOut} cancelled left out.");
            return result;
        }

        /// <summary>
        /// Loads every visible column of the required tables as TABLE.COLUMN and compares them
        /// case-insensitively. Columns the login cannot see count as missing. The log lists every
        /// missing pair, while the message shows the first five followed by an ellipsis.
        /// </summary>
        private static void ValidateSchema(SqlConnection connection, ErpConnectionSettings settings)
        {
            var present = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // The table names are fixed keys of RequiredSchema, so the IN list is built from
            // constants only.
            string tables = string.Join(",", RequiredSchema.Keys.Select(t => "'" + t + "'"));
            try
            {
                using (var command = SqlErp.Command(connection,
                    "SELECT TABLE_NAME + '.' + COLUMN_NAME FROM INFORMATION_SCHEMA.COLUMNS " +
                    "WHERE TABLE_SCHEMA = 'dbo' AND TABLE_NAME IN (" + tables + ")"))
                using (var reader = command.ExecuteReader())
                    while (reader.Read()) present.Add(reader.GetString(0));
            }
            catch (SqlException ex) { throw SqlErp.Translate(ex, settings); }

            var missing = RequiredSchema
                .SelectMany(t => t.Value.Select(c => t.Key + "." + c))
                .Where(c => !present.Contains(c))
                .ToList();
            if (missing.Count > 0)
            {
                Log.Warn("FARMAKON schema mismatch: " + string.Join(", ", missing));
                throw new ErpException("Η βάση «" + settings.Database +
                    "» δεν έχει τη μορφή FARMAKON που γνωρίζει η εφαρμογή (λείπουν: " +
                    string.Join(", ", missing.Take(5)) + (missing.Count > 5 ? ", …" : "") +
                    "). Ελέγξτε ότι επιλέξατε τη σωστή βάση ή ότι ο χρήστης έχει δικαίωμα ανάγνωσης.");
            }
        }

        /// <summary>
        /// The month the document's period belongs to: the month of its end date
        /// (or of its start date when only that is known), otherwise the month
        /// before the issue date.
        /// </summary>
        private static ReferenceMonth ReferenceMonthOf(Row row, out string note)
        {
            note = null;
            // Example: a period from 15 January to 10 February anchors on February, and because
            // the start falls in January the multi-month note is added; with only PeriodFrom set,
            // the start and anchor are the same date and no note is added.
            if (row.PeriodTo != null || row.PeriodFrom != null)
            {
                DateTime anchor = row.PeriodTo ?? row.PeriodFrom.Value;
                if (ReferenceMonth.Of(row.PeriodFrom ?? anchor) != ReferenceMonth.Of(anchor))
                    note = "Η περίοδος του παραστατικού καλύπτει περισσότερους από έναν μήνες.";
                return ReferenceMonth.Of(anchor);
            }

            // Example: a document without a period issued on 5 March is given February, with a
            // note saying so.
            note = "Το παραστατικό δεν έχει περίοδο· θεωρήθηκε ότι αφορά τον προηγούμενο μήνα της έκδοσής του.";
            return ReferenceMonth.Of(row.IssueDate.AddMonths(-1));
        }

        /// <summary>
        /// Builds the document from a row and its declared month. A Η.ΔΥ.Κ.Α./Η.ΔΙ.Κ.Α. fund
        /// without a code returns early, so the gap, credit and unusual-type notes are not added to
        /// it.
        /// </summary>
        private static ErpDocument ToDocument(Row row, ReferenceMonth reference)
        {
            bool isCredit = CreditTypes.Contains(row.BasicType);
            bool isInvoice = InvoiceTypes.Contains(row.BasicType);

            // MappingKey uses 0 for a missing category, e.g. document type 12, fund 71 and no
            // category give farmakon:PA12:TA71:KPO0. The number becomes Series/Number, e.g. A/42,
            // or just 42 when the series is blank. DuplicateKey joins type, fund, category, both
            // period dates and the total with pipes, and a missing period date leaves an empty
            // segment.
            var document = new ErpDocument
            {
                Id = "TM:" + row.Id,
                MappingKey = $"farmakon:PA{row.DocumentTypeId}:TA{row.FundId}:KPO{row.CategoryId ?? 0}",
                MappingLabel = (row.FundName ?? "Ταμείο " + row.FundId)
                    + (string.IsNullOrEmpty(row.CategoryName) || row.CategoryId == null || row.CategoryId == 0
                        ? "" : " / " + row.CategoryName)
                    + " · " + row.DocumentTypeName,
                DocumentType = row.DocumentTypeName,
                Number = string.IsNullOrWhiteSpace(row.Series)
                    ? row.Number.ToString(CultureInfo.InvariantCulture)
                    : row.Series.Trim() + "/" + row.Number,
                IssueDate = row.IssueDate,
                PeriodFrom = row.PeriodFrom,
                PeriodTo = row.PeriodTo,
                ReferenceMonth = reference,
                Fund = row.FundName,
                Category = row.CategoryId == null || row.CategoryId == 0 ? null : row.CategoryName,
                Net = Signed(row.Net, isCredit),
                Vat = Signed(row.Vat, isCredit),
                Total = Signed(row.Total, isCredit),
                PatientShare = row.PatientShare,
                IsCredit = isCredit,
                DuplicateKey = string.Join("|", row.DocumentTypeId, row.FundId, row.CategoryId ?? 0,
                    row.PeriodFrom?.ToString("yyyyMMdd"), row.PeriodTo?.ToString("yyyyMMdd"),
                    row.Total.ToString(CultureInfo.InvariantCulture)),
            };

            // The gap note is held back until after the Η.ΔΥ.Κ.Α. check, so it never appears on a
            // document marked as not declared.
            var (code, source, gap) = SuggestCode(row);
            document.SuggestedCode = code;
            document.SuggestedCodeSource = source;

            // «Η.ΔΥ.Κ.Α.» (the «ΠΡΟΛΑΜΒΑΝΩ» programme) without a code is marked
            // as not declared and left out by default.
            string compactFund = Upper(row.FundName).Replace(".", "").Replace(" ", "");
            // Dots and spaces are removed after upper-casing, so both Η.ΔΥ.Κ.Α. and Η ΔΙ ΚΑ match.
            if (code == null && (compactFund.Contains("ΗΔΥΚΑ") || compactFund.Contains("ΗΔΙΚΑ")))
            {
                document.NotDeclared = true;
                document.IncludeByDefault = false;
                document.Notes.Add(FundCodes.HdikaNotDeclared);
                return document;
            }

            if (gap != null) document.Notes.Add(gap);
            // Credit documents are excluded by default even when a code was found; otherwise a
            // document is included only when it has a code.
            if (isCredit)
            {
                document.IncludeByDefault = false;
                document.Notes.Add("Πιστωτικό" + (string.IsNullOrWhiteSpace(row.Reason) ? "" : " («" + row.Reason.Trim() + "»)") +
                    ": συνήθως δεν δηλώνεται στο ΦΣΑ.");
            }
            else if (code == null)
            {
                document.IncludeByDefault = false;
                document.Notes.Add("Δεν βρέθηκε κωδικός ΦΣΑ. Επιλέξτε κωδικό αν δηλώνεται στο ΦΣΑ.");
            }
            else document.IncludeByDefault = true;

            if (!isCredit && !isInvoice)
                document.Notes.Add("Ασυνήθιστος τύπος παραστατικού ταμείου (" + row.BasicType + "): ελέγξτε τον.");
            return document;
        }

        /// <summary>
        /// Credit amounts are always negative whatever their stored sign, e.g. 12.50 and -12.50
        /// both become -12.50; other amounts keep their sign. PatientShare is not passed through
        /// this.
        /// </summary>
        private static decimal Signed(decimal value, bool isCredit) =>
            isCredit ? -Math.Abs(value) : value;

        /// <summary>
        /// Built-in rules first (document type, vaccinations, armed forces, high
        /// cost, sworn accountants), then the billing category's code, then the
        /// fund's own code.
        /// </summary>
        internal static (string code, CodeSource source, string gap) SuggestCode(Row row)
        {
            string documentType = Upper(row.DocumentTypeName);
            if (row.DocumentTypeId == 249 || row.DocumentTypeId == 250 || documentType.Contains("ΦΥΚ ΔΙΑΚΙΝΗΣΗΣ"))
                return ("99", CodeSource.BuiltInRule, null);
            if (row.DocumentTypeId == 243 || row.DocumentTypeId == 244 || documentType.Contains("ΠΡΟΣΩΠ"))
                return ("63", CodeSource.BuiltInRule, null);
            if ((row.DocumentTypeId >= 237 && row.DocumentTypeId <= 240) || documentType.Contains("ΑΥΤΟΔΙΑΓΝΩΣΤΙΚΗΣ"))
                return ("98", CodeSource.BuiltInRule, null);

            // This comparison is by exact string, unlike the case-insensitive type sets.
            if (row.BasicType == "P56" || row.BasicType == "P57")
            {
                // Vaccination documents of Ε.Ο.Π.Υ.Υ. take code 95.
                if (row.FundId == EopyyFundId)
                {
                    string text = Upper(row.Reason);
                    if (text.Contains("COVID") || text.Contains("ΕΜΒΟΛΙΑΣΜ"))
                        return ("95", CodeSource.BuiltInRule, null);
                }
            }

            bool swornAccountants = row.FundId == SwornAccountantsFundId ||
                Upper(row.FundName).Contains("ΟΡΚΩΤ");
            string fundCode = NormalizeCode(row.FundCode) ?? (swornAccountants ? "33" : null);
            string category = Upper(row.CategoryName);

            // The armed-forces rule applies only to the fund with ID EopyyFundId and is checked
            // before the high-cost rule.
            if (row.FundId == EopyyFundId && (row.CategoryId == CategoryArmedForces ||
                category.Contains("ΥΠ.ΕΘ.Α")))
                return ("90", CodeSource.BuiltInRule, null);

            // A high-cost category whose fund code is not in the map falls through to the later
            // rules.
            if (row.CategoryId == CategoryHighCost || category.Contains("ΥΨΗΛΟΥ ΚΟΣΤΟΥΣ"))
            {
                if (fundCode != null && HighCostCodeByFundCode.TryGetValue(fundCode, out string high))
                    return (high, CodeSource.BuiltInRule, null);
            }

            // Sworn accountants without a fund code and without a category: code 33.
            if (swornAccountants && (row.CategoryId ?? 0) == 0 && NormalizeCode(row.FundCode) == null)
                return ("33", CodeSource.BuiltInRule, null);

            // The category's code wins over the fund's code. A separately invoiced category
            // without a code stops here with a gap note, while any other category without a code
            // falls back to the fund.
            if (row.CategoryId != null && row.CategoryId > 0)
            {
                string catCode = NormalizeCode(row.CategoryCode);
                if (catCode != null) return (catCode, CodeSource.ErpCategory, null);
                if (row.CategoryInvoicedSeparately)
                    return (null, CodeSource.None, "Η κατηγορία «" + row.CategoryName + "» δεν έχει κωδικό ΦΣΑ στο FARMAKON.");
            }

            string cleanFundCode = NormalizeCode(row.FundCode);
            if (cleanFundCode != null) return (cleanFundCode, CodeSource.ErpFund, null);
            // A fund code that NormalizeCode rejects, such as 15,17, is read as several codes, and
            // the user is asked to choose one.
            if (!string.IsNullOrWhiteSpace(row.FundCode))
                return (null, CodeSource.None, "Το ταμείο έχει περισσότερους κωδικούς ΦΣΑ στο FARMAKON (" +
                    row.FundCode.Trim() + "): επιλέξτε τον σωστό.");
            return (null, CodeSource.None, null);
        }

        /// <summary>
        /// Accepts only a positive whole number made of digits, after trimming, and strips leading
        /// zeros: " 015 " gives 15, while 0, -3 and 15,17 all give null.
        /// </summary>
        internal static string NormalizeCode(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            return int.TryParse(raw.Trim(), NumberStyles.None, CultureInfo.InvariantCulture, out int value) && value > 0
                ? value.ToString(CultureInfo.InvariantCulture) : null;
        }

        /// <summary>
        /// Upper-cases with Greek rules and drops the tonos from accented capitals, so «Υψηλού
        /// Κόστους» matches ΥΨΗΛΟΥ ΚΟΣΤΟΥΣ; null becomes an empty string, so callers can call
        /// Contains without a null check.
        /// </summary>
        private static string Upper(string s)
        {
            return (s ?? "").ToUpper(new CultureInfo("el-GR"))
                .Replace('Ά', 'Α').Replace('Έ', 'Ε').Replace('Ή', 'Η').Replace('Ί', 'Ι')
                .Replace('Ό', 'Ο').Replace('Ύ', 'Υ').Replace('Ώ', 'Ω');
        }

        /// <summary>
        /// One flattened result row of the ReadMonth query; it is internal so SuggestCode can be
        /// given a hand-built row.
        /// </summary>
        internal sealed class Row
        {
            public int Id;
            public int DocumentTypeId;
            public string DocumentTypeName;
            public string BasicType;
            public string Series;
            public long Number;
            public DateTime IssueDate;
            public int Status;
            public int FundId;
            public string FundName;
            public string FundCode;
            public int? CategoryId;
            public string CategoryName;
            public bool CategoryInvoicedSeparately;
            public string CategoryCode;
            public DateTime? PeriodFrom, PeriodTo;
            public decimal Net, Vat, Total, PatientShare;
            public string Reason;

            /// <summary>
            /// Reads columns by name, so the query must keep these aliases. Database NULLs become
            /// 0, null or false, except TM_DATE, which must be present.
            /// </summary>
            public static Row From(IDataRecord r)
            {
                var row = new Row
                {
                    Id = Convert.ToInt32(r["TM_ID"]),
                    DocumentTypeId = Convert.ToInt32(r["TM_PA_ID"]),
                    DocumentTypeName = Str(r["PA_DESCRIPTION"]),
                };
                // BasicType is trimmed and never null, so the set lookups and comparisons on it
                // are safe from nulls.
                row.BasicType = Str(r["PA_BT_ID"])?.Trim() ?? "";
                row.Series = Str(r["TM_SEIRA"]);
                row.Number = r["TM_AA_PAR"] is DBNull ? 0 : Convert.ToInt64(r["TM_AA_PAR"]);
                row.IssueDate = Convert.ToDateTime(r["TM_DATE"]);
                row.Status = r["TM_ST_ID"] is DBNull ? 0 : Convert.ToInt32(r["TM_ST_ID"]);
                row.FundId = r["TM_TA_ID"] is DBNull ? 0 : Convert.ToInt32(r["TM_TA_ID"]);
                row.FundName = Str(r["TA_DESCRIPTION"])?.Trim();
                // The fund code is kept as stored; NormalizeCode trims it, and the raw text is
                // shown in the multi-code note.
                row.FundCode = Str(r["TA_SYL_CODE"]);
                row.CategoryId = r["TM_KPO_ID"] is DBNull ? (int?)null : Convert.ToInt32(r["TM_KPO_ID"]);
                row.CategoryName = Str(r["KPO_DESCRIPTION"])?.Trim();
                row.CategoryInvoicedSeparately = !(r["KPO_INV_SEPARATELY"] is DBNull) && Convert.ToBoolean(r["KPO_INV_SEPARATELY"]);
                row.CategoryCode = Str(r["LTA_SYL_CODE"]);
                row.PeriodFrom = r["TM_PERIOD_FROM"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["TM_PERIOD_FROM"]);
                row.PeriodTo = r["TM_PERIOD_TO"] is DBNull ? (DateTime?)null : Convert.ToDateTime(r["TM_PERIOD_TO"]);
                row.Net = Money(r["TM_TOT_AJIA"]);
                row.Vat = Money(r["TM_TOT_FPA"]);
                row.Total = Money(r["TM_TOT_PLHR"]);
                row.PatientShare = Money(r["TM_TOT_AJIA_SYM"]);
                row.Reason = Str(r["TM_AITIOLOGIA"]);
                return row;
            }

            private static string Str(object v) => v is DBNull ? null : Convert.ToString(v, CultureInfo.InvariantCulture);
            /// <summary>
            /// Amounts are rounded to cents away from zero, e.g. 1.005 becomes 1.01, and NULL
            /// becomes 0.
            /// </summary>
            private static decimal Money(object v) => v is DBNull ? 0m : Math.Round(Convert.ToDecimal(v), 2, MidpointRounding.AwayFromZero);
        }
    }
}
