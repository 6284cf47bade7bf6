using System.Linq;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Data.SqlClient;
using System.Windows.Forms;
using System.Text;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Runtime.Serialization;
using System.Net.Http;
using System.Runtime.Serialization.Json;
using System;
using System.Threading.Tasks;
using System.Threading;
using System.ServiceProcess;
using Microsoft.Win32;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Pylon;
using TordaRo.Erp.Farmakon;
using TordaRo.Erp.Selvitor;
using TordaRo.Erp.Dioscourides;
// ==================== fsa/FsaProfile.cs ====================
namespace TordaRo.Fsa
{
    /// <summary>
    /// Το προφίλ της σελίδας του ΦΣΑ: διευθύνσεις, διαδρομές, σελέκτορες.
    /// Διαβάζεται από το ενσωματωμένο fsa-profile.json· ένα αρχείο override στον φάκελο
    /// δεδομένων υπερισχύει στα πεδία που ορίζει.
    /// </summary>
    [DataContract]
    internal sealed class FsaProfile
    {
        [DataMember(Name = "baseUrl")] public string BaseUrl { get; set; }
        [DataMember(Name = "listPath")] public string ListPath { get; set; }
        [DataMember(Name = "createPath")] public string CreatePath { get; set; }
        [DataMember(Name = "editPathPrefix")] public string EditPathPrefix { get; set; }
        [DataMember(Name = "loginPathFragment")] public string LoginPathFragment { get; set; }
        [DataMember(Name = "finalizePathFragment")] public string FinalizePathFragment { get; set; }
        [DataMember(Name = "finalizedAlertFragment")] public string FinalizedAlertFragment { get; set; }
        [DataMember(Name = "codeSelectSelector")] public string CodeSelectSelector { get; set; }
        [DataMember(Name = "amountInputSelector")] public string AmountInputSelector { get; set; }
        [DataMember(Name = "submitSelector")] public string SubmitSelector { get; set; }
        [DataMember(Name = "amountDecimalSeparator")] public string AmountDecimalSeparator { get; set; }
        [DataMember(Name = "notes")] public string Notes { get; set; }

        public string ListUrl { get { return BaseUrl + ListPath; } }
        public string CreateUrl { get { return BaseUrl + CreatePath; } }
        public string EditUrl(string id) { return BaseUrl + EditPathPrefix + id; }

        public string ScriptOptionsJson()
        {
            return "{" +
                "\"createUrl\":" + Core.Json.Quote(CreateUrl) +
                ",\"editUrlPrefix\":" + Core.Json.Quote(BaseUrl + EditPathPrefix) +
                ",\"codeSelectSelector\":" + Core.Json.Quote(CodeSelectSelector) +
                ",\"amountInputSelector\":" + Core.Json.Quote(AmountInputSelector) +
                ",\"decimalSeparator\":" + Core.Json.Quote(string.IsNullOrEmpty(AmountDecimalSeparator) ? "." : AmountDecimalSeparator) +
                "}";
        }

        public static FsaProfile Load()
        {
            FsaProfile embedded = Core.Json.Parse<FsaProfile>(Core.EmbeddedRuntime.ReadText("fsa/fsa-profile.json"));
            try
            {
                if (File.Exists(Core.AppPaths.ProfileOverrideFile))
                {
                    FsaProfile over = Core.Json.Parse<FsaProfile>(File.ReadAllText(Core.AppPaths.ProfileOverrideFile, Encoding.UTF8));
                    Core.Log.Info("Using the FSA profile override in the data folder.");
                    return Merge(embedded, over);
                }
            }
            catch (Exception ex)
            {
                Core.Log.Error("The FSA profile override could not be read; using the built-in one.", ex);
            }
            return embedded;
        }

        private static FsaProfile Merge(FsaProfile b, FsaProfile o)
        {
            return new FsaProfile
            {
                BaseUrl = Pick(o.BaseUrl, b.BaseUrl),
                ListPath = Pick(o.ListPath, b.ListPath),
                CreatePath = Pick(o.CreatePath, b.CreatePath),
                EditPathPrefix = Pick(o.EditPathPrefix, b.EditPathPrefix),
                LoginPathFragment = Pick(o.LoginPathFragment, b.LoginPathFragment),
                FinalizePathFragment = Pick(o.FinalizePathFragment, b.FinalizePathFragment),
                FinalizedAlertFragment = Pick(o.FinalizedAlertFragment, b.FinalizedAlertFragment),
                CodeSelectSelector = o.CodeSelectSelector ?? b.CodeSelectSelector,
                AmountInputSelector = o.AmountInputSelector ?? b.AmountInputSelector,
                SubmitSelector = o.SubmitSelector ?? b.SubmitSelector,
                AmountDecimalSeparator = Pick(o.AmountDecimalSeparator, b.AmountDecimalSeparator),
                Notes = o.Notes ?? b.Notes
            };
        }

