/*
 * Shared models for reading pharmacy invoices from ERP databases and preparing them for
 * declaration by reference month. ErpRegistry resolves a provider by id, and providers return an
 * ErpMonthResult holding ErpDocument rows. FundCodes maps fund tax numbers and alternate fund
 * codes to current and old declaration codes, and normalises Greek text so month names and
 * keywords can be matched. ReferenceMonth is the month value used for periods, keys and the rule
 * that moves late invoices to a later declaration month. ErpDatabaseCandidate orders the databases
 * a provider finds so the most likely live one sorts highest.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace TordaRo.Erp
{
    /// <summary>Οι διαθέσιμοι πάροχοι ERP.</summary>
    internal static class ErpRegistry
    {
        /// <summary>
        /// Fixed order matters: Get falls back to index 0, so the first entry is the default
        /// provider.
        /// </summary>
        public static readonly IReadOnlyList<IErpProvider> All = new IErpProvider[]
        {
            new Farmakon.FarmakonProvider(),
            new Selvitor.SelvitorProvider(),
            new Dioscourides.DioscouridesProvider(),
            new Pylon.PylonProvider()
        };

        /// <summary>Ο πάροχος με αυτό το id, ο πρώτος ως προεπιλογή αν δεν ξέρουμε ποιος είναι.</summary>
        public static IErpProvider Get(string id)
        {
            // Matching ignores case, and a null or unknown id returns the first provider rather
            // than null, so callers never receive null here.
            return All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? All[0];
        }

        /// <summary>Placeholder για παρόχους που έπονται.</summary>
        private sealed class PlannedProvider : IErpProvider
        {
            /// <summary>
            /// The suffix is appended to the given name, so DisplayName always differs from the
            /// name passed in.
            /// </summary>
            public PlannedProvider(string id, string name) { Id = id; DisplayName = name + " (σύντομα)"; }
            public string Id { get; }
            public string DisplayName { get; }
            public bool IsImplemented { get { return false; } }
            public string[] KnownInstanceNames { get { return new string[0]; } }
            public ErpDatabaseCandidate ProbeDatabase(System.Data.SqlClient.SqlConnection masterConnection, string database) { return null; }

            public ErpMonthResult ReadMonth(Core.ErpConnectionSettings connection, ReferenceMonth month, System.Threading.CancellationToken cancellation)
            {
                // Reading a month from this provider always fails with an ErpException carrying
                // its display name.
                throw new ErpException("Η ανάκτηση από το " + DisplayName + " δεν υποστηρίζεται ακόμη.");
            }
        }
    }

    /// <summary>
    /// Οι γνωστοί ΑΦΜ των ταμείων και οι κωδικοί ΦΣΑ (τρέχων, παλαιός) που αντιστοιχούν σε καθένα.
    /// </summary>
    internal static class FundCodes
    {
        public const string EopyyAfm = "997478553";

        public const string HdikaAfm = "090028400";

        public static IEnumerable<string> KnownFundAfms
        {
            // The HDIKA number is added separately because it has no entry in ByAfm, so it is
            // recognised as a fund without yielding a declaration code.
            get { return ByAfm.Keys.Concat(new[] { HdikaAfm }); }
        }

        /// <summary>
        /// Each value is (current code, old code); old is null where the fund has only one code.
        /// </summary>
        public static readonly IReadOnlyDictionary<string, (string current, string old)> ByAfm = new Dictionary<string, (string current, string old)>
        {
            { EopyyAfm, ("96", null) },
            { "090020695", ("16", "17") },
            { "094079101", ("22", "15") },
            { "090001379", ("27", "43") },
            { "090016381", ("31", "64") },
            { "090166266", ("33", "34") },
            { "998146360", ("97", null) },
            { "997881842", ("94", null) },
            { "090153025", ("90", null) },
            { "090251577", ("21", null) }
        };

        /// <summary>Κωδικός ταμείου της ΗΔΙΚΑ → κωδικός ΦΣΑ (τρέχων, παλαιός).</summary>
        public static readonly IReadOnlyDictionary<string, (string current, string old)> ByIdikaCode = new Dictionary<string, (string current, string old)>
        {
            { "37", ("31", "64") },
            { "41", ("27", "43") },
            { "48", ("16", "17") },
            { "23", ("22", "15") },
            { "54", ("33", "34") },
            { "12", ("90", null) },
            { "13", ("90", null) },
            { "51", ("90", null) },
            { "36", ("90", null) },
            { "42", ("94", null) },
            { "95", ("92", null) },
            { "50", ("97", null) },
            { "62", ("97", null) }
        };

        public const string HdikaNotDeclared = "Η.ΔΥ.Κ.Α. (πρόγραμμα «ΠΡΟΛΑΜΒΑΝΩ»): δεν δηλώνεται στο ΦΣΑ.";

        public const string HeparinsNotDeclared = "Τιμολόγιο ηπαρινών (παλιά υπηρεσία): δεν δηλώνεται στο ΦΣΑ.";

        /// <summary>Αν το κείμενο αναφέρει φάρμακα υψηλού κόστους (ΦΥΚ).</summary>
        public static bool MentionsHighCost(string upperText)
        {
            // Expects text already passed through Upper; lower-case or accented input will not
            // match these literals.
            return upperText.Contains("ΦΥΚ") || upperText.Contains("Φ.Υ.Κ") || upperText.Contains("ΥΨΗΛΟΥ ΚΟΣΤΟΥΣ");
        }

        /// <summary>
        /// Returns an empty string for null, so callers can chain string methods without null
        /// checks.
        /// </summary>
        public static string Upper(string s)
        {
            var gr = new CultureInfo("el-GR");
            // Greek-culture upper-casing keeps the tonos on capitals, which is why the
            // replacements below are still needed.
            string u = (s ?? "").ToUpper(gr);
            // Αποβολή τόνου, να ταιριάζει και γράφεται με ή χωρίς.
            return u.Replace('Ά', 'Α').Replace('Έ', 'Ε').Replace('Ή', 'Η').Replace('Ί', 'Ι')
                    .Replace('Ό', 'Ο').Replace('Ύ', 'Υ').Replace('Ώ', 'Ω').Replace('Ϊ', 'Ι').Replace('Ϋ', 'Υ');
        }

        /// <summary>Μήνας (1-12) ονόματος, στη γενική (π.χ. «ΙΑΝΟΥΑΡΙΟΥ») ή στην ονομαστική («ΙΑΝΟΥΑΡΙΟΣ»)· 0 αν δεν βρεθεί.</summary>
        public static int MonthNumber(string upperName)
        {
            // Exact, case-sensitive lookup, so the name must already be upper-case and unaccented,
            // e.g. "ΜΑΙΟΥ" gives index 4 and month 5.
            int i = Array.IndexOf(GreekMonthsGenitive, upperName);
            if (i < 0) i = Array.IndexOf(GreekMonthsNominative, upperName);
            // A miss in both arrays leaves i at -1, which becomes the documented 0.
            return i + 1;
        }

        /// <summary>Οι μήνες που εμφανίζονται στο κείμενο.</summary>
        public static IEnumerable<ReferenceMonth> MonthsInText(string upperText)
        {
            // Results are lazy and grouped by pattern, not by position in the text, and the same
            // month may be yielded more than once. Here "ΜΑΙΟΥ 2025" yields May 2025; the month
            // name always resolves because it comes from MonthNamePattern.
            foreach (Match m in Regex.Matches(upperText, "(" + MonthNamePattern + ")\\s+(20\\d\\d)\\b"))
            {
                yield return new ReferenceMonth(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), MonthNumber(m.Groups[1].Value));
            }
            // «ΜΗΝΑΣ: 202508» / «ΜΗΝΑΣ : 202404».
            foreach (Match m in Regex.Matches(upperText, "(?:ΜΗΝΑΣ?|ΜΗΝΟΣ|ΜΕΧΡΙ)\\s*:?\\s*(20\\d\\d)(0[1-9]|1[0-2])(?!\\d)"))
            {
                // "ΜΗΝΑΣ: 202508" yields August 2025; the regex only accepts months 01 to 12, and
                // the negative lookahead rejects a longer digit run.
                yield return new ReferenceMonth(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            // Διάστημα «08/04/25-09/05/25»: μετρά ο μήνας λήξης.
            foreach (Match m in Regex.Matches(upperText, "\\d{1,2}/\\d{1,2}/(?:20)?\\d\\d\\s*-\\s*\\d{1,2}/(\\d{1,2})/((?:20)?\\d\\d)(?!\\d)"))
            {
                // Only the end date of the range is captured: "08/04/25-09/05/25" gives mm = 5 and
                // yy = 25.
                int mm = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int yy = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (yy < 100)
                {
                    // Two-digit years are taken as 20xx, so 25 becomes 2025; a four-digit "2025"
                    // is left as is.
                    yy += 2000;
                }
                // Unlike the other patterns, this regex allows any one or two digits, so invalid
                // months are skipped here rather than letting the constructor throw.
                if (mm >= 1 && mm <= 12)
                {
                    yield return new ReferenceMonth(yy, mm);
                }
            }
        }

        /// <summary>
        /// Index + 1 is the month number; MonthNumber depends on this order.
        /// </summary>
        public static readonly string[] GreekMonthsGenitive =
        {
            "ΙΑΝΟΥΑΡΙΟΥ", "ΦΕΒΡΟΥΑΡΙΟΥ", "ΜΑΡΤΙΟΥ", "ΑΠΡΙΛΙΟΥ", "ΜΑΙΟΥ", "ΙΟΥΝΙΟΥ",
            "ΙΟΥΛΙΟΥ", "ΑΥΓΟΥΣΤΟΥ", "ΣΕΠΤΕΜΒΡΙΟΥ", "ΟΚΤΩΒΡΙΟΥ", "ΝΟΕΜΒΡΙΟΥ", "ΔΕΚΕΜΒΡΙΟΥ"
        };

        public static readonly string[] GreekMonthsNominative =
        {
            "ΙΑΝΟΥΑΡΙΟΣ", "ΦΕΒΡΟΥΑΡΙΟΣ", "ΜΑΡΤΙΟΣ", "ΑΠΡΙΛΙΟΣ", "ΜΑΙΟΣ", "ΙΟΥΝΙΟΣ",
            "ΙΟΥΛΙΟΣ", "ΑΥΓΟΥΣΤΟΣ", "ΣΕΠΤΕΜΒΡΙΟΣ", "ΟΚΤΩΒΡΙΟΣ", "ΝΟΕΜΒΡΙΟΣ", "ΔΕΚΕΜΒΡΙΟΣ"
        };

        /// <summary>
        /// Regex alternation built from both arrays; the names contain no regex metacharacters, so
        /// they are joined unescaped.
        /// </summary>
        public static readonly string MonthNamePattern =
            string.Join("|", GreekMonthsGenitive.Concat(GreekMonthsNominative));
    }

    /// <summary>Μια βάση του ERP υποψήφια για έλεγχο.</summary>
    internal sealed class ErpDatabaseCandidate : IComparable<ErpDatabaseCandidate>
    {
        /// <summary>Το όνομα της βάσης, όπως εμφανίζεται στον SQL Server.</summary>
        public string Name { get; set; }

        /// <summary>Πόσες συνεδρίες έχει πραγματικά ανοιχτές αυτή τη στιγμή ο ERP client πάνω στη βάση αυτή.</summary>
        public int ErpClientSessions { get; set; }

        /// <summary>Η πιο πρόσφατη ημερομηνία εγγραφής μέσα στη βάση, κατά τον πάροχο.</summary>
        public DateTime? LastActivity { get; set; }

        /// <summary>
        /// Tie-breaker after session activity and last activity date; the comparison treats a
        /// larger value as preferred.
        /// </summary>
        public int NameRank { get; set; }

        /// <summary>Μεγαλύτερη είναι η βάση σε χρήση από το ERP, μετά η πιο πρόσφατη ημέρα δραστηριότητας, μετά το όνομα.</summary>
        public int CompareTo(ErpDatabaseCandidate other)
        {
            // Ascending sorts place preferred candidates last: false < true, so a database with
            // open ERP sessions beats any without, regardless of dates.
            int byActive = (ErpClientSessions > 0).CompareTo(other.ErpClientSessions > 0);
            if (byActive != 0)
            {
                return byActive;
            }
            // Compares whole days only, and a missing LastActivity counts as DateTime.MinValue, so
            // databases with no documents lose to any with a date.
            int byActivity = (LastActivity ?? DateTime.MinValue).Date.CompareTo((other.LastActivity ?? DateTime.MinValue).Date);
            if (byActivity != 0)
            {
                return byActivity;
            }
            int byName = NameRank.CompareTo(other.NameRank);
            // Only after day and NameRank tie does the full timestamp decide.
            return byName != 0 ? byName : (LastActivity ?? DateTime.MinValue).CompareTo(other.LastActivity ?? DateTime.MinValue);
        }

        /// <summary>Η φράση των αποδείξεων.</summary>
        public string Evidence
        {
            get
            {
                // Open sessions take precedence over the date in the text, mirroring the first key
                // in CompareTo.
                return ErpClientSessions > 0
                    ? "σε χρήση από το ERP τώρα"
                    : LastActivity == null ? "χωρίς παραστατικά" : "τελευταίο παραστατικό " + LastActivity.Value.ToString("dd/MM/yyyy");
            }
        }

        public override string ToString()
        {
            return Name + " (" + Evidence + ")";
        }
    }

    /// <summary>Ένας μήνας αναφοράς, όπως εμφανίζεται στο ΦΣΑ: «Μάιος 2026».</summary>
    internal readonly struct ReferenceMonth : IEquatable<ReferenceMonth>, IComparable<ReferenceMonth>
    {
        public static readonly string[] GreekNames =
        {
            "Ιανουάριος", "Φεβρουάριος", "Μάρτιος", "Απρίλιος", "Μάιος", "Ιούνιος",
            "Ιούλιος", "Αύγουστος", "Σεπτέμβριος", "Οκτώβριος", "Νοέμβριος", "Δεκέμβριος"
        };

        /// <summary>
        /// Only the month is validated; a year outside DateTime's range fails later, when Start is
        /// read.
        /// </summary>
        public ReferenceMonth(int year, int month)
        {
            if (month < 1 || month > 12)
            {
                throw new ArgumentOutOfRangeException(nameof(month));
            }
            Year = year;
            Month = month;
        }

        public int Year { get; }
        public int Month { get; }

        public DateTime Start { get { return new DateTime(Year, Month, 1); } }
        public DateTime EndExclusive { get { return Start.AddMonths(1); } }

        public static ReferenceMonth Of(DateTime date) { return new ReferenceMonth(date.Year, date.Month); }
        /// <summary>
        /// The month before today's, e.g. any day in June 2025 gives May 2025.
        /// </summary>
        public static ReferenceMonth Default { get { return Of(DateTime.Today.AddMonths(-1)); } }

        /// <summary>
        /// Goes through the first day of the month, so adding -1 to January 2025 gives December
        /// 2024.
        /// </summary>
        public ReferenceMonth AddMonths(int months) { return Of(Start.AddMonths(months)); }

        /// <summary>Ο μήνας με τον οποίο δηλώνεται παραστατικό της περιόδου <paramref name="period"/>: αν εκδόθηκε
        /// μετά τον επόμενο μήνα, δηλώνεται με τον μήνα πριν από την έκδοσή του.</summary>
        public static ReferenceMonth DeclaredWith(ReferenceMonth period, DateTime issueDate, out string note)
        {
            note = null;
            // Example: period May 2025. Issued 10 June 2025, afterIssue is May, not later than the
            // period, so May is kept with no note. Issued 3 July 2025, afterIssue is June, so the
            // note is set and June is returned.
            ReferenceMonth afterIssue = Of(issueDate.AddMonths(-1));
            if (afterIssue.CompareTo(period) <= 0)
            {
                return period;
            }
            note = "Συγκεντρωτικό ή καθυστερημένο τιμολόγιο (αφορά " + period + ", εκδόθηκε " + issueDate.ToString("dd/MM/yyyy", CultureInfo.InvariantCulture) + "): δηλώνεται με την περίοδο αποστολής του.";
            return afterIssue;
        }

        /// <summary>Το τέλος (αποκλειστικά) του επόμενου μήνα.</summary>
        public DateTime LastIssueExclusive
        {
            // For May 2025 this is 1 July 2025; an issue date before it keeps the document in its
            // own period under DeclaredWith.
            get { return Start.AddMonths(2); }
        }

        /// <summary>
        /// Month must be 1 to 12 to index GreekNames; the year is written without culture
        /// formatting.
        /// </summary>
        public override string ToString() { return GreekNames[Month - 1] + " " + Year.ToString(CultureInfo.InvariantCulture); }
        /// <summary>
        /// Inverse of TryParseKey, e.g. May 2025 becomes "2025-05".
        /// </summary>
        public string ToKey() { return Year.ToString("0000") + "-" + Month.ToString("00"); }

        public static bool TryParseKey(string key, out ReferenceMonth month)
        {
            month = default;
            // Invariant μορφή, ανεξάρτητη από τη γλώσσα.
            if (DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            {
                // The parsed date is the first day of the month, so Of gives back the same year
                // and month.
                month = Of(d);
                return true;
            }
            return false;
        }

        public bool Equals(ReferenceMonth other) { return Year == other.Year && Month == other.Month; }
        public override bool Equals(object obj) { return obj is ReferenceMonth other && Equals(other); }
        /// <summary>
        /// Year*100+Month is unique per month because Month stays between 1 and 12, and it also
        /// orders chronologically for CompareTo.
        /// </summary>
        public override int GetHashCode() { return Year * 100 + Month; }
        public int CompareTo(ReferenceMonth other) { return (Year * 100 + Month).CompareTo(other.Year * 100 + other.Month); }
        public static bool operator ==(ReferenceMonth a, ReferenceMonth b) { return a.Equals(b); }
        public static bool operator !=(ReferenceMonth a, ReferenceMonth b) { return !a.Equals(b); }
    }

    /// <summary>Ένα παραστατικό του ERP.</summary>
    internal sealed class ErpDocument
    {
        /// <summary>Μοναδικό id.</summary>
        public string Id { get; set; }
        /// <summary>
        /// Set by providers; this class does not use MappingKey and MappingLabel itself.
        /// </summary>
        public string MappingKey { get; set; }
        public string MappingLabel { get; set; }
        public string DocumentType { get; set; }
        public string Number { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime? PeriodFrom { get; set; }
        public DateTime? PeriodTo { get; set; }
        /// <summary>
        /// The month the document belongs to, which may differ from the month derived from
        /// IssueDate.
        /// </summary>
        public ReferenceMonth ReferenceMonth { get; set; }
        public string Fund { get; set; }
        public string Category { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public decimal PatientShare { get; set; }
        /// <summary>
        /// Marks credit notes; the amount fields themselves carry no sign rule here.
        /// </summary>
        public bool IsCredit { get; set; }
        /// <summary>Το παραστατικό δεν δηλώνεται στο ΦΣΑ.</summary>
        public bool NotDeclared { get; set; }
        /// <summary>Ο προτεινόμενος κωδικός ΦΣΑ.</summary>
        public string SuggestedCode { get; set; }
        /// <summary>Από πού προέκυψε ο προτεινόμενος κωδικός.</summary>
        public CodeSource SuggestedCodeSource { get; set; }
        /// <summary>Αν συμπεριλαμβάνεται εξ ορισμού.</summary>
        public bool IncludeByDefault { get; set; }
        /// <summary>Κλειδί για τον εντοπισμό διπλών παραστατικών.</summary>
        public string DuplicateKey { get; set; }
        /// <summary>Ο κωδικός ΦΣΑ με τον οποίο θα δηλωθεί η γραμμή.</summary>
        public string Code { get; set; }
        /// <summary>Από πού προήλθε ο κωδικός <see cref="Code"/>.</summary>
        public CodeSource CodeSource { get; set; }
        /// <summary>Θα συμπεριληφθεί στα υπό υποβολή δεδομένα.</summary>
        public bool Included { get; set; }
        /// <summary>Σημειώσεις για το παραστατικό.</summary>
        public List<string> Notes { get; } = new List<string>();

        /// <summary>
        /// Empty only when both ends are missing; a single missing end is shown as "?", e.g.
        /// "01/05/25 – ?".
        /// </summary>
        public string PeriodText
        {
            get
            {
                return PeriodFrom == null && PeriodTo == null
                    ? ""
                    : (PeriodFrom?.ToString("dd/MM/yy") ?? "?") + " – " + (PeriodTo?.ToString("dd/MM/yy") ?? "?");
            }
        }
    }

    /// <summary>Αποτέλεσμα της ανάγνωσης του ERP για έναν μήνα.</summary>
    internal sealed class ErpMonthResult
    {
        public ReferenceMonth Month { get; set; }
        /// <summary>
        /// Time of reading, kept beside Month so callers can tell when the data was taken.
        /// </summary>
        public DateTime ReadAt { get; set; }
        /// <summary>
        /// Free-text description of where the data came from, filled by the provider.
        /// </summary>
        public string Source { get; set; }
        public List<ErpDocument> Documents { get; } = new List<ErpDocument>();
        /// <summary>
        /// Non-fatal notices collected while reading; failures are raised as ErpException instead.
        /// </summary>
        public List<string> Messages { get; } = new List<string>();
    }

    /// <summary>
    /// Carries a message meant for the user, so providers build it in plain language rather than
    /// passing through raw exception text.
    /// </summary>
    internal sealed class ErpException : Exception
    {
        public ErpException(string userMessage, Exception inner = null, bool suggestElevation = false)
            : base(userMessage, inner)
        {
            // Lets the caller offer to rerun with elevated rights instead of only showing the
            // message.
            SuggestElevation = suggestElevation;
        }

        /// <summary>Αν προτείνεται εκτέλεση με αυξημένα δικαιώματα.</summary>
        public bool SuggestElevation { get; }
    }
}
