/*
 * Hosts the monthly submission form of the site in a WebView2 browser, next to a grid that
 * compares the site's entries with the ERP lines, and drives the page through an injected script.
 * Open copies the lines, starts the browser or reuses it, injects the script with its options and
 * navigates to the list. After each completed navigation the page is read through tordaFsa.read(),
 * and Apply turns the result into a stage: login, list comparison, finalized or wrong period.
 * SubmitAll hands the pending rows to tordaFsa.submit, and the script reports back through web
 * messages. EndScript then reloads the list, and the next Apply ends the submission and raises
 * SubmissionFinished. The generation counter drops results that belong to an older Open.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;
using TordaRo.UI;

namespace TordaRo.Fsa
{
    /// <summary>Τα στάδια του βήματος ΦΣΑ.</summary>
    internal enum FsaStage { Starting, NeedsLogin, Ready, Submitting, PeriodMismatch, AllDone, Finalized }

    /// <summary>
    /// Η σελίδα του ΦΣΑ μέσα στην εφαρμογή: ο browser (WebView2) με τη λίστα του μήνα, η σύγκριση με τις γραμμές
    /// του ERP δίπλα του και η καταχώριση των γραμμών μέσω του script της σελίδας (fsa/fsa-page.js).
    /// </summary>
    internal sealed class FsaPage : UserControl
    {
        /// <summary>
        /// SameBack marks rows that agree with the site. WrongBack marks site-only rows, duplicated
        /// rows and pending rows whose last submission failed.
        /// </summary>
        private static readonly Color SameBack = Color.FromArgb(226, 244, 228);
        private static readonly Color WrongBack = Color.FromArgb(248, 215, 218);

        /// <summary>
        /// web and noRuntime share the left panel, and StartBrowserAsync makes only one of them
        /// visible.
        /// </summary>
        private readonly WebView2 web = new WebView2 { Dock = DockStyle.Fill };
        private readonly Panel noRuntime = new Panel { Dock = DockStyle.Fill, Visible = false, Padding = new Padding(24) };
        private readonly DataGridView grid = new DataGridView
        {
            Dock = DockStyle.Fill,
            ReadOnly = true,
            AllowUserToAddRows = false,
            AllowUserToDeleteRows = false,
            AllowUserToResizeRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window,
            AutoSizeRowsMode = DataGridViewAutoSizeRowsMode.AllCells,
            AutoSizeColumnsMode = DataGridViewAutoSizeColumnsMode.Fill
        };
        /// <summary>
        /// Filled by ShowComparison with the totals and the list of differences.
        /// </summary>
        private readonly TextBox summary = new TextBox
        {
            Dock = DockStyle.Bottom,
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control,
            Font = Ui.BaseFont,
            Height = Ui.S(190)
        };

        /// <summary>
        /// settings, profile and month are set by each Open and used by the handlers that run
        /// later.
        /// </summary>
        private AppSettings settings;
        private FsaProfile profile;
        private ReferenceMonth month;
        /// <summary>
        /// A copy of the ERP lines made by Open, so later changes to the caller's list do not reach
        /// the comparison.
        /// </summary>
        private List<DeclarationLine> lines = new List<DeclarationLine>();
        /// <summary>
        /// Rows from the last comparison. Their Failure text is carried over to the next comparison
        /// by code.
        /// </summary>
        private List<Row> rows = new List<Row>();
        /// <summary>
        /// Filled only when the page showed the same month, and cleared on every ShowComparison.
        /// </summary>
        private readonly List<string> differences = new List<string>();
        /// <summary>
        /// The cached browser start, shared by every Open until it fails.
        /// </summary>
        private Task<bool> browser;
        /// <summary>
        /// The id of the injected script. It is removed before a new one is added, so new documents
        /// get only the current options.
        /// </summary>
        private string scriptId;
        /// <summary>
        /// Incremented by each Open. Continuations that finish after an await compare against it
        /// and stop if a newer Open has started.
        /// </summary>
        private int generation;
        /// <summary>
        /// loginTried limits automatic sign-in to once per Open. expectList allows one redirect
        /// back to the list. scriptRunning marks a submit script at work in the page. finishing
        /// means the list re-read that ends a submission is still to come.
        /// </summary>
        private bool loginTried, expectList, scriptRunning, finishing;

        /// <summary>
        /// StageChanged fires on every SetStage, even when only the text changes.
        /// SubmissionFinished fires after the list has been re-read following a submission.
        /// </summary>
        public event EventHandler StageChanged;
        public event EventHandler ProgressChanged;
        public event EventHandler SubmissionFinished;

        public FsaStage Stage { get; private set; }
        public string StageText { get; private set; }
        public bool IsSubmitting { get; private set; }
        /// <summary>Γραμμές του ERP που λείπουν από το ΦΣΑ ή έχουν εκεί άλλο ποσό.</summary>
        public int PendingCount { get; private set; }
        /// <summary>
        /// The sum of the cent-rounded ERP amounts of pending rows. It is zero while no page has
        /// been compared.
        /// </summary>
        public decimal PendingTotal { get; private set; }
        public int LineCount { get; private set; }
        /// <summary>Γραμμές του ERP που υπάρχουν στο ΦΣΑ με το ίδιο ποσό.</summary>
        public int DoneCount { get; private set; }
        /// <summary>
        /// Each line is rounded to cents before summing, the same way as the comparison rounds
        /// them.
        /// </summary>
        public decimal ErpTotal { get; private set; }
        /// <summary>Οι γραμμές που δεν καταχωρήθηκαν στην τελευταία καταχώριση, με την αιτία.</summary>
        public List<string> FailedLines { get; } = new List<string>();
        /// <summary>
        /// Progress values come from the page script's progress messages; ProgressText names the
        /// code being saved.
        /// </summary>
        public int ProgressDone { get; private set; }
        public int ProgressTotal { get; private set; }
        public string ProgressText { get; private set; }

        public FsaPage()
        {
            Dock = DockStyle.Fill;
            Font = Ui.BaseFont;
            Padding = new Padding(8, 4, 8, 4);

            // ShowComparison adds cell values in this column order, and the indices below depend
            // on it.
            grid.Columns.Add("code", "Κωδ.");
            grid.Columns.Add("name", "Ταμείο");
            grid.Columns.Add("erp", "ERP (€)");
            grid.Columns.Add("site", "ΦΣΑ (€)");
            grid.Columns.Add("state", "Κατάσταση");
            grid.Columns[0].FillWeight = 35;
            grid.Columns[1].FillWeight = 120;
            grid.Columns[4].FillWeight = 110;
            grid.Columns[2].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[3].DefaultCellStyle.Alignment = DataGridViewContentAlignment.MiddleRight;
            grid.Columns[4].DefaultCellStyle.WrapMode = DataGridViewTriState.True;

            var link = new LinkLabel { Text = WebView2Setup.DownloadPage, Dock = DockStyle.Top, AutoSize = true, Font = Ui.BoldFont, Margin = new Padding(3, 12, 3, 3) };
            // The shell opens the address in the default browser.
            link.LinkClicked += delegate { Process.Start(new ProcessStartInfo(WebView2Setup.DownloadPage) { UseShellExecute = true }); };
            noRuntime.Controls.Add(link);
            noRuntime.Controls.Add(new Label
            {
                Dock = DockStyle.Top,
                Height = Ui.S(80),
                Font = Ui.TitleFont,
                Text = "Λείπει ο browser που ανοίγει τη σελίδα του ΦΣΑ (Microsoft Edge WebView2 Runtime).\n" +
                       "Εγκαταστήστε τον από τη σελίδα της Microsoft και ανοίξτε ξανά αυτό το βήμα:"
            });

            // With Panel2 fixed, resizing the window changes only the browser side.
            var split = new SplitContainer { Dock = DockStyle.Fill, FixedPanel = FixedPanel.Panel2, SplitterWidth = 6 };
            split.Panel1.Controls.Add(web);
            split.Panel1.Controls.Add(noRuntime);
            var box = new GroupBox { Text = "ERP και ΦΣΑ ανά κωδικό", Dock = DockStyle.Fill, Padding = new Padding(6) };
            box.Controls.Add(grid);
            box.Controls.Add(summary);
            split.Panel2.Controls.Add(box);
            Controls.Add(split);
            // Η σύγκριση κρατά το πλάτος της· μπαίνει στη θέση της μόλις η σελίδα πάρει το πλάτος της.
            bool placed = false;
            split.SizeChanged += delegate
            {
                // Runs once, at the first width of at least Ui.S(800). At scale 1 a width of 1200
                // gives a distance of 700, leaving the comparison about 500 wide minus the 6-pixel
                // splitter. Later resizes by the user are kept.
                if (placed || split.Width < Ui.S(800)) return;
                placed = true;
                split.SplitterDistance = split.Width - Ui.S(500);
            };
        }

        /// <summary>Μια γραμμή της σύγκρισης: ένας κωδικός στο ERP, στο ΦΣΑ ή και στα δύο.</summary>
        internal sealed class Row
        {
            /// <summary>
            /// Trimmed, so codes from the ERP and from the site match even when they carry padding.
            /// </summary>
            public string Code { get; set; }
            public string Name { get; set; }
            /// <summary>
            /// Null for a code that exists only on the site.
            /// </summary>
            public DeclarationLine Line { get; set; }
            /// <summary>
            /// The sum of the site amounts for the code. Lifted decimal addition makes it null if
            /// any entry amount is null, and the grid then shows "?".
            /// </summary>
            public decimal? Site { get; set; }
            public int SiteCount { get; set; }
            /// <summary>
            /// The id of the last site entry seen for the code. It is sent only when there is
            /// exactly one entry.
            /// </summary>
            public string EditId { get; set; }
            /// <summary>Η αιτία αποτυχίας της τελευταίας καταχώρισης του κωδικού.</summary>
            public string Failure { get; set; }

            /// <summary>
            /// The ERP amount is rounded to cents and the site amount is not: ERP 10.005 becomes
            /// 10.01 and matches a site entry of 10.01. A row with two or more site entries is
            /// never Same and never Pending, so duplicates are left to the user.
            /// </summary>
            public bool Same { get { return Line != null && SiteCount == 1 && Site == Cents(Line.Amount); } }

            /// <summary>Για καταχώριση: λείπει από το ΦΣΑ (νέα εγγραφή) ή είναι εκεί μία φορά με άλλο ποσό (επεξεργασία).</summary>
            public bool Pending { get { return Line != null && SiteCount <= 1 && !Same; } }
        }

        /// <summary>
        /// Ο κανόνας της σύγκρισης: ανά κωδικό οι γραμμές του ERP με τις εγγραφές της λίστας του ΦΣΑ· όταν όλοι οι κωδικοί
        /// συμφωνούν, και τα σύνολα της σελίδας (ποσό, άθροισμα κωδικών) με του ERP.
        /// </summary>
        internal static List<Row> Compare(List<DeclarationLine> lines, FsaPageInfo info, List<string> differences)
        {
            // One row per ERP line. If the ERP has the same code twice, every site entry attaches
            // to the first such row, and the second one is reported as missing.
            var result = lines.Select(l => new Row { Code = l.Code.Trim(), Name = l.Name, Line = l }).ToList();
            // A null entry array counts as empty. This is how ShowComparison compares against an
            // empty FsaPageInfo.
            foreach (FsaEntry entry in info.Entries ?? new FsaEntry[0])
            {
                // A null code from the page becomes an empty string.
                string code = (entry.Code ?? "").Trim();
                Row row = result.FirstOrDefault(r => r.Code == code);
                if (row == null)
                {
                    result.Add(row = new Row { Code = code, Name = entry.Name });
                }
                // For example, two site entries of 10 and 5 give Site 15 and SiteCount 2, which is
                // reported as a duplicate.
                row.Site = row.SiteCount == 0 ? entry.Amount : row.Site + entry.Amount;
                row.SiteCount++;
                row.EditId = entry.EditId;
            }
            result.Sort((a, b) => FsaCodeCatalog.SortKey(a.Code).CompareTo(FsaCodeCatalog.SortKey(b.Code)));
            // Each row is checked in this order: site-only, duplicate, missing, different amount.
            // Same rows add nothing to the list.
            foreach (Row r in result)
            {
                string what = "Κωδ. " + r.Code + (string.IsNullOrEmpty(r.Name) ? "" : " (" + r.Name + ")") + ": ";
                if (r.Line == null)
                    differences.Add(what + "υπάρχει στο ΦΣΑ (" + Money(r.Site) + ") αλλά όχι στο ERP.");
                else if (r.SiteCount > 1)
                    differences.Add(what + r.SiteCount + " εγγραφές στο ΦΣΑ (" + Money(r.Site) + ")· πρέπει να μείνει μία, με " + Ui.Money(r.Line.Amount) + ".");
                else if (r.SiteCount == 0)
                    differences.Add(what + "λείπει από το ΦΣΑ (ERP " + Ui.Money(r.Line.Amount) + ").");
                else if (!r.Same)
                    differences.Add(what + "ΦΣΑ " + Money(r.Site) + ", ERP " + Ui.Money(r.Line.Amount) + ".");
            }
            // The page totals are checked only when every code agrees. A total the page did not
            // report is null and is skipped.
            if (differences.Count == 0)
            {
                // Cent-rounded per line, matching ErpTotal. The code sum applies SortKey to each
                // ERP line's code as given, without trimming.
                decimal erp = lines.Sum(l => Cents(l.Amount));
                int codeSum = lines.Sum(l => FsaCodeCatalog.SortKey(l.Code));
                if (info.SiteTotal != null && info.SiteTotal != erp)
                    differences.Add("Το σύνολο της σελίδας του ΦΣΑ (" + Money(info.SiteTotal) + ") διαφέρει από το σύνολο του ERP (" + Ui.Money(erp) + ").");
                if (info.SiteCodeSum != null && info.SiteCodeSum != codeSum)
                    differences.Add("Το άθροισμα των κωδικών στο ΦΣΑ (" + info.SiteCodeSum + ") διαφέρει από του ERP (" + codeSum + ").");
            }
            return result;
        }

        /// <summary>Οι διαφορές ERP και ΦΣΑ της τελευταίας ανάγνωσης της λίστας.</summary>
        public List<string> Differences()
        {
            // Returns a copy, so callers cannot change the list the summary is built from.
            return new List<string>(differences);
        }

        /// <summary>Ανοίγει τη λίστα του μήνα στο ΦΣΑ και τη συγκρίνει με τις γραμμές του ERP.</summary>
        public async void Open(AppSettings settings, FsaProfile profile, ReferenceMonth month, List<DeclarationLine> lines)
        {
            // A running submission keeps its lines and page. A new Open during a submission is
            // ignored.
            if (IsSubmitting)
            {
                return;
            }
            int open = ++generation;
            this.settings = settings;
            this.profile = profile;
            this.month = month;
            // Counts and comparison are reset before the browser starts, so the grid shows the ERP
            // lines alone at once.
            this.lines = lines.ToList();
            LineCount = lines.Count;
            ErpTotal = lines.Sum(l => Cents(l.Amount));
            loginTried = false;
            expectList = true;
            FailedLines.Clear();
            rows.Clear();
            ShowComparison(null);
            SetStage(FsaStage.Starting, "Άνοιγμα της σελίδας του ΦΣΑ…");
            try
            {
                // If the browser failed, StartBrowserAsync has already set the stage. If a newer
                // Open started meanwhile, this one stops.
                if (!await EnsureBrowserAsync() || open != generation)
                {
                    return;
                }
                if (scriptId != null)
                {
                    web.CoreWebView2.RemoveScriptToExecuteOnDocumentCreated(scriptId);
                }
                // The options are assigned before the page script so that it can read
                // window.tordaFsaOptions when it loads. This requires ScriptOptions to yield a
                // JSON object.
                scriptId = await web.CoreWebView2.AddScriptToExecuteOnDocumentCreatedAsync(
                    "window.tordaFsaOptions = " + ScriptOptions(profile) + ";\n" + EmbeddedRuntime.ReadText("fsa/fsa-page.js"));
                // Checked again because the script injection awaited.
                if (open == generation)
                {
                    Log.Info("Opening the FSA list " + profile.ListUrl);
                    web.CoreWebView2.Navigate(profile.ListUrl);
                }
            }
            catch (Exception ex)
            {
                Log.Error("The FSA page could not be opened.", ex);
                // Every failure here becomes NeedsLogin, so the user sees the message and can open
                // the step again.
                SetStage(FsaStage.NeedsLogin, "Η σελίδα του ΦΣΑ δεν άνοιξε: " + ex.Message);
            }
        }

        /// <summary>Καταχωρεί όσες γραμμές εκκρεμούν, μία-μία, μέσω των φορμών του ΦΣΑ· μετά διαβάζει ξανά τη λίστα.</summary>
        public async void SubmitAll()
        {
            // Allowed only from Ready, with a started browser and no other submission.
            if (IsSubmitting || Stage != FsaStage.Ready || web.CoreWebView2 == null)
            {
                return;
            }
            // The pending set is fixed now, and later comparisons do not change what is sent.
            List<Row> todo = rows.Where(r => r.Pending).ToList();
            FailedLines.Clear();
            rows.ForEach(r => r.Failure = null);
            IsSubmitting = true;
            // Set before the script starts, so NavigationStarting blocks page changes and
            // OnWebMessage accepts the script's messages.
            scriptRunning = true;
            ProgressDone = 0;
            ProgressTotal = todo.Count;
            ProgressText = "";
            SetStage(FsaStage.Submitting, "Καταχώριση " + todo.Count + " εγγραφών στο ΦΣΑ μέσω των φορμών του…");
            // Amounts are rounded to cents and written with InvariantCulture, so the decimal
            // separator is always a point: 10.005 is sent as 10.01. An editId is taken only from
            // rows with one site entry. Rows missing from the site get Json.Quote(null) and are
            // created.
            string json = "[" + string.Join(",", todo.Select(r =>
                "{\"code\":" + Json.Quote(r.Code) + ",\"amount\":" + Cents(r.Line.Amount).ToString(CultureInfo.InvariantCulture) +
                ",\"editId\":" + Json.Quote(r.SiteCount == 1 ? r.EditId : null) + "}")) + "]";
            Log.Info("Submitting " + todo.Count + " lines to the FSA form (" + string.Join(", ", todo.Select(r => r.Code + (r.SiteCount == 1 ? " edit" : " new"))) + ").");
            // Stays "null" if the call throws, and ExecuteScriptAsync returns "null" when
            // window.tordaFsa is missing. Both cases count as not started.
            string started = "null";
            try
            {
                started = await web.CoreWebView2.ExecuteScriptAsync("window.tordaFsa ? tordaFsa.submit(" + json + ") : null");
            }
            catch (Exception ex)
            {
                Log.Warn("The FSA submission did not start.", ex);
            }
            // The scriptRunning test keeps EndScript from running twice when a done message or a
            // navigation has already ended the script. Any other result means the script runs and
            // will report back through messages.
            if (started == "null" && scriptRunning)
            {
                FailedLines.Add("Η καταχώριση δεν ξεκίνησε: η σελίδα του ΦΣΑ δεν ήταν έτοιμη. Δοκιμάστε ξανά.");
                EndScript();
            }
        }

        /// <summary>Σταματά την καταχώριση μετά τη γραμμή που είναι σε εξέλιξη.</summary>
        public void CancelSubmit()
        {
            if (!scriptRunning)
            {
                return;
            }
            Log.Info("The FSA submission was cancelled by the user.");
            // The script stops after the current line. Its done message, marked cancelled, later
            // ends the submission.
            web.CoreWebView2.PostWebMessageAsJson("{\"type\":\"cancel\"}");
            SetStage(FsaStage.Submitting, "Διακοπή μετά την εγγραφή που καταχωρείται τώρα…");
        }

        private Task<bool> EnsureBrowserAsync()
        {
            // Ένας browser που δεν ξεκίνησε δοκιμάζεται ξανά στο επόμενο άνοιγμα.
            if (browser == null || browser.IsCompleted && !browser.Result)
            {
                browser = StartBrowserAsync();
            }
            return browser;
        }

        private async Task<bool> StartBrowserAsync()
        {
            Exception failure = null;
            try
            {
                // A null runtime version falls through with failure still null, which is treated
                // as a missing runtime.
                if (WebView2Setup.RuntimeVersion() != null)
                {
                    CoreWebView2Environment environment = await WebView2Setup.CreateEnvironmentAsync();
                    await web.EnsureCoreWebView2Async(environment);
                    web.CoreWebView2.NavigationStarting += (s, e) =>
                    {
                        // Όσο τρέχει η καταχώριση η σελίδα μένει εκεί που είναι.
                        if (scriptRunning) e.Cancel = true;
                    };
                    // The handlers are attached only once, because a successful start is never
                    // repeated.
                    web.CoreWebView2.NavigationCompleted += OnNavigationCompleted;
                    web.CoreWebView2.WebMessageReceived += OnWebMessage;
                    noRuntime.Visible = false;
                    web.Visible = true;
                    return true;
                }
            }
            catch (Exception ex)
            {
                failure = ex;
            }
            // Cleared so that the next EnsureBrowserAsync starts again.
            browser = null;
            // When the runtime is missing, the install panel replaces the browser. On any other
            // failure the browser stays visible and the message names the exception.
            bool missing = failure == null || failure is WebView2RuntimeNotFoundException;
            Log.Error(missing ? "No WebView2 runtime." : "The browser could not start.", failure);
            web.Visible = !missing;
            noRuntime.Visible = missing;
            SetStage(FsaStage.NeedsLogin, missing
                ? "Λείπει ο browser για τη σελίδα του ΦΣΑ (WebView2 Runtime). Εγκαταστήστε τον από " + WebView2Setup.DownloadPage + " και ανοίξτε ξανά αυτό το βήμα."
                : "Ο browser για τη σελίδα του ΦΣΑ δεν ξεκίνησε: " + failure.Message);
            return false;
        }

        private async void OnNavigationCompleted(object sender, CoreWebView2NavigationCompletedEventArgs e)
        {
            // Navigations cancelled by NavigationStarting during a submission, and others
            // cancelled the same way, leave the state unchanged.
            if (!e.IsSuccess && e.WebErrorStatus == CoreWebView2WebErrorStatus.OperationCanceled)
            {
                return;
            }
            if (scriptRunning)
            {
                // Η σελίδα άλλαξε και πήρε μαζί της το script που καταχωρούσε.
                FailedLines.Add("Η καταχώριση διακόπηκε: η σελίδα του ΦΣΑ άλλαξε.");
                scriptRunning = false;
                // The Apply below this point is the one that ends the submission.
                finishing = true;
            }
            // Captured before the read awaits, so a page read after a newer Open is discarded.
            int open = generation;
            if (!e.IsSuccess)
            {
                Log.Warn("FSA navigation failed: " + e.WebErrorStatus + " HTTP " + e.HttpStatusCode + " " + web.CoreWebView2.Source);
                Apply(null, "Η σελίδα του ΦΣΑ δεν άνοιξε (" + (e.HttpStatusCode > 0 ? "HTTP " + e.HttpStatusCode : e.WebErrorStatus.ToString()) +
                    "). Ελέγξτε τη σύνδεση στο Internet και ανοίξτε ξανά το βήμα (Πίσω στον έλεγχο → Συνέχεια στο ΦΣΑ).");
                return;
            }
            FsaPageInfo info = null;
            try
            {
                string json = await web.CoreWebView2.ExecuteScriptAsync("window.tordaFsa ? tordaFsa.read() : null");
                // The page returns "null" when its script is missing, and a missing script leaves
                // the stage unchanged.
                info = json == "null" ? null : Json.Parse<FsaPageInfo>(json);
            }
            catch (Exception ex)
            {
                Log.Warn("The FSA page could not be read.", ex);
            }
            if (open == generation && info != null)
            {
                Apply(info, null);
            }
        }

        /// <summary>Τι σημαίνει η σελίδα που διαβάστηκε για το βήμα· με <paramref name="failure"/> η σελίδα δεν άνοιξε.</summary>
        private void Apply(FsaPageInfo info, string failure)
        {
            // Either the site reports the form as finalized, or the error text contains the
            // profile's fragment, compared ignoring case.
            bool finalized = info != null && (info.Kind == "finalize" ||
                (!string.IsNullOrEmpty(profile.FinalizedAlertFragment) && (info.ErrorText ?? "").IndexOf(profile.FinalizedAlertFragment, StringComparison.OrdinalIgnoreCase) >= 0));
            // expectList allows one redirect. If the site opens an unexpected page again, Apply
            // handles it as it is.
            if (info != null && info.Kind != "login" && info.Kind != "list" && !finalized && expectList)
            {
                // Μετά τη σύνδεση το site μπορεί να ανοίξει άλλη σελίδα: μία φορά πίσω στη λίστα.
                expectList = false;
                web.CoreWebView2.Navigate(profile.ListUrl);
                return;
            }
            // A submission ends at the first Apply after its script stopped, even if that Apply
            // reports a failure.
            bool finished = finishing && !scriptRunning;
            if (finished)
            {
                finishing = false;
                IsSubmitting = false;
            }
            if (failure != null)
            {
                SetStage(FsaStage.NeedsLogin, failure);
            }
            else if (info.Kind == "login")
            {
                Login(info);
            }
            else if (info.Kind == "list" || finalized)
            {
                expectList = false;
                bool list = info.Kind == "list";
                // For example, a page showing period 3 when the month is 4 gives a PeriodMismatch
                // stage and an ERP-only grid.
                bool samePeriod = info.HasPeriod && info.PeriodYear == month.Year && info.PeriodMonth == month.Month;
                if (list)
                {
                    // Με άλλον μήνα στη σελίδα η σύγκριση δεν έχει νόημα: μόνο οι γραμμές του ERP.
                    ShowComparison(samePeriod ? info : null);
                }
                // When the page is only finalized and not a list, the comparison from the previous
                // read stays in place.
                Log.Info("FSA page read (" + info.Kind + "): " + (info.Entries ?? new FsaEntry[0]).Length + " entries, " + PendingCount + " pending, " + differences.Count + " differences.");
                if (finalized)
                    SetStage(FsaStage.Finalized, "Το έντυπο του ΦΣΑ για τον μήνα " + month + " έχει οριστικοποιηθεί" +
                        (string.IsNullOrEmpty(info.ErrorText) ? "" : " («" + info.ErrorText + "»)") + ". Δεν γίνονται πια αλλαγές από την εφαρμογή.");
                else if (list && !info.HasPeriod)
                    SetStage(FsaStage.PeriodMismatch, "Η σελίδα του ΦΣΑ δεν δείχνει μήνα υποβολής. Ανοίξτε στη σελίδα το έντυπο του μήνα " + month + ".");
                else if (list && !samePeriod)
                    SetStage(FsaStage.PeriodMismatch, "Το ΦΣΑ δείχνει το έντυπο του μήνα " + new ReferenceMonth(info.PeriodYear, info.PeriodMonth) +
                        ", ενώ τα τιμολόγια είναι του " + month + ". Επιλέξτε στη σελίδα τον σωστό μήνα ή γυρίστε πίσω και αλλάξτε μήνα.");
                else if (PendingCount == 0)
                    SetStage(FsaStage.AllDone, "Όλες οι εγγραφές του ERP (" + DoneCount + ") υπάρχουν στο ΦΣΑ με τα ίδια ποσά.");
                else
                    SetStage(FsaStage.Ready, PendingCount + " εγγραφές για καταχώριση στο ΦΣΑ, σύνολο " + Ui.Money(PendingTotal) + ".");
            }
            else if (Stage == FsaStage.Starting)
            {
                // Other pages, such as a create or edit form, prompt the user only while starting.
                // Otherwise the current stage stays.
                SetStage(FsaStage.NeedsLogin, "Ανοίξτε στη σελίδα τη λίστα «Έντυπο υποβολής» του μήνα " + month + ".");
            }
            if (finished)
            {
                Log.Info("FSA submission finished: " + FailedLines.Count + " failed, " + PendingCount + " pending.");
                // Raised after the stage is set, so handlers see the final stage, counts and
                // FailedLines.
                SubmissionFinished?.Invoke(this, EventArgs.Empty);
            }
        }

        /// <summary>Στη σελίδα σύνδεσης: αυτόματη σύνδεση μία φορά όταν το επιτρέπουν οι ρυθμίσεις, αλλιώς ο χρήστης.</summary>
        private void Login(FsaPageInfo info)
        {
            // After a login the site may land elsewhere, and this allows one return to the list.
            expectList = true;
            // Automatic sign-in runs at most once per Open. If it fails, the page comes back to
            // this method and the user is asked instead.
            if (!loginTried && settings.FsaAutoLogin && !string.IsNullOrEmpty(settings.FsaEmail) && !string.IsNullOrEmpty(settings.FsaPassword))
            {
                loginTried = true;
                Log.Info("Signing in to the FSA platform automatically" + (settings.FsaAcceptTerms ? ", accepting the terms." : "."));
                SetStage(FsaStage.Starting, "Σύνδεση στο ΦΣΑ ως " + settings.FsaEmail + "…");
                // The result is not awaited. The outcome arrives as the next navigation, and
                // Forget only logs errors.
                Forget(web.CoreWebView2.ExecuteScriptAsync("tordaFsa.login(" + Json.Quote(settings.FsaEmail) + "," +
                    Json.Quote(settings.FsaPassword) + "," + (settings.FsaAcceptTerms ? "true" : "false") + ")"));
                return;
            }
            SetStage(FsaStage.NeedsLogin, string.IsNullOrEmpty(info.ErrorText)
                ? "Συνδεθείτε στη σελίδα του ΦΣΑ με το email και τον κωδικό σας" + (info.AcceptTermsPresent ? " και αποδεχθείτε τους όρους χρήσης" : "") +
                  ". Η εφαρμογή συνεχίζει μόλις ανοίξει η λίστα του μήνα."
                : "Η σύνδεση στο ΦΣΑ απέτυχε: «" + info.ErrorText + "» Συνδεθείτε στη σελίδα" +
                  (loginTried ? " ή διορθώστε τα στοιχεία σύνδεσης στις Ρυθμίσεις." : "."));
        }

        private void OnWebMessage(object sender, CoreWebView2WebMessageReceivedEventArgs e)
        {
            FsaMessage m;
            try
            {
                m = Json.Parse<FsaMessage>(e.WebMessageAsJson);
            }
            catch (Exception ex)
            {
                Log.Warn("Unreadable message from the FSA page.", ex);
                return;
            }
            // Messages that arrive outside a submission, or after a navigation has ended it, are
            // dropped.
            if (!scriptRunning)
            {
                return;
            }
            if (m.Type == "progress")
            {
                ProgressDone = m.Done;
                ProgressTotal = m.Total;
                // The row is looked up only to add its name to the progress text.
                Row row = rows.FirstOrDefault(r => r.Code == m.Code);
                ProgressText = "κωδ. " + m.Code + (row == null || string.IsNullOrEmpty(row.Name) ? "" : " " + row.Name);
                SetStage(FsaStage.Submitting, "Καταχώριση " + m.Done + " από " + m.Total + " στο ΦΣΑ (" + ProgressText + ")…");
                ProgressChanged?.Invoke(this, EventArgs.Empty);
            }
            else if (m.Type == "done")
            {
                // Only failures are recorded. Each one is kept on its row, so ShowComparison still
                // shows it after the list is re-read.
                foreach (FsaSaveResult r in m.Results ?? new FsaSaveResult[0])
                {
                    Row row = rows.FirstOrDefault(x => x.Code == r.Code);
                    if (r.Ok) continue;
                    if (row != null) row.Failure = r.Error;
                    FailedLines.Add("Κωδ. " + r.Code + (row == null || string.IsNullOrEmpty(row.Name) ? "" : " (" + row.Name + ")") + ": " + r.Error);
                }
                if (m.Fatal && !string.IsNullOrEmpty(m.Error))
                {
                    FailedLines.Add(m.Error);
                }
                Log.Info("FSA script finished: " + m.Done + " of " + m.Total + " saved" + (m.Cancelled ? ", cancelled" : "") + (m.Fatal ? ", stopped: " + m.Error : "") + ".");
                ProgressText = m.Cancelled ? "διακόπηκε" : "έλεγχος της λίστας";
                ProgressChanged?.Invoke(this, EventArgs.Empty);
                EndScript();
            }
        }

        /// <summary>Το script τελείωσε: η λίστα διαβάζεται ξανά και μετά τελειώνει η καταχώριση.</summary>
        private void EndScript()
        {
            // Cleared before Navigate, because NavigationStarting cancels any navigation while the
            // script runs.
            scriptRunning = false;
            finishing = true;
            SetStage(FsaStage.Submitting, "Έλεγχος της λίστας του ΦΣΑ…");
            web.CoreWebView2.Navigate(profile.ListUrl);
        }

        private void ShowComparison(FsaPageInfo info)
        {
            differences.Clear();
            // Without page data the comparison is made against an empty page into a discarded
            // list. Every ERP line then looks missing, but no difference is reported and nothing
            // counts as pending.
            List<Row> fresh = Compare(lines, info ?? new FsaPageInfo(), info == null ? new List<string>() : differences);
            foreach (Row r in fresh)
            {
                // Failures from the last submission survive the re-read, matched by code.
                r.Failure = rows.FirstOrDefault(x => x.Code == r.Code)?.Failure;
            }
            rows = fresh;
            List<Row> pending = info == null ? new List<Row>() : rows.Where(r => r.Pending).ToList();
            PendingCount = pending.Count;
            PendingTotal = pending.Sum(r => Cents(r.Line.Amount));
            DoneCount = rows.Count(r => r.Same);

            grid.Rows.Clear();
            foreach (Row r in rows)
            {
                // A failure takes precedence over every other state. Without page data the state
                // is left blank.
                string state = r.Failure != null ? "✖ " + r.Failure
                    : info == null ? ""
                    : r.Same ? "✔ ίδιο"
                    : r.Line == null ? "μόνο στο ΦΣΑ"
                    : r.SiteCount > 1 ? "διπλή εγγραφή"
                    : r.SiteCount == 0 ? "νέα εγγραφή" : "αλλαγή ποσού";
                int i = grid.Rows.Add(r.Code, r.Name, r.Line == null ? "" : Ui.Money(r.Line.Amount), r.SiteCount == 0 ? "" : Money(r.Site), state);
                grid.Rows[i].DefaultCellStyle.BackColor = info == null ? SystemColors.Window
                    : r.Same ? SameBack : r.Pending && r.Failure == null ? Ui.Highlight : WrongBack;
            }
            // The page's own total is used when it reports one. Otherwise the row sums are added,
            // with null site amounts counted as zero.
            decimal siteTotal = info?.SiteTotal ?? rows.Sum(r => r.Site ?? 0);
            summary.Text = "ERP: " + LineCount + " εγγραφές, σύνολο " + Ui.Money(ErpTotal) + " €" +
                (info == null ? "" :
                    "\nΦΣΑ: " + rows.Sum(r => r.SiteCount) + " εγγραφές, σύνολο " + Ui.Money(siteTotal) + " €" +
                    (info.SiteCodeSum == null ? "" : ", άθροισμα κωδικών " + info.SiteCodeSum) +
                    "\nΓια καταχώριση: " + PendingCount + (PendingCount == 0 ? "" : ", σύνολο " + Ui.Money(PendingTotal) + " €") +
                    (differences.Count == 0 ? "\n✔ Το ΦΣΑ συμφωνεί με το ERP." : "\n\nΔιαφορές:\n• " + string.Join("\n• ", differences))).Replace("\n", Environment.NewLine);
        }

        private void SetStage(FsaStage stage, string text)
        {
            // Only a change of stage is logged, but listeners are notified every time so that new
            // text is shown.
            if (stage != Stage)
            {
                Log.Info("FSA stage: " + stage);
            }
            Stage = stage;
            StageText = text;
            StageChanged?.Invoke(this, EventArgs.Empty);
        }

        private static string ScriptOptions(FsaProfile p)
        {
            string options = p.ScriptOptionsJson();
            // Requires the profile's JSON to end with the object's closing brace. It drops that
            // last character and appends the page paths and the selector: {"a":1} becomes
            // {"a":1,"listPath":…}.
            return options.Substring(0, options.Length - 1) +
                ",\"listPath\":" + Json.Quote(p.ListPath) +
                ",\"loginPath\":" + Json.Quote(p.LoginPathFragment) +
                ",\"finalizePath\":" + Json.Quote(p.FinalizePathFragment) +
                ",\"submitSelector\":" + Json.Quote(p.SubmitSelector) + "}";
        }

        private static decimal Cents(decimal amount)
        {
            // Rounds half away from zero: 2.345 becomes 2.35, and −2.345 becomes −2.35.
            return Math.Round(amount, 2, MidpointRounding.AwayFromZero);
        }

        private static string Money(decimal? amount)
        {
            // Shows "?" for a site amount that could not be read.
            return amount == null ? "?" : Ui.Money(amount.Value);
        }

        /// <summary>
        /// The task is started and not awaited. Its exception is logged instead of going
        /// unobserved.
        /// </summary>
        private static async void Forget(Task task)
        {
            try
            {
                await task;
            }
            catch (Exception ex)
            {
                Log.Warn("A script in the FSA page failed.", ex);
            }
        }
    }
}