        private static string Pick(string preferred, string fallback)
        {
            return string.IsNullOrWhiteSpace(preferred) ? fallback : preferred;
        }
    }
}

// ==================== fsa/FsaReader.cs ====================
namespace TordaRo.Fsa
{
    /// <summary>Αυτό που είδαμε στη σελίδα του ΦΣΑ: περίοδος, υπάρχουσες γραμμές, διαθέσιμοι κωδικοί.</summary>
    [DataContract]
    internal sealed class FsaPageInfo
    {
        [DataMember(Name = "url")] public string Url { get; set; }
        /// <summary>Είδος σελίδας: list/create/edit/finalize/other.</summary>
        [DataMember(Name = "kind")] public string Kind { get; set; }
        [DataMember(Name = "periodYear")] public int PeriodYear { get; set; }
        [DataMember(Name = "periodMonth")] public int PeriodMonth { get; set; }
        [DataMember(Name = "entries")] public FsaEntry[] Entries { get; set; }
        [DataMember(Name = "codeOptions")] public FsaCodeOption[] CodeOptions { get; set; }
        [DataMember(Name = "errorText")] public string ErrorText { get; set; }
        [DataMember(Name = "siteTotal")] public decimal? SiteTotal { get; set; }
        [DataMember(Name = "siteCodeSum")] public int? SiteCodeSum { get; set; }
        [DataMember(Name = "acceptTermsPresent")] public bool AcceptTermsPresent { get; set; }
        [DataMember(Name = "userEmail")] public string UserEmail { get; set; }

        public bool HasPeriod { get { return PeriodYear > 2000 && PeriodMonth >= 1 && PeriodMonth <= 12; } }
    }

    [DataContract]
    internal sealed class FsaEntry
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "amount")] public decimal? Amount { get; set; }
        [DataMember(Name = "amountText")] public string AmountText { get; set; }
        [DataMember(Name = "editId")] public string EditId { get; set; }
        [DataMember(Name = "deleteId")] public string DeleteId { get; set; }
    }

    [DataContract]
    internal sealed class FsaCodeOption
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "name")] public string Name { get; set; }
        [DataMember(Name = "value")] public string Value { get; set; }
    }

    /// <summary>Μήνυμα από το script της σελίδας προς την εφαρμογή.</summary>
    [DataContract]
    internal sealed class FsaMessage
    {
        [DataMember(Name = "type")] public string Type { get; set; }
        [DataMember(Name = "value")] public bool? Value { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "done")] public int Done { get; set; }
        [DataMember(Name = "total")] public int Total { get; set; }
        [DataMember(Name = "code")] public string Code { get; set; }
        /// <summary>Φάση της προόδου (π.χ. submit / check).</summary>
        [DataMember(Name = "phase")] public string Phase { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "results")] public FsaSaveResult[] Results { get; set; }
        [DataMember(Name = "cancelled")] public bool Cancelled { get; set; }
        [DataMember(Name = "fatal")] public bool Fatal { get; set; }
    }

    [DataContract]
    internal sealed class FsaSaveResult
    {
        [DataMember(Name = "code")] public string Code { get; set; }
        [DataMember(Name = "ok")] public bool Ok { get; set; }
        [DataMember(Name = "error")] public string Error { get; set; }
        [DataMember(Name = "codeMissing")] public bool CodeMissing { get; set; }
    }
}

// ==================== fsa/WebView2Setup.cs ====================
namespace TordaRo.Fsa
{
    /// <summary>Έκδοση του Runtime και φάκελος του WebView2Loader.dll.</summary>
    internal static class WebView2Setup
    {
        private static bool loaderSet;

        /// <summary>Σελίδα κατεβάσματος του Runtime, όταν λείπει.</summary>
        public const string DownloadPage = "https://developer.microsoft.com/microsoft-edge/webview2/";

        public static string RuntimeVersion()
        {
            EnsureLoader();
            try { return Microsoft.Web.WebView2.Core.CoreWebView2Environment.GetAvailableBrowserVersionString(); }
            catch (Microsoft.Web.WebView2.Core.WebView2RuntimeNotFoundException) { return null; }
        }

        public static void EnsureLoader()
        {
            if (loaderSet)
            {
                return;
            }
            string folder = EmbeddedRuntime.LoaderFolder();
            if (folder != null)
            {
                Microsoft.Web.WebView2.Core.CoreWebView2Environment.SetLoaderDllFolderPath(folder);
            }
            loaderSet = true;
        }

