/*
 * Reads one reference month of fund invoices from a SQL Server pharmacy database and turns each
 * into an ErpDocument with a suggested declaration code. ProbeDatabase checks a candidate database
 * through a master connection and gathers ranking hints. ReadMonth validates the schema, loads
 * fund customers and document type names, and reads cash-register headers in an issue-date window.
 * It then drops cancelled documents and their cancelling notes, and for each remaining header
 * reads the stored printed invoice to decide its reference month and code. StoredInvoiceReader
 * caches decompressed invoice blobs by transaction id, so Prefetch must run before the per-header
 * Read calls to avoid one query per document.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.SqlClient;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using TordaRo.Core;
using TordaRo.Erp.Sql;

namespace TordaRo.Erp.Selvitor
{
    /// <summary>
    /// Reads Selvitor Two (SQL Server database EUROPHARMACY).
    /// The fund invoices are cash-register documents: they are
    /// stored in dbo.CashExtras and the printed invoice in dbo.InvoiceImagesCompressed
    /// (GZip-compressed serialized bundle; see NrbfReader).
    /// No data is ever written to the database.
    /// </summary>
    internal sealed class SelvitorProvider : IErpProvider
    {
        public string Id { get { return "selvitor"; } }
        public string DisplayName { get { return "Selvitor TWO"; } }
        public bool IsImplemented { get { return true; } }

        /// <summary>The SQL Server instance name the program uses.</summary>
        public string[] KnownInstanceNames { get { return new[] { "EUROPHARMACY" }; } }

        /// <summary>
        /// Returns null unless every table in RequiredTables exists in the named database.
        /// Otherwise it returns a candidate carrying a name rank, the date of the newest
        /// transaction and, where the server allows it, the count of client sessions. All queries
        /// use three-part names through the master connection, so no connection to the candidate
        /// database itself is opened.
        /// </summary>
        public ErpDatabaseCandidate ProbeDatabase(SqlConnection masterConnection, string database)
        {
            string quoted = SqlErp.QuoteName(database);
            // Single quotes are doubled because the quoted name is embedded inside an N'...'
            // string literal passed to OBJECT_ID.
            string literal = quoted.Replace("'", "''");
            // One AND-joined expression lets a single scalar query answer 1 only when all six
            // tables resolve, and 0 if any one is missing.
            string checks = string.Join(" AND ",
                RequiredTables.Select(t => "OBJECT_ID(N'" + literal + ".dbo." + t + "') IS NOT NULL"));
            int found;
            using (var cmd = SqlErp.Command(masterConnection, "SELECT CASE WHEN " + checks + " THEN 1 ELSE 0 END"))
            {
                found = Convert.ToInt32(cmd.ExecuteScalar());
            }
            if (found != 1) return null;

            var candidate = new ErpDatabaseCandidate
            {
                Name = database,
                NameRank = string.Equals(database, "EuroPharmacy", StringComparison.OrdinalIgnoreCase) ? 1 : 0
            };

            // Takes the DateTime of the row with the highest transaction code. When the table is
            // empty or the value is not a DateTime, LastActivity stays unset.
            using (var cmd = SqlErp.Command(masterConnection,
                "SELECT TOP (1) DateTime FROM " + quoted + ".dbo.Transactions ORDER BY ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ DESC"))
            {
                object v = cmd.ExecuteScalar();
                if (v is DateTime date) candidate.LastActivity = date;
            }

            // Reading sys.dm_exec_sessions needs server-level permission. A SqlException here is
            // only logged, and the candidate is still returned with ErpClientSessions unset.
            try
            {
                using (var cmd = SqlErp.Command(masterConnection,
                    "SELECT COUNT(*) FROM sys.dm_exec_sessions " +
                    "WHERE is_user_process = 1 AND program_name LIKE N'Selvitor%' AND database_id = DB_ID(@db)"))
                {
                    cmd.Parameters.Add("@db", SqlDbType.NVarChar, 128).Value = database;
                    candidate.ErpClientSessions = Convert.ToInt32(cmd.ExecuteScalar());
                }
            }
            catch (SqlException ex)
            {
                Log.Info("Session check not available: " + ex.Message);
            }
            return candidate;
        }

        // InvId values (dbo.Invoices) used by the reader.
        private const int SalesInvoice = 5;          // ΤΙΜΟΛΟΓΙΟ ΠΩΛΗΣΗΣ
        private const int CreditInvoice = 7;         // ΠΙΣΤΩΤΙΚΟ ΤΙΜΟΛΟΓΙΟ
        private const int CancellingDocument = 8;    // ΑΝΑΙΡΕΤΙΚΟ ΠΑΡΑΣΤΑΤΙΚΟ
        private const int ServiceInvoice = 9;        // ΤΙΜΟΛΟΓΙΟ ΠΑΡΟΧΗΣ ΥΠΗΡΕΣΙΩΝ
        private const int InvoiceDeliveryNote = 4;   // ΤΙΜΟΛΟΓΙΟ ΔΕΛΤΙΟΥ ΑΠΟΣΤΟΛΗΣ

        /// <summary>
        /// Inlined into the header query's IN clause; the order of the entries has no effect.
        /// </summary>
        private static readonly int[] FundDocumentTypes = { InvoiceDeliveryNote, SalesInvoice, CreditInvoice, CancellingDocument, ServiceInvoice };
        /// <summary>
        /// Shared by ProbeDatabase and ValidateSchema, so adding a table here makes both the probe
        /// and the validation require it.
        /// </summary>
        private static readonly string[] RequiredTables =
            { "CashExtras", "InvoiceImagesCompressed", "SocialInsurances", "Customer", "Transactions", "Invoices" };

        /// <summary>AFM of EOPYY.</summary>
        private const string EopyyAfm = FundCodes.EopyyAfm;

        /// <summary>
        /// Maps a fund AFM to its main code and its FYK code; SuggestCode reads it, and an unknown
        /// AFM yields a tuple whose codes are both null.
        /// </summary>
        private static IReadOnlyDictionary<string, (string Code, string FykCode)> FundByAfm
        {
            get { return FundCodes.ByAfm; }
        }

        /// <summary>
        /// A regex alternation of month names, spliced into the patterns of ReferenceMonthOf; a
        /// captured name is turned into a number by FundCodes.MonthNumber.
        /// </summary>
        private static readonly string MonthNames = FundCodes.MonthNamePattern;

        /// <summary>
        /// Builds the month result in one pass over the headers. Each non-cancelling header gets
        /// its stored invoice parsed, its content month and declared month computed, and is kept
        /// only when the declared month equals the requested one. Cancellation is checked before
        /// each document, and SQL errors are translated into the provider's own exception.
        /// </summary>
        public ErpMonthResult ReadMonth(ErpConnectionSettings connectionSettings, ReferenceMonth month,
                                        CancellationToken cancellation)
        {
            var result = new ErpMonthResult
            {
                Month = month,
                ReadAt = DateTime.Now,
                Source = DisplayName + " · " + connectionSettings.Describe()
            };
            // Both counters only count documents whose declared month matched, because the month
            // filter runs first.
            int cancelledOmitted = 0;
            int unparsed = 0;

            try
            {
                using (SqlConnection connection = SqlErp.Open(connectionSettings))
                {
                    // Throws ErpException listing the missing tables before any data is read.
                    ValidateSchema(connection, connectionSettings);
                    Dictionary<int, FundCustomer> funds = FundCustomers(connection);
                    Dictionary<int, string> docTypeNames = DocumentTypeNames(connection);

                    // Issue dates from the month before the reference month up to its last issue day.
                    DateTime from = month.Start.AddMonths(-1);
                    // Exclusive upper bound; the header query uses DATE < @to.
                    DateTime to = month.LastIssueExclusive;

                    // Headers outside the requested month still come back here; they are removed
                    // later by the declared-month check.
                    List<Header> headers = ReadHeaders(connection, funds, from, to);
                    cancellation.ThrowIfCancellationRequested();

                    // Cancelled documents are dropped, together with their cancellation note.
                    var cancelledKeys = new HashSet<string>(
                        headers.Where(h => h.DocumentType == CancellingDocument && h.RelatedType > 0)
                               .Select(h => h.RelatedType + "/" + h.RelatedNumber));

                    var stored = new StoredInvoiceReader(connection);
                    // Cancelling notes are never parsed, so their blobs are not fetched.
                    stored.Prefetch(headers.Where(h => h.DocumentType != CancellingDocument).Select(h => h.TransactionId));
                    foreach (Header h in headers)
                    {
                        cancellation.ThrowIfCancellationRequested();
                        if (h.DocumentType == CancellingDocument) continue; // the note itself

                        // Null when the blob is missing, has no invoice object, or fails to parse.
                        StoredInvoice parsed = stored.Read(h.TransactionId);
                        string fileNote;
                        // fromContent is the period named by the invoice itself; fileNote is set
                        // when that period came from a multi-month span or from the issue-date
                        // fallback.
                        ReferenceMonth fromContent = ReferenceMonthOf(h, parsed, out fileNote);
                        string rangeNote;
                        // DeclaredWith turns the content period and the issue date into the month
                        // under which the document is declared, optionally with a note.
                        ReferenceMonth declared = ReferenceMonth.DeclaredWith(fromContent, h.Date, out rangeNote);
                        if (declared != month) continue; // another month's documents

                        // A note from DeclaredWith takes precedence over the note from
                        // ReferenceMonthOf; only one of them is attached.
                        if (rangeNote != null) fileNote = rangeNote;
                        // A document is dropped either when its own row is hidden or marked as a
                        // false transaction, or when a cancelling note in the window points at it.
                        if (h.Cancelled ||
                            cancelledKeys.Contains(h.DocumentType + "/" + h.Number))
                        {
                            cancelledOmitted++;
                            continue;
                        }

                        // Counted only for documents that are kept, so the warning reflects rows
                        // that reach the result.
                        if (parsed == null) unparsed++;
                        ErpDocument document = ToDocument(h, parsed, funds, docTypeNames, fromContent, declared);
                        if (fileNote != null) document.Notes.Add(fileNote);
                        result.Documents.Add(document);
                    }
                }
            }
            catch (SqlException exception)
            {
                // When the token was cancelled during a SQL call, the cancellation exception wins
                // over the translated database error.
                cancellation.ThrowIfCancellationRequested();
                throw SqlErp.Translate(exception, connectionSettings);
            }

            // The user message is singular for exactly one cancelled fund document and plural
            // otherwise.
            if (cancelledOmitted > 0)
                result.Messages.Add(cancelledOmitted == 1
                    ? "1 ακυρωμένο παραστατικό ταμείου δεν λαμβάνεται υπόψη."
                    : cancelledOmitted + " ακυρωμένα παραστατικά ταμείων δεν λαμβάνονται υπόψη.");
            if (unparsed > 0)
                Log.Warn(string.Format(
                    "Selvitor {0}: {1} stored invoices could not be read; their month came from the issue date.",
                    month.ToKey(), unparsed));
            Log.Info(string.Format("Selvitor {0}: {1} documents, {2} cancelled left out.",
                month.ToKey(), result.Documents.Count, cancelledOmitted));
            return result;
        }

        /// <summary>
        /// Checks each table on its own, so the error lists every missing table rather than the
        /// first one. OBJECT_ID also returns NULL when the user cannot see the object, which is why
        /// the message mentions read rights.
        /// </summary>
        private static void ValidateSchema(SqlConnection connection, ErpConnectionSettings settings)
        {
            var missing = new List<string>();
            foreach (string table in RequiredTables)
            {
                using (var cmd = SqlErp.Command(connection, "SELECT OBJECT_ID(@t)"))
                {
                    cmd.Parameters.Add("@t", SqlDbType.NVarChar, 128).Value = "dbo." + table;
                    if (cmd.ExecuteScalar() is DBNull) missing.Add(table);
                }
            }
            if (missing.Count > 0)
                throw new ErpException(
                    "Η βάση «" + settings.Database + "» δεν έχει τη μορφή Selvitor TWO που γνωρίζει η εφαρμογή " +
                    "(λείπουν: " + string.Join(", ", missing) + "). Ελέγξτε ότι επιλέξατε τη σωστή βάση ή ότι ο χρήστης " +
                    "έχει δικαίωμα ανάγνωσης.", null, false);
        }

        /// <summary>
        /// The pharmacy's fund customers: customer records (dbo.Customer) whose AFM also
        /// appears on a social insurance. The document types are filtered when the headers are read.
        /// </summary>
        private static Dictionary<int, FundCustomer> FundCustomers(SqlConnection connection)
        {
            var result = new Dictionary<int, FundCustomer>();
            // AFMs are trimmed on both sides before comparing. Social insurance rows with a blank
            // or null AFM are excluded, so customers with empty AFMs never match.
            using (var cmd = SqlErp.Command(connection, @"
SELECT c.ID_ΠΕΛΑΤΗ, LTRIM(RTRIM(c.ΑΦΜ)) AS afm, LTRIM(RTRIM(ISNULL(c.ΟΝΟΜΑ, N'') + N' ' + ISNULL(c.ΕΠΙΘΕΤΟ, N''))) AS name
FROM dbo.Customer c
WHERE LTRIM(RTRIM(c.ΑΦΜ)) IN (SELECT LTRIM(RTRIM(si.AFM)) FROM dbo.SocialInsurances si WHERE NULLIF(LTRIM(RTRIM(si.AFM)), N'') IS NOT NULL)"))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read())
                {
                    // Rows without a customer id cannot be keyed and are skipped.
                    if (r.IsDBNull(0)) continue;
                    // A duplicate customer id overwrites the earlier entry, so the last row read
                    // wins.
                    result[Convert.ToInt32(r.GetValue(0))] = new FundCustomer
                    {
                        Afm = r.GetString(1),
                        Name = r.IsDBNull(2) ? "" : r.GetString(2)
                    };
                }
            }
            return result;
        }

        private static Dictionary<int, string> DocumentTypeNames(SqlConnection connection)
        {
            var result = new Dictionary<int, string>();
            using (var cmd = SqlErp.Command(connection, "SELECT InvId, InvDesc FROM dbo.Invoices"))
            using (SqlDataReader r = cmd.ExecuteReader())
            {
                while (r.Read()) result[Convert.ToInt32(r.GetValue(0))] = r.IsDBNull(1) ? "" : r.GetString(1);
            }
            return result;
        }

        /// <summary>
        /// Headers in a bounded issue-date window. The PrKey range of dbo.CashExtras is found
        /// first from the dates, so only that range of the table is read.
        /// </summary>
        private static List<Header> ReadHeaders(SqlConnection connection, Dictionary<int, FundCustomer> funds,
                                                DateTime from, DateTime to)
        {
            var result = new List<Header>();
            // Without fund customers the customer IN list would be empty, so nothing is queried.
            if (funds.Count == 0) return result;

            // Key bounds are searched 31 days outside the date window on each side. The exact DATE
            // filter in the WHERE clause still decides which rows return.
            int? low = KeyRange.FirstKeyAtOrAfter(connection, "dbo.CashExtras", "PrKey", "DATE", from.AddDays(-31));
            int? high = KeyRange.FirstKeyAtOrAfter(connection, "dbo.CashExtras", "PrKey", "DATE", to.AddDays(31));
            // A null low key means no row is dated on or after the widened start, so there can be
            // no headers.
            if (low == null) return result;

            string inCustomers = string.Join(",",
                funds.Keys.Select(k => k.ToString(CultureInfo.InvariantCulture)));
            string inTypes = string.Join(",", FundDocumentTypes);
            // Net sums four net columns and VAT sums three, each null counted as 0. The LEFT JOIN
            // keeps rows with no matching transaction, which then get false_tran 0. When high is
            // null the range runs to the end of the table.
            string sql = @"
SELECT ce.PrKey, ce.ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ, ce.DATE, ce.ΕΙΔΟΣ_ΠΑΡΑΣΤΑΤΙΚΟΥ, ce.ΣΕΙΡΑ, ce.ΑΡ_ΠΑΡΑΣΤΑΤΙΚΟΥ, ce.ΠΛΗΡΩΤΕΟ,
  ISNULL(ce.ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_1, 0) + ISNULL(ce.ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_2, 0) + ISNULL(ce.ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_3, 0) + ISNULL(ce.ΑΠΟΦΟΡΟΛΟΓΗΜΕΝΟ_4, 0) AS net,
  ISNULL(ce.ΦΠΑ_1, 0) + ISNULL(ce.ΦΠΑ_2, 0) + ISNULL(ce.ΦΠΑ_3, 0) AS vat,
  ce.ΟΝΟΜΑ_ΠΕΛΑΤΗ, ce.ΚΩΔ_ΠΕΛΑΤΗ, ce.ΕΙΔΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ, ce.ΑΡΙΘΜΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ, ISNULL(ce.Hidden, 0) AS hidden,
  ISNULL(t.False_Tran, 0) AS false_tran
FROM dbo.CashExtras ce
LEFT JOIN dbo.Transactions t ON t.ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ = ce.ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ
WHERE ce.PrKey >= @low " + (high != null ? "AND ce.PrKey < @high" : "") + @"
  AND ce.DATE >= @from AND ce.DATE < @to
  AND ce.ΕΙΔΟΣ_ΠΑΡΑΣΤΑΤΙΚΟΥ IN (" + inTypes + @")
  AND ce.ΚΩΔ_ΠΕΛΑΤΗ IN (" + inCustomers + @")
ORDER BY ce.PrKey";
            using (var cmd = SqlErp.Command(connection, sql))
            {
                cmd.Parameters.Add("@low", SqlDbType.Int).Value = low.Value;
                if (high != null) cmd.Parameters.Add("@high", SqlDbType.Int).Value = high.Value;
                cmd.Parameters.Add("@from", SqlDbType.DateTime).Value = from;
                cmd.Parameters.Add("@to", SqlDbType.DateTime).Value = to;
                using (SqlDataReader r = cmd.ExecuteReader())
                {
                    while (r.Read())
                    {
                        // Missing series, name, number, customer and related-document values
                        // become "" or 0. Amounts pass through Money.
                        result.Add(new Header
                        {
                            PrKey = Convert.ToInt32(r["PrKey"]),
                            TransactionId = Convert.ToInt32(r["ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ"]),
                            Date = Convert.ToDateTime(r["DATE"]),
                            DocumentType = Convert.ToInt32(r["ΕΙΔΟΣ_ΠΑΡΑΣΤΑΤΙΚΟΥ"]),
                            Series = r["ΣΕΙΡΑ"] is DBNull ? "" : Convert.ToString(r["ΣΕΙΡΑ"]).Trim(),
                            Number = r["ΑΡ_ΠΑΡΑΣΤΑΤΙΚΟΥ"] is DBNull ? 0 : Convert.ToInt32(r["ΑΡ_ΠΑΡΑΣΤΑΤΙΚΟΥ"]),
                            Total = Money(r["ΠΛΗΡΩΤΕΟ"]),
                            Net = Money(r["net"]),
                            Vat = Money(r["vat"]),
                            CustomerName = r["ΟΝΟΜΑ_ΠΕΛΑΤΗ"] is DBNull ? "" : Convert.ToString(r["ΟΝΟΜΑ_ΠΕΛΑΤΗ"]).Trim(),
                            CustomerId = r["ΚΩΔ_ΠΕΛΑΤΗ"] is DBNull ? 0 : Convert.ToInt32(r["ΚΩΔ_ΠΕΛΑΤΗ"]),
                            RelatedType = r["ΕΙΔΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ"] is DBNull ? 0 : Convert.ToInt32(r["ΕΙΔΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ"]),
                            RelatedNumber = r["ΑΡΙΘΜΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ"] is DBNull ? 0 : Convert.ToInt32(r["ΑΡΙΘΜΟΣ_ΣΧΕΤ_ΠΑΡΑΣΤ"]),
                            Cancelled = Convert.ToInt32(r["hidden"]) != 0 || Convert.ToInt32(r["false_tran"]) != 0
                        });
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Null becomes 0; other values round to two places away from zero, so 12.345 gives 12.35
        /// and -12.345 gives -12.35.
        /// </summary>
        private static decimal Money(object v)
        {
            return v is DBNull ? 0m : Math.Round(Convert.ToDecimal(v), 2, MidpointRounding.AwayFromZero);
        }

        /// <summary>
        /// Tries four sources in a fixed order and returns the first that works: a "ΜΗΝΩΝ
        /// &lt;month&gt; - &lt;month&gt; &lt;year&gt;" span, the TargetYearMonth field, a month
        /// name followed by a year, then a "month/year" pair. If none works, it falls back to the
        /// month before the issue date. Only years 2000–2099 match the text patterns.
        /// </summary>
        private static ReferenceMonth ReferenceMonthOf(Header h, StoredInvoice stored, out string note)
        {
            note = null;
            string v = Upper(stored?.ItemText ?? "");
            // For a span such as "ΜΗΝΩΝ <first month> 2023 - <last month> 2023", the last month
            // and the trailing year are returned; the year after the first month is optional.
            var chained = Regex.Match(v, @"ΜΗΝΩΝ\s+(" + MonthNames + @")(?:\s+20\d\d)?\s*-\s*(" + MonthNames + @")\s+(20\d\d)\b");
            if (chained.Success)
            {
                note = "Τιμολόγιο πολλών μηνών: δηλώνεται με τον τελευταίο μήνα της περιόδου.";
                return new ReferenceMonth(
                    int.Parse(chained.Groups[3].Value, CultureInfo.InvariantCulture),
                    FundCodes.MonthNumber(chained.Groups[2].Value));
            }

            // The explicit target month field.
            Match target = stored == null || stored.TargetYearMonth == null
                ? null : Regex.Match(stored.TargetYearMonth, @"^\s*(\d{4})\D+(\d{1,2})\s*$");
            if (target != null && target.Success)
            {
                int year = int.Parse(target.Groups[1].Value, CultureInfo.InvariantCulture);
                int part = int.Parse(target.Groups[2].Value, CultureInfo.InvariantCulture);
                if (part >= 1 && part <= 12) return new ReferenceMonth(year, part);
            }

            // With no stored invoice this text is just " | ", so neither of the next two patterns
            // can match.
            string text = Upper(stored?.ItemText + " | " + stored?.Name);
            Match month = Regex.Match(text, @"(" + MonthNames + @")\s+(20\d\d)\b");
            if (month.Success)
            {
                return new ReferenceMonth(
                    int.Parse(month.Groups[2].Value, CultureInfo.InvariantCulture),
                    FundCodes.MonthNumber(month.Groups[1].Value));
            }

            // The lookarounds stop digits inside longer numbers from matching; in "123/2023"
            // neither "23" nor "3" qualifies. "3/2023" gives March 2023. Only the first match is
            // tried, so "13/2023" falls through even if a valid pair follows it.
            Match slash = Regex.Match(text, @"(?<!\d)(\d{1,2})\s*/\s*(20\d\d)(?!\d)");
            if (slash.Success)
            {
                int part = int.Parse(slash.Groups[1].Value, CultureInfo.InvariantCulture);
                if (part >= 1 && part <= 12)
                    return new ReferenceMonth(int.Parse(slash.Groups[2].Value, CultureInfo.InvariantCulture), part);
            }

            note = "Δεν βρέθηκε ο μήνας αναφοράς στο παραστατικό· θεωρήθηκε ο προηγούμενος μήνας της έκδοσης.";
            // For example, an issue date of 10 May 2023 gives April 2023.
            return ReferenceMonth.Of(h.Date.AddMonths(-1));
        }

        /// <summary>
        /// Combines the header, the parsed invoice and the code suggestion into one document. It
        /// sets amounts with sign, the default inclusion state and the user notes. period is the
        /// content month used in DuplicateKey; reference is the declared month.
        /// </summary>
        private static ErpDocument ToDocument(Header h, StoredInvoice stored, Dictionary<int, FundCustomer> funds,
                                              Dictionary<int, string> docTypes,
                                              ReferenceMonth period, ReferenceMonth reference)
        {
            FundCustomer customer;
            funds.TryGetValue(h.CustomerId, out customer);
            // The AFM printed on the invoice wins over the customer record's AFM; "" when neither
            // exists.
            string afm = !string.IsNullOrEmpty(stored?.Afm)
                ? stored.Afm : customer?.Afm ?? "";
            string name = !string.IsNullOrEmpty(stored?.Name) ? stored.Name : h.CustomerName;

            bool credit = h.DocumentType == CreditInvoice;
            // Unknown type ids get "Παραστατικό <id>" as their label.
            string documentType = docTypes.TryGetValue(h.DocumentType, out string typeName) ? typeName : "Παραστατικό " + h.DocumentType;

            var suggestion = SuggestCode(afm, name, stored, h.DocumentType);
            string suggestedCode = suggestion.Code;
            string group = suggestion.Group;
            string hint = suggestion.Note;
            // MappingKey ties a remembered code to the AFM, suggestion group and document type.
            // Number omits the series when it is empty or "0", so series "A" with number 15 gives
            // "A/15" and series "0" gives "15". Credit amounts are forced negative, so both 100
            // and -100 become -100. DuplicateKey uses the content period and the absolute total.
            var document = new ErpDocument
            {
                Id = "TR:" + h.TransactionId,
                MappingKey = "selvitor:AFM" + afm + ":" + group + ":DOC" + h.DocumentType,
                MappingLabel = name + " · " + documentType,
                DocumentType = documentType,
                Number = string.IsNullOrEmpty(h.Series) || h.Series == "0"
                    ? h.Number.ToString(CultureInfo.InvariantCulture)
                    : h.Series + "/" + h.Number,
                IssueDate = h.Date,
                ReferenceMonth = reference,
                Fund = name,
                Category = null,
                Net = credit ? -Math.Abs(h.Net) : h.Net,
                Vat = credit ? -Math.Abs(h.Vat) : h.Vat,
                Total = credit ? -Math.Abs(h.Total) : h.Total,
                IsCredit = credit,
                SuggestedCode = suggestedCode,
                SuggestedCodeSource = suggestedCode == null ? CodeSource.None : CodeSource.ErpMapping,
                DuplicateKey = string.Join("|", h.DocumentType, afm, Upper(name), group, period.ToKey(),
                    Math.Abs(h.Total).ToString(CultureInfo.InvariantCulture))
            };
            // Only the HEPARINS group is marked as not declared.
            document.NotDeclared = group == "HEPARINS";

            // For heparin invoices the shared FundCodes note replaces SuggestCode's own hint.
            if (hint != null) document.Notes.Add(document.NotDeclared
                ? FundCodes.HeparinsNotDeclared
                : hint);
            // A credit invoice is excluded by default even when a code was suggested. A non-credit
            // document without a code is excluded too, and gets a generic note only when
            // SuggestCode gave no hint.
            if (credit)
            {
                // Credit invoices appear but stay off unless ticked.
                document.IncludeByDefault = false;
                document.Notes.Add("Πιστωτικό: συνήθως δεν δηλώνεται στο ΦΣΑ.");
            }
            else if (suggestedCode == null)
            {
                document.IncludeByDefault = false;
                if (hint == null)
                    document.Notes.Add("Δεν βρέθηκε κωδικός ΦΣΑ. Επιλέξτε κωδικό αν δηλώνεται στο ΦΣΑ.");
            }
            else
            {
                document.IncludeByDefault = true;
            }

            if (stored == null)
                document.Notes.Add("Το αποθηκευμένο παραστατικό δεν διαβάστηκε· ο κωδικός προέκυψε από το όνομα του πελάτη.");

            // The item text becomes the category, cut to 80 characters plus an ellipsis when
            // longer.
            if (!string.IsNullOrEmpty(stored?.ItemText))
                document.Category = stored.ItemText.Length > 80 ? stored.ItemText.Substring(0, 80) + "…" : stored.ItemText;

            return document;
        }

        /// <summary>
        /// An ordered rule chain where the first match wins. It returns the code, or null when the
        /// user must choose one. It also returns a group name that feeds MappingKey and
        /// DuplicateKey, and an optional note. The name and item text are uppercased once and
        /// searched for keywords. Stored flags from the invoice count alongside the keywords.
        /// </summary>
        private static (string Code, string Group, string Note) SuggestCode(
            string afm, string name, StoredInvoice stored, int documentType)
        {
            // Services that the customer name or the printed items name directly.
            string text = Upper((name ?? "") + " | " + stored?.ItemText);
            bool euro = (stored != null && stored.ForEuMembers)
                || text.Contains("ΕΥΡΩΠ") || text.Contains("Ε.Κ.Α.Α") || text.Contains("ΕΚΑΑ");
            bool serviceInvoice = documentType == ServiceInvoice;

            // These name-based service checks come before the service-invoice check, so a service
            // invoice that names a known service still gets its code.
            if (text.Contains("ΔΙΑΚΙΝΗΣ") || text.Contains("ΔΙΑΚΙΝ."))
                return ("99", "DIAKINISI", null);
            if (text.Contains("ΡΑΝΤΕΒΟΥ ΕΜΒΟΛΙΑΣΜ") || (text.Contains("COVID") && text.Contains("ΕΜΒΟΛΙΑΣΜ")))
                return ("95", "COVID-APPOINTMENT", null);
            if (text.Contains("SELF TEST") || text.Contains("SELF-TEST") || text.Contains("SELFTEST")
                || text.Contains("ΑΥΤΟΔΙΑΓΝΩΣΤ"))
                return ("98", "SELF-TEST", null);
            if (Regex.IsMatch(text, @"ΠΡΟΣΩΠ\S*\s*Γ?ΙΑΤΡ"))
                return ("63", "PERSONAL-DOCTOR", null);
            if (text.Contains("ΕΚΤΕΛΩΝΙΣΤ"))
                return ("21", "MAIN", null);

            // Any other service invoice gets no code and a note asking the user to choose.
            if (serviceInvoice)
                return (null, "SERVICE", "Τιμολόγιο παροχής υπηρεσιών που η εφαρμογή δεν αναγνωρίζει· "
                    + "επιλέξτε κωδικό ΦΣΑ αν δηλώνεται.");
            if ((stored != null && stored.ForVaccines) || text.Contains("ΕΜΒΟΛΙ"))
                return ("93", "VACCINES", null);
            if ((stored != null && stored.ForLimeniko) || text.Contains("Λ.Σ.-ΕΛ.ΑΚΤ") || text.Contains("ΛΙΜΕΝΙΚ"))
                return ("94", "LIMENIKO", null);
            if ((stored != null && stored.ForArmedForces) || text.Contains("ΕΝΟΠΛΕΣ") || text.Contains("ΕΝΟΠΛΩΝ"))
                return ("90", "ARMED", null);
            if (stored != null && stored.ForEtyap)
                return ("97", "ETYAP", null);

            // Compares against the EOPYY AFM constant, so an empty AFM is never treated as that
            // fund.
            bool eopyy = afm == EopyyAfm;
            bool supplies = text.Contains("ΔΙΑΙΤΗΤΙΚ") || text.Contains("ΑΚΟΥΣΤ") || text.Contains("ΟΡΘ/Κ")
                || text.Contains("ΟΡΘΟΠΕΔ") || text.Contains("ΑΝΑΠΝ") || text.Contains("ΥΓΕΙΟΝΟΜΙΚΟΥ ΥΛΙΚΟΥ")
                || text.Contains("ΥΓ.ΥΛΙΚΟΥ") || text.Contains("ΑΝΑΛΩΣΙΜ");

            // Supplies to funds other than EOPYY have no code of their own.
            (string Code, string FykCode) fund;
            // An unknown or null AFM leaves fund as the default tuple, so code stays null.
            FundByAfm.TryGetValue(afm ?? "", out fund);
            string code = fund.Code;
            // Appends " (πιθανώς <code>)" when the fund's main code is known, and nothing
            // otherwise.
            string FundHint() { return code == null ? "" : " (πιθανώς " + code + ")"; }
            // Supplies to any fund other than EOPYY stop here without a code, so the supply rules
            // below only run for EOPYY.
            if (supplies && !eopyy)
                return (null, "CONSUMABLES", "Αναλώσιμα προς ταμείο εκτός ΕΟΠΥΥ: το ΦΣΑ δεν έχει δικό τους κωδικό· "
                    + "αν δηλώνονται, επιλέξτε τον κωδικό του ταμείου" + FundHint() + ". Η επιλογή σας θα θυμάται.");

            // The euro flag picks the EU variant of each supply code and group; diet is checked
            // before orthopaedic and general supplies.
            if (text.Contains("ΔΙΑΙΤΗΤΙΚ"))
                return (euro ? "75" : "72", euro ? "EU-DIET" : "DIET", null);
            if (text.Contains("ΑΚΟΥΣΤ") || text.Contains("ΟΡΘ/Κ") || text.Contains("ΟΡΘΟΠΕΔ") || text.Contains("ΑΝΑΠΝ"))
                return (euro ? "76" : "73", euro ? "EU-ORTHO" : "ORTHO", null);
            if (supplies)
                return (euro ? "74" : "71", euro ? "EU-SUPPLIES" : "SUPPLIES", null);
            if (stored != null && stored.ForHeparins)
                return (null, "HEPARINS", "Τιμολόγιο ηπαρινών: το ΦΣΑ δεν έχει δικό του κωδικό· επιλέξτε τον σωστό.");

            if (euro && eopyy)
                return ("92", "EU", null);

            // A category in parentheses in an EOPYY customer name is kept as its own group,
            // so the user's single choice is reused.
            Match category = Regex.Match(name ?? "", @"\(([^)]*)\)");
            if (eopyy && category.Success)
                return (null, "EOPYY:" + Upper(category.Groups[1].Value).Trim(),
                    "Κατηγορία ΕΟΠΥΥ «" + category.Groups[1].Value.Trim()
                    + "» που η εφαρμογή δεν γνωρίζει· επιλέξτε κωδικό ΦΣΑ αν δηλώνεται. Η επιλογή σας θα θυμάται.");
            // For a known fund, FYK keywords switch from the main code to the fund's FYK code.
            // When the fund has no FYK code, the user is asked to choose.
            if (code != null)
            {
                bool fyk = text.Contains("ΦΥΚ") || text.Contains("Φ.Υ.Κ") || text.Contains("ΥΨΗΛΟΥ ΚΟΣΤΟΥΣ");
                if (!fyk) return (code, "MAIN", null);
                if (fund.FykCode != null) return (fund.FykCode, "FYK", null);
                return (null, "FYK", "Φ.Υ.Κ. προς ταμείο χωρίς ξεχωριστό κωδικό Φ.Υ.Κ. στο ΦΣΑ· "
                    + "αν δηλώνεται, επιλέξτε τον κωδικό του ταμείου" + FundHint() + ". Η επιλογή σας θα θυμάται.");
            }
            return (null, "OTHER", null);
        }

        private static string Upper(string s) { return FundCodes.Upper(s); }

        /// <summary>
        /// Trimmed AFM and "first last" name of a fund customer, keyed by customer id in
        /// FundCustomers.
        /// </summary>
        private sealed class FundCustomer
        {
            public string Afm;
            public string Name;
        }

        /// <summary>
        /// One row of the cash-register document table with its summed amounts already rounded.
        /// Related fields are 0 when null, and Cancelled is set from the Hidden or False_Tran
        /// columns.
        /// </summary>
        private sealed class Header
        {
            public int PrKey;
            public int TransactionId;
            public DateTime Date;
            public int DocumentType;
            public string Series;
            public int Number;
            public decimal Total;
            public decimal Net;
            public decimal Vat;
            public string CustomerName;
            public int CustomerId;
            public int RelatedType;
            public int RelatedNumber;
            public bool Cancelled;
        }

        /// <summary>
        /// Values taken from the deserialized printed invoice. Any string may be null, and each
        /// flag is false unless the field holds boolean true.
        /// </summary>
        private sealed class StoredInvoice
        {
            public string TargetYearMonth;   // "YYYY / M" or empty
            public string Name;               // customer name as printed
            public string Afm;                // customer AFM
            public string ItemText;           // line-item names
            public string B2gUnit;            // organizational unit name
            public bool ForEuMembers;
            public bool ForEtyap;
            public bool ForVaccines;
            public bool ForLimeniko;
            public bool ForHeparins;
            public bool ForArmedForces;
        }

        /// <summary>
        /// Stored invoices are GZip-compressed serialized bundles. The needed rows are read
        /// in bounded prkey ranges, grouping nearby transaction ids.
        /// </summary>
        private sealed class StoredInvoiceReader
        {
            private const string Table = "dbo.InvoiceImagesCompressed";
            private readonly SqlConnection connection;
            /// <summary>
            /// Loaded on the first fetch and reused for later groups.
            /// </summary>
            private (int Low, int High)? bounds;
            /// <summary>
            /// Raw compressed images keyed by transaction id; a later row for the same id replaces
            /// the earlier one.
            /// </summary>
            private readonly Dictionary<int, byte[]> blobs = new Dictionary<int, byte[]>();

            public StoredInvoiceReader(SqlConnection connection) { this.connection = connection; }

            /// <summary>
            /// Sorts the distinct ids and starts a new group wherever two neighbours differ by more
            /// than 3000. For example, ids 100, 2000 and 9000 give the groups [100, 2000] and
            /// [9000], one query each.
            /// </summary>
            public void Prefetch(IEnumerable<int> transactionIds)
            {
                List<int> ids = transactionIds.Distinct().OrderBy(i => i).ToList();
                var group = new List<int>();
                foreach (int id in ids)
                {
                    bool gap = group.Count > 0 && id - group[group.Count - 1] > 3000;
                    if (gap) { FetchGroup(group); group.Clear(); }
                    group.Add(id);
                }
                if (group.Count > 0) FetchGroup(group);
            }

            private void FetchGroup(List<int> ids)
            {
                // A null result leaves the table unread and every lookup empty.
                if (bounds == null) bounds = KeyRange.Bounds(connection, Table, "prkey");
                if (bounds == null) return;
                // Finds the prkey for the group's first transaction id inside the table's bounds;
                // without one nothing is fetched.
                int? low = KeyRange.FirstKeyAtOrAfterNumber(connection, Table, "prkey", "ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ", ids[0], bounds.Value);
                if (low == null) return;
                // The search starts after the last id, and adding 1L avoids int overflow. It is
                // limited to keys from low up to the table's upper bound.
                int? high = KeyRange.FirstKeyAtOrAfterNumber(connection, Table, "prkey", "ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ", ids[ids.Count - 1] + 1L,
                    (low.Value, bounds.Value.High));
                // With no key past the last id, the range runs to the table's upper bound.
                int upper = high ?? bounds.Value.High;
                string list = string.Join(",", ids.Select(i => i.ToString(CultureInfo.InvariantCulture)));
                using (var cmd = SqlErp.Command(connection,
                    "SELECT ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ, IMAGE FROM dbo.InvoiceImagesCompressed WHERE prkey >= @lo AND prkey <= @hi "
                    + "AND ΚΩΔ_ΣΥΝΑΛΛΑΓΗΣ IN (" + list + ") ORDER BY prkey"))
                {
                    // The key range is widened by 20 on each side, while the IN list still keeps
                    // only the requested transaction ids.
                    cmd.Parameters.Add("@lo", SqlDbType.Int).Value = low.Value - 20;
                    cmd.Parameters.Add("@hi", SqlDbType.Int).Value = upper + 20;
                    using (SqlDataReader r = cmd.ExecuteReader())
                        while (r.Read())
                            if (!r.IsDBNull(1)) blobs[Convert.ToInt32(r.GetValue(0))] = (byte[])r.GetValue(1);
                }
            }

            /// <summary>
            /// Returns the parsed invoice or null. A cache miss triggers a fetch of that single id,
            /// and an id still missing gives null and is fetched again on the next call. Parsing
            /// and conversion errors are logged and give null; other exceptions, such as
            /// SqlException, propagate to ReadMonth.
            /// </summary>
            public StoredInvoice Read(int transactionId)
            {
                try
                {
                    if (!blobs.TryGetValue(transactionId, out byte[] blob)) { Prefetch(new[] { transactionId }); blobs.TryGetValue(transactionId, out blob); }
                    return blob == null ? null : Parse(blob);
                }
                catch (Exception ex) when (ex is InvalidDataException || ex is FormatException
                                           || ex is OverflowException || ex is InvalidCastException)
                {
                    // The row is counted as unread, not guessed.
                    Log.Warn("Stored Selvitor invoice of transaction " + transactionId + " could not be read: " + ex.Message);
                    return null;
                }
            }

            /// <summary>
            /// Decompresses the GZip blob, decodes the serialized object graph, and picks the
            /// object that has a TargetYearMonth field. Without one it returns null. The size check
            /// runs after full decompression and rejects outputs over 20,000,000 bytes.
            /// </summary>
            private static StoredInvoice Parse(byte[] blob)
            {
                byte[] payload;
                using (var input = new MemoryStream(blob))
                using (var gzip = new GZipStream(input, CompressionMode.Decompress))
                using (var output = new MemoryStream())
                {
                    gzip.CopyTo(output);
                    if (output.Length > 20000000) throw new InvalidDataException("Stored invoice too large.");
                    payload = output.ToArray();
                }
                Dictionary<int, object> objects = NrbfReader.Read(payload);
                NrbfObject invoice = NrbfReader.FindWithField(objects, "TargetYearMonth");
                if (invoice == null) return null;

                object productList;
                var items = new List<string>();
                // Follows productList to its _items array and collects each item's _itemName; a
                // missing link at any step leaves items empty.
                NrbfObject products = NrbfReader.Resolve(objects,
                    invoice.Fields.TryGetValue("productList", out productList) ? productList : null) as NrbfObject;
                if (products != null)
                {
                    object itemsRef;
                    object[] arr = NrbfReader.Resolve(objects, products.Fields.TryGetValue("_items", out itemsRef) ? itemsRef : null) as object[];
                    if (arr != null)
                        foreach (object o in arr)
                        {
                            var item = NrbfReader.Resolve(objects, o) as NrbfObject;
                            if (item != null) items.Add(Str(item, "_itemName"));
                        }
                }

                // Blank item names are dropped and the rest joined with " | ". The AFM is trimmed.
                // B2gUnit is null when b2GDetails is missing.
                return new StoredInvoice
                {
                    TargetYearMonth = Str(invoice, "TargetYearMonth"),
                    Name = Str(invoice, "Name"),
                    Afm = Str(invoice, "afm")?.Trim(),
                    ItemText = string.Join(" | ", items.Where(i => !string.IsNullOrWhiteSpace(i))),
                    B2gUnit = Str(NrbfReader.Resolve(objects,
                        invoice.Fields.TryGetValue("b2GDetails", out object g) ? g : null) as NrbfObject, "organizationalUnitName"),
                    ForEuMembers = Flag("ForEUMembers"),
                    ForEtyap = Flag("ForEtyap"),
                    ForVaccines = Flag("ForVaccines"),
                    ForLimeniko = Flag("ForLimeniko"),
                    ForHeparins = Flag("ForHeparins"),
                    ForArmedForces = Flag("ForEnoplesDynameis")
                };

                // Resolves a field through the object table and converts it with the invariant
                // culture; null when the object or field is missing.
                string Str(NrbfObject o, string field)
                {
                    object v;
                    if (o == null || !o.Fields.TryGetValue(field, out v)) return null;
                    return Convert.ToString(NrbfReader.Resolve(objects, v), CultureInfo.InvariantCulture);
                }

                // True only when the field exists and holds boolean true; any other value counts
                // as false.
                bool Flag(string field)
                {
                    object v;
                    return invoice.Fields.TryGetValue(field, out v) && v is bool flag && flag;
                }
            }
        }
    }
}