        public static Task<Microsoft.Web.WebView2.Core.CoreWebView2Environment> CreateEnvironmentAsync()
        {
            EnsureLoader();
            var options = new Microsoft.Web.WebView2.Core.CoreWebView2EnvironmentOptions(null, null, null, false)
            {
                // Ελληνικό περιβάλλον του browser.
                Language = "el-GR"
            };
            return Microsoft.Web.WebView2.Core.CoreWebView2Environment.CreateAsync(
                null, AppPaths.WebViewDataDir, options);
        }
    }
}

// ==================== erp/ErpModels.cs ====================
namespace TordaRo.Erp
{
    /// <summary>Οι διαθέσιμοι πάροχοι ERP.</summary>
    internal static class ErpRegistry
    {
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
            return All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase))
                   ?? All[0];
        }

        /// <summary>Placeholder για παρόχους που έπονται.</summary>
        private sealed class PlannedProvider : IErpProvider
        {
            public PlannedProvider(string id, string name) { Id = id; DisplayName = name + " (σύντομα)"; }
            public string Id { get; }
            public string DisplayName { get; }
            public bool IsImplemented { get { return false; } }
            public string[] KnownInstanceNames { get { return new string[0]; } }
            public ErpDatabaseCandidate ProbeDatabase(System.Data.SqlClient.SqlConnection masterConnection, string database) { return null; }

            public ErpMonthResult ReadMonth(Core.ErpConnectionSettings connection, ReferenceMonth month, System.Threading.CancellationToken cancellation)
            {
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

        public static System.Collections.Generic.IEnumerable<string> KnownFundAfms
        {
            get { return ByAfm.Keys.Concat(new[] { HdikaAfm }); }
        }

        public static readonly IReadOnlyDictionary<string, (string current, string old)> ByAfm = new System.Collections.Generic.Dictionary<string, (string current, string old)>
        {
            { "997478553", ("96", null) },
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
        public static readonly IReadOnlyDictionary<string, (string current, string old)> ByIdikaCode = new System.Collections.Generic.Dictionary<string, (string current, string old)>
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
            return upperText.Contains("ΦΥΚ") || upperText.Contains("Φ.Υ.Κ") || upperText.Contains("ΥΨΗΛΟΥ ΚΟΣΤΟΥΣ");
        }

        public static string Upper(string s)
        {
            var gr = new System.Globalization.CultureInfo("el-GR");
            string u = (s ?? "").ToUpper(gr);
            // Αποβολή τόνου, να ταιριάζει και γράφεται με ή χωρίς.
            return u.Replace('Ά', 'Α').Replace('Έ', 'Ε').Replace('Ή', 'Η').Replace('Ί', 'Ι')
                    .Replace('Ό', 'Ο').Replace('Ύ', 'Υ').Replace('Ώ', 'Ω').Replace('Ϊ', 'Ι').Replace('Ϋ', 'Υ');
        }

        /// <summary>Μήνας (1-12) ονόματος, στη γενική (π.χ. «ΙΑΝΟΥΑΡΙΟΥ») ή στην ονομαστική («ΙΑΝΟΥΑΡΙΟΣ»)· 0 αν δεν βρεθεί.</summary>
        public static int MonthNumber(string upperName)
        {
            int i = System.Array.IndexOf(GreekMonthsGenitive, upperName);
            if (i < 0) i = System.Array.IndexOf(GreekMonthsNominative, upperName);
            return i + 1;
        }

        /// <summary>Οι μήνες που εμφανίζονται στο κείμενο.</summary>
        public static System.Collections.Generic.IEnumerable<ReferenceMonth> MonthsInText(string upperText)
        {
            foreach (Match m in Regex.Matches(upperText, "(" + MonthNamePattern + ")\\s+(20\\d\\d)\\b"))
            {
                yield return new ReferenceMonth(int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture), MonthNumber(m.Groups[1].Value));
            }
            // «ΜΗΝΑΣ: 202508» / «ΜΗΝΑΣ : 202404».
            foreach (Match m in Regex.Matches(upperText, "(?:ΜΗΝΑΣ?|ΜΗΝΟΣ|ΜΕΧΡΙ)\\s*:?\\s*(20\\d\\d)(0[1-9]|1[0-2])(?!\\d)"))
            {
                yield return new ReferenceMonth(int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture), int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture));
            }
            // Διάστημα «08/04/25-09/05/25»: μετρά ο μήνας λήξης.
            foreach (Match m in Regex.Matches(upperText, "\\d{1,2}/\\d{1,2}/(?:20)?\\d\\d\\s*-\\s*\\d{1,2}/(\\d{1,2})/((?:20)?\\d\\d)(?!\\d)"))
            {
                int mm = int.Parse(m.Groups[1].Value, CultureInfo.InvariantCulture);
                int yy = int.Parse(m.Groups[2].Value, CultureInfo.InvariantCulture);
                if (yy < 100)
                {
                    yy += 2000;
                }
                if (mm >= 1 && mm <= 12)
                {
                    yield return new ReferenceMonth(yy, mm);
                }
            }
        }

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

        public static readonly string MonthNamePattern =
            string.Join("|", GreekMonthsGenitive.Concat(GreekMonthsNominative));
    }

    /// <summary>Μια βάση του ERP υποψήφια για έλεγχο.</summary>
    internal sealed class ErpDatabaseCandidate : System.IComparable<ErpDatabaseCandidate>
    {
        /// <summary>Το όνομα της βάσης, όπως εμφανίζεται στον SQL Server.</summary>
        public string Name { get; set; }

        /// <summary>Πόσες συνεδρίες έχει πραγματικά ανοιχτές αυτή τη στιγμή ο ERP client πάνω στη βάση αυτή.</summary>
        public int ErpClientSessions { get; set; }

        /// <summary>Η πιο πρόσφατη ημερομηνία εγγραφής μέσα στη βάση, κατά τον πάροχο.</summary>
        public System.DateTime? LastActivity { get; set; }

        public int NameRank { get; set; }

        /// <summary>Μεγαλύτερη είναι η βάση σε χρήση από το ERP, μετά η πιο πρόσφατη ημέρα δραστηριότητας, μετά το όνομα.</summary>
        public int CompareTo(ErpDatabaseCandidate other)
        {
            int byActive = (ErpClientSessions > 0).CompareTo(other.ErpClientSessions > 0);
            if (byActive != 0)
            {
                return byActive;
            }
            int byActivity = (LastActivity ?? DateTime.MinValue).Date.CompareTo((other.LastActivity ?? DateTime.MinValue).Date);
            if (byActivity != 0)
            {
                return byActivity;
            }
            int byName = NameRank.CompareTo(other.NameRank);
            return byName != 0 ? byName : (LastActivity ?? DateTime.MinValue).CompareTo(other.LastActivity ?? DateTime.MinValue);
        }

        /// <summary>Η φράση των αποδείξεων.</summary>
        public string Evidence
        {
            get
            {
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
        public static ReferenceMonth Default { get { return Of(DateTime.Today.AddMonths(-1)); } }

        public ReferenceMonth AddMonths(int months) { return Of(Start.AddMonths(months)); }

        /// <summary>Ο μήνας με τον οποίο δηλώνεται παραστατικό της περιόδου <paramref name="period"/>: αν εκδόθηκε
        /// μετά τον επόμενο μήνα, δηλώνεται με τον μήνα πριν από την έκδοσή του.</summary>
        public static ReferenceMonth DeclaredWith(ReferenceMonth period, DateTime issueDate, out string note)
        {
            note = null;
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
            get { return Start.AddMonths(2); }
        }

        public override string ToString() { return GreekNames[Month - 1] + " " + Year.ToString(CultureInfo.InvariantCulture); }
        public string ToKey() { return Year.ToString("0000") + "-" + Month.ToString("00"); }

        public static bool TryParseKey(string key, out ReferenceMonth month)
        {
            month = default;
            // Invariant μορφή, ανεξάρτητη από τη γλώσσα.
            if (DateTime.TryParseExact(key, "yyyy-MM", CultureInfo.InvariantCulture, DateTimeStyles.None, out DateTime d))
            {
                month = Of(d);
                return true;
            }
            return false;
        }

        public bool Equals(ReferenceMonth other) { return Year == other.Year && Month == other.Month; }
        public override bool Equals(object obj) { return obj is ReferenceMonth other && Equals(other); }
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
        public string MappingKey { get; set; }
        public string MappingLabel { get; set; }
        public string DocumentType { get; set; }
        public string Number { get; set; }
        public DateTime IssueDate { get; set; }
        public DateTime? PeriodFrom { get; set; }
        public DateTime? PeriodTo { get; set; }
        public ReferenceMonth ReferenceMonth { get; set; }
        public string Fund { get; set; }
        public string Category { get; set; }
        public decimal Net { get; set; }
        public decimal Vat { get; set; }
        public decimal Total { get; set; }
        public decimal PatientShare { get; set; }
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
        public DateTime ReadAt { get; set; }
        public string Source { get; set; }
        public List<ErpDocument> Documents { get; } = new List<ErpDocument>();
        public List<string> Messages { get; } = new List<string>();
    }

    internal sealed class ErpException : Exception
    {
        public ErpException(string userMessage, Exception inner = null, bool suggestElevation = false)
            : base(userMessage, inner)
        {
            SuggestElevation = suggestElevation;
        }

        /// <summary>Αν προτείνεται εκτέλεση με αυξημένα δικαιώματα.</summary>
        public bool SuggestElevation { get; }
    }
}
