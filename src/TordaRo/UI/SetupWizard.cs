/*
 * Runs a five-page setup wizard that picks the pharmacy ERP provider, finds and tests the SQL
 * Server that holds its database, collects the platform login, and then saves everything to the
 * shared settings. Server edits go to a clone of the ERP settings, and Finish copies them back
 * field by field, so closing early leaves the saved connection alone. The server page works as a
 * small state machine: searching, searchedOnce, serverConfirmed and serverState decide which
 * status card and recovery actions appear, and UpdateButtons enables Next only once a server has
 * been accepted. Discovery and probing run on the thread pool through Task.Run, and their results
 * come back on the UI thread, where Evaluate passes them to Accept or SetState. The closing token
 * is cancelled when the form closes, so probes still in flight receive cancellation.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    /// <summary>
    /// First-run / re-configuration wizard. It hides every parameter from the user:
    /// the ERP provider is chosen from a list (only the implemented ones can be used),
    /// the ERP connection is searched automatically.
    /// </summary>
    internal sealed class SetupWizard : Form
    {
        /// <summary>
        /// Page titles. The length of this array sets how many step labels and page panels exist,
        /// and each index matches one of the page constants below.
        /// </summary>
        private static readonly string[] PageNames = { "Καλώς ήρθατε", "Πρόγραμμα φαρμακείου", "Σύνδεση με το ERP", "Πλατφόρμα ΦΣΑ", "Ολοκλήρωση" };

        /// <summary>
        /// Indices into PageNames and pages. ShowPage clamps any index to the range
        /// WelcomePage..DonePage, and NextAsync moves forward by exactly one.
        /// </summary>
        private const int WelcomePage = 0, ErpPage = 1, ServerPage = 2, FsaPage = 3, DonePage = 4;

        // Status appearance for the server page.
        private static readonly Color Info = Color.FromArgb(0xE3, 0xF0, 0xFC);
        /// <summary>
        /// Card backgrounds: Good is used by ShowFound, Warn for the recoverable admin and
        /// SQL-login states, and Bad for NotFound, wrong login, missing database and unreachable.
        /// </summary>
        private static readonly Color Good = Color.FromArgb(0xE2, 0xF4, 0xE4);
        private static readonly Color Warn = Color.FromArgb(0xFF, 0xF3, 0xCD);
        private static readonly Color Bad = Color.FromArgb(0xFC, 0xE4, 0xE4);

        /// <summary>
        /// Wraps a provider so the combo box shows its DisplayName through ToString, while
        /// SelectedProvider casts the item back to reach the provider.
        /// </summary>
        private sealed class ErpItem
        {
            public ErpItem(IErpProvider provider) { Provider = provider; }
            public IErpProvider Provider { get; }
            public override string ToString() { return Provider.DisplayName; }
        }

        /// <summary>
        /// Outcome of the latest attempt on the server page. Searching marks work in progress and
        /// lets EnterServerPage search again. Found is set only by ShowFound, and the other values
        /// by SetState or ChooseFromFound.
        /// </summary>
        private enum ServerState { Searching, Found, NotFound, NeedsAdmin, NeedsSqlLogin, WrongSqlLogin, NoDatabase, Unreachable }

        /// <summary>
        /// The live settings object, written by RestartElevated and Finish. The erp field below is
        /// a clone that Accept fills in.
        /// </summary>
        private readonly AppSettings settings;
        private readonly ErpConnectionSettings erp;
        /// <summary>
        /// True only when the wizard is built with a start page above zero while the process is
        /// already elevated, which is how it comes back after RestartElevated.
        /// </summary>
        private readonly bool resumedElevated;
        private int page;
        /// <summary>
        /// Login used for the probe whose several matches are kept in choices. ChooseFromFound
        /// hands it to Accept with the server the user picks.
        /// </summary>
        private ErpConnectionSettings choicesLogin;
        private ServerState serverState;
        /// <summary>
        /// Re-entry guard. Each connect method returns at once while it is true. SetSearching sets
        /// it, and Accept and every finally block clear it.
        /// </summary>
        private bool searching;
        /// <summary>
        /// Set by every search or connect attempt. The ERP combo's change handler clears it so the
        /// server page searches again for the new provider.
        /// </summary>
        private bool searchedOnce;
        /// <summary>
        /// True when erp holds a connection the user can continue with. It starts from
        /// settings.Erp.IsConfigured, and Next stays disabled on the server page while it is false.
        /// </summary>
        private bool serverConfirmed;
        /// <summary>
        /// Whether the accepted server was reported as local. NeedsAdminAlways reads it.
        /// </summary>
        private bool acceptedLocalServer;

        private Panel host;
        /// <summary>
        /// Both arrays are indexed by the page constants, with one entry per PageNames item.
        /// </summary>
        private readonly Label[] stepLabels = new Label[PageNames.Length];
        private readonly Panel[] pages = new Panel[PageNames.Length];
        private readonly Button btnBack = Ui.Button("◀ Πίσω"), btnNext = Ui.Button("Επόμενο ▶"), btnCancel = Ui.Button("Ακύρωση");
        /// <summary>
        /// Cancelled on FormClosed. Its token is passed to the discovery and probe calls.
        /// </summary>
        private readonly CancellationTokenSource closing = new CancellationTokenSource();

        private readonly ComboBox cboErp = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Width = 340, Font = new Font("Segoe UI", 11F) };

        // Server page: status card + recovery actions
        private readonly Panel card = new Panel { AutoSize = true, Padding = new Padding(14, 12, 14, 12), Margin = new Padding(3, 3, 3, 10), MinimumSize = new Size(660, 0) };
        private readonly Label lblCardIcon = new Label { AutoSize = true, Font = new Font("Segoe UI", 22F), Margin = new Padding(0, 0, 10, 0) };
        private readonly Label lblCardTitle = new Label { AutoSize = true, Font = new Font("Segoe UI", 13F, FontStyle.Bold), MaximumSize = new Size(580, 0) };
        private readonly Label lblCardText = new Label { AutoSize = true, Font = new Font("Segoe UI", 10.5F), MaximumSize = new Size(580, 0), Margin = new Padding(0, 6, 0, 0) };
        /// <summary>
        /// Marquee bar that is visible only while SetCard is called with progress set, which is the
        /// searching state.
        /// </summary>
        private readonly ProgressBar cardProgress = new ProgressBar { Style = ProgressBarStyle.Marquee, Width = 300, Height = 12, Margin = new Padding(0, 8, 0, 0) };
        private readonly Button btnRetry = Ui.Button("⟳ Αναζήτηση ξανά"), btnChoose = Ui.Button("Επιλογή server…");
        /// <summary>
        /// Distinct servers from the last probe that found the ERP database on more than one
        /// server. While this list is empty, ChooseFromFound does nothing.
        /// </summary>
        private List<DiscoveredServer> choices = new List<DiscoveredServer>();
        private readonly Button btnAdmin = Ui.Button("Επανεκκίνηση ως Διαχειριστής");
        private readonly LinkLabel lnkSql = new LinkLabel { Text = "Έχετε χρήστη και κωδικό SQL Server; Πατήστε εδώ.", AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
        /// <summary>
        /// Revealed either by lnkSql or by ShowActions with sqlOpen set.
        /// </summary>
        private readonly FlowLayoutPanel sqlPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        private readonly TextBox txtUser = new TextBox { Width = 160 }, txtPassword = new TextBox { Width = 160, UseSystemPasswordChar = true };
        private readonly Button btnSqlConnect = Ui.Button("Σύνδεση");
        private readonly LinkLabel lnkManual = new LinkLabel { Text = "Γνωρίζετε το όνομα του server; Πληκτρολογήστε το.", AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
        /// <summary>
        /// ShowActions always hides this panel; only the lnkManual click opens it.
        /// </summary>
        private readonly FlowLayoutPanel manualPanel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 6, 0, 0) };
        private readonly TextBox txtServer = new TextBox { Width = 240 };
        private readonly Button btnManualConnect = Ui.Button("Σύνδεση");
        private readonly LinkLabel lnkChange = new LinkLabel { Text = "Θέλετε άλλη σύνδεση; Πατήστε εδώ.", AutoSize = true, Margin = new Padding(3, 10, 3, 3) };
        private readonly LinkLabel lnkDetails = new LinkLabel { Text = "Λεπτομέρειες αναζήτησης", AutoSize = true, Margin = new Padding(3, 14, 3, 3) };
        /// <summary>
        /// Hidden until lnkDetails toggles it. ShowActions also hides it whenever the link itself
        /// is hidden.
        /// </summary>
        private readonly ListView details = new ListView { View = View.Details, FullRowSelect = true, GridLines = true, Width = 660, Height = 110, Visible = false };
        /// <summary>
        /// Instances from the last FindInstances call. ConnectWithSqlAsync probes them again
        /// without a new discovery, and ShowDetails lists the ones that were not probed.
        /// </summary>
        private List<SqlInstance> foundInstances = new List<SqlInstance>();

        private readonly TextBox txtEmail = new TextBox { Width = 320, Font = new Font("Segoe UI", 11F) };
        private readonly TextBox txtFsaPassword = new TextBox { Width = 240, UseSystemPasswordChar = true, Font = new Font("Segoe UI", 11F) };
        private readonly CheckBox chkShowPassword = new CheckBox { Text = "εμφάνιση", AutoSize = true, Margin = new Padding(6, 8, 3, 3) };
        private readonly CheckBox chkAutoLogin = new CheckBox { Text = "Αυτόματη σύνδεση στην πλατφόρμα ΦΣΑ", AutoSize = true, Checked = true };
        private readonly CheckBox chkAccept = new CheckBox { Text = "Έχω διαβάσει και αποδέχομαι τους όρους και την ενημέρωση για τα προσωπικά δεδομένα της πλατφόρμας ΦΣΑ\n(το σχετικό κουτάκι της σύνδεσης θα επιλέγεται αυτόματα)", AutoSize = true };
        private readonly Label lblSummary = new Label { AutoSize = true, Font = new Font("Segoe UI", 10.5F), MaximumSize = new Size(640, 0) };

        /// <summary>
        /// A startPage above zero, together with elevation, marks a resumed run. Every page panel
        /// must exist before LoadValues fills its controls and before ShowPage shows one of them.
        /// </summary>
        public SetupWizard(AppSettings settings, int startPage = 0)
        {
            this.settings = settings;
            // The clone is edited by Accept, so nothing reaches settings.Erp until Finish
            // succeeds.
            erp = settings.Erp.Clone();
            resumedElevated = startPage > 0 && Elevation.IsElevated;

            Text = "Οδηγός ρύθμισης — Έντυπο ΦΣΑ";
            Font = Ui.BaseFont;
            Width = 960;
            Height = 660;
            MinimumSize = new Size(860, 580);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            BuildChrome();
            pages[WelcomePage] = BuildWelcome();
            pages[ErpPage] = BuildErp();
            pages[ServerPage] = BuildServer();
            pages[FsaPage] = BuildFsa();
            pages[DonePage] = BuildDone();
            LoadValues();
            MaximizeBox = true;
            Ui.ScaleToScreen(this);
            Ui.FitToScreen(this);

            // Clamped twice, here and in ShowPage; for example, startPage 7 opens the Done page
            // (4). The form has no handle yet at this point, so the server search is started later
            // from OnShown.
            ShowPage(Math.Max(0, Math.Min(DonePage, startPage)));
            FormClosed += delegate { closing.Cancel(); };
        }

        /// <summary>
        /// Builds the step list, the content host and the button bar. Each page panel is later
        /// swapped into host.
        /// </summary>
        private void BuildChrome()
        {
            // Step list on the left side.
            var nav = new TableLayoutPanel { Dock = DockStyle.Left, Width = 210, Padding = new Padding(14, 20, 6, 6), BackColor = Color.FromArgb(0xF0, 0xF6, 0xF0), ColumnCount = 1 };
            nav.Controls.Add(new Label { Text = "Ρύθμιση", Font = Ui.TitleFont, AutoSize = true, Margin = new Padding(3, 0, 3, 14) });
            for (var i = 0; i < PageNames.Length; i++)
            {
                stepLabels[i] = new Label { Text = (i + 1) + ". " + PageNames[i], AutoSize = true, Margin = new Padding(3, 6, 3, 6), Font = Ui.BaseFont };
                nav.Controls.Add(stepLabels[i]);
            }

            host = new Panel { Dock = DockStyle.Fill, Padding = new Padding(24, 18, 24, 6) };

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(10), BackColor = Color.FromArgb(0xF5, 0xF5, 0xF5) };
            btnNext.Font = new Font("Segoe UI", 10.5F, FontStyle.Bold);
            btnNext.Height = 36;
            btnBack.Height = 36;
            btnCancel.Height = 36;
            // With right-to-left flow, Next ends up rightmost, followed by Back and then Cancel.
            buttons.Controls.AddRange(new Control[] { btnNext, btnBack, btnCancel });

            // The Fill control is added first so it takes the space left after the later-added
            // Left and Bottom bars are docked, which are docked before it.
            Controls.Add(host);
            Controls.Add(nav);
            Controls.Add(buttons);

            // The async handler lets NextAsync await without blocking the message loop.
            btnNext.Click += async delegate { await NextAsync(); };
            // Back is disabled on page 0 and while searching; ShowPage clamps the index in any
            // case.
            btnBack.Click += delegate { ShowPage(page - 1); };
            // Closing runs OnFormClosing, which may ask for confirmation and cancel the close.
            btnCancel.Click += delegate { Close(); };
        }

        // ---------- pages ----------

        private static Panel Page(string title, string tip, params Control[] controls)
        {
            // Builds one page as a scrollable single column: the title, an optional tip, then the
            // given controls. The panel starts hidden and ShowPage makes it visible when it is
            // placed in host.
            var layout = new TableLayoutPanel { Dock = DockStyle.Fill, ColumnCount = 1, AutoScroll = true };
            layout.Controls.Add(new Label { Text = title, Font = new Font("Segoe UI", 15F, FontStyle.Bold), AutoSize = true, Margin = new Padding(3, 0, 3, 10) });
            if (tip != null) layout.Controls.Add(Tip(tip));
            foreach (var c in controls) layout.Controls.Add(c);
            return new Panel { Dock = DockStyle.Fill, Visible = false, Controls = { layout } };
        }

        /// <summary>
        /// Tip box in the same light blue as the Info card colour, with text wrapped at 640 pixels.
        /// </summary>
        private static Control Tip(string text)
        {
            return new Panel
            {
                AutoSize = true,
                BackColor = Color.FromArgb(0xE3, 0xF0, 0xFC),
                Padding = new Padding(10, 8, 10, 8),
                Margin = new Padding(3, 3, 3, 12),
                Controls = { new Label { Text = "💡 " + text, AutoSize = true, MaximumSize = new Size(640, 0), Font = new Font("Segoe UI", 10F) } }
            };
        }

        /// <summary>
        /// Form row with a fixed 190-pixel label so fields on the same page line up. A null label
        /// leaves only the controls.
        /// </summary>
        private static Control Row(string label, params Control[] controls)
        {
            var panel = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 4, 0, 4) };
            if (label != null) panel.Controls.Add(new Label { Text = label, AutoSize = false, Width = 190, Height = 26, TextAlign = ContentAlignment.MiddleLeft, Font = Ui.BaseFont });
            panel.Controls.AddRange(controls);
            return panel;
        }

        /// <summary>Small label that sits next to a field in a manual-entry row.</summary>
        private static Label FieldLabel(string text, int leftMargin = 3)
        {
            return new Label { Text = text, AutoSize = true, Margin = new Padding(leftMargin, 7, 3, 3) };
        }

        /// <summary>
        /// Static welcome text with no inputs.
        /// </summary>
        private Panel BuildWelcome()
        {
            return Page("Καλώς ήρθατε στο Έντυπο ΦΣΑ",
                "Η εφαρμογή παίρνει κάθε μήνα τα τιμολόγια των ταμείων από το πρόγραμμα του φαρμακείου (ERP) και τα καταχωρεί στο «Έντυπο υποβολής» της πλατφόρμας του ΦΣΑ. Την οριστικοποίηση την κάνετε πάντα εσείς.",
                new Control[]
                {
                    new Label
                    {
                        Text =
                            "Ο οδηγός θα σας βοηθήσει να ρυθμίσετε σε λίγα λεπτά:\n\n" +
                            "   1.  ποιο πρόγραμμα φαρμακείου (ERP) χρησιμοποιείτε,\n" +
                            "   2.  τη σύνδεση με τον server του ERP (βρίσκεται αυτόματα),\n" +
                            "   3.  τα στοιχεία σύνδεσης στην πλατφόρμα ΦΣΑ.\n\n" +
                            "Θα χρειαστείτε:\n" +
                            "   •  ο υπολογιστής του server (όπου τρέχει το ERP) να είναι ανοιχτός,\n" +
                            "   •  το email και τον κωδικό με τα οποία μπαίνετε στο www.fsa-platforma.gr.",
                        AutoSize = true,
                        Font = new Font("Segoe UI", 10.5F)
                    }
                });
        }

        /// <summary>
        /// Fills the combo with every registered provider and, on a selection change, drops any
        /// confirmed server and the searched flag. This handler is attached before LoadValues sets
        /// the initial selection, so that first selection also fires it.
        /// </summary>
        private Panel BuildErp()
        {
            // Every provider is listed; only the implemented ones are accepted on "Next".
            foreach (var provider in ErpRegistry.All)
                cboErp.Items.Add(new ErpItem(provider));
            // Another ERP: its server is searched anew on the server page.
            cboErp.SelectedIndexChanged += delegate { serverConfirmed = false; searchedOnce = false; };

            return Page("Ποιο πρόγραμμα φαρμακείου χρησιμοποιείτε;",
                "Είναι το πρόγραμμα με το οποίο εκτελείτε συνταγές και εκδίδετε τα τιμολόγια των ταμείων. Υποστηρίζονται τα FARMAKON, Selvitor TWO, ΔΙΟΣΚΟΥΡΙΔΗΣ και PYLON· τα υπόλοιπα έρχονται σύντομα.",
                new Control[]
                {
                    Row("Πρόγραμμα (ERP):", cboErp)
                });
        }

        /// <summary>
        /// Lays out the status card (icon beside a column of title, text and progress bar) and one
        /// top-down column of recovery actions. ShowActions toggles each action's visibility to
        /// match the current state.
        /// </summary>
        private Panel BuildServer()
        {
            var statusText = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            statusText.Controls.AddRange(new Control[] { lblCardTitle, lblCardText, cardProgress });
            var statusRow = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Dock = DockStyle.Fill };
            statusRow.Controls.Add(lblCardIcon);
            statusRow.Controls.Add(statusText);
            card.Controls.Add(statusRow);

            btnRetry.Height = 34;
            btnChoose.Height = 38;
            btnChoose.Font = Ui.BoldFont;
            btnChoose.BackColor = Ui.Highlight;
            btnAdmin.Height = 38;
            btnAdmin.Font = Ui.BoldFont;
            btnAdmin.BackColor = Ui.Highlight;

            sqlPanel.Controls.AddRange(new Control[]
            {
                FieldLabel("Χρήστης SQL:"), txtUser,
                FieldLabel("Κωδικός SQL:", 12), txtPassword,
                btnSqlConnect
            });

            manualPanel.Controls.AddRange(new Control[]
            {
                FieldLabel("Server:"), txtServer, btnManualConnect
            });

            details.Columns.Add("Server", 210);
            details.Columns.Add("Διεύθυνση", 110);
            details.Columns.Add("Αποτέλεσμα", 330);

            var actions = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown, WrapContents = false, Margin = new Padding(0) };
            // The order of this array sets the vertical order of the actions on the page.
            actions.Controls.AddRange(new Control[] { btnChoose, btnAdmin, btnRetry, lnkSql, sqlPanel, lnkManual, manualPanel, lnkChange, lnkDetails, details });

            var page = Page("Σύνδεση με τον server του ERP",
                "Η εφαρμογή ψάχνει μόνη της τον server του ERP στο δίκτυο και συνδέεται με τα στοιχεία των Windows (μόνο για ανάγνωση). Συνήθως δεν χρειάζεται να κάνετε τίποτε: περιμένετε λίγα δευτερόλεπτα.",
                new Control[] { card, actions });

            // A manual retry runs the full automatic detection and shows the popup when it
            // succeeds.
            btnRetry.Click += async delegate { await AutoDetectAsync(popup: true); };
            btnChoose.Click += delegate { ChooseFromFound(); };
            btnAdmin.Click += delegate { RestartElevated(); };
            btnSqlConnect.Click += async delegate { await ConnectWithSqlAsync(); };
            btnManualConnect.Click += async delegate { await ConnectManualAsync(); };
            // The links open their panels directly, and the next ShowActions call decides again
            // whether they stay shown.
            lnkSql.LinkClicked += delegate { sqlPanel.Visible = true; txtUser.Focus(); };
            lnkManual.LinkClicked += delegate { manualPanel.Visible = true; txtServer.Focus(); };
            lnkChange.LinkClicked += delegate { ShowAlternatives(); };
            lnkDetails.LinkClicked += delegate { details.Visible = !details.Visible; };
            // Enter in the SQL password box starts the SQL connection, and the key is suppressed
            // so the text box does not process it.
            txtPassword.KeyDown += async delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await ConnectWithSqlAsync(); }
            };
            // Enter in the server-name box connects to the typed server in the same way.
            txtServer.KeyDown += async delegate (object s, KeyEventArgs e)
            {
                if (e.KeyCode == Keys.Return) { e.SuppressKeyPress = true; await ConnectManualAsync(); }
            };
            return page;
        }

        /// <summary>
        /// Platform credential page. The check box swaps the password mask, and the link opens the
        /// platform's login page in the default browser through the shell.
        /// </summary>
        private Panel BuildFsa()
        {
            chkShowPassword.CheckedChanged += delegate { txtFsaPassword.UseSystemPasswordChar = !chkShowPassword.Checked; };
            var link = new LinkLabel { Text = "Ανάγνωση των όρων στη σελίδα του ΦΣΑ", AutoSize = true, Margin = new Padding(24, 0, 3, 8) };
            link.LinkClicked += delegate { Process.Start(new ProcessStartInfo("https://www.fsa-platforma.gr/fsa/Account/Login") { UseShellExecute = true }); };

            return Page("Στοιχεία πλατφόρμας ΦΣΑ",
                "Είναι το email και ο κωδικός με τα οποία μπαίνετε στο www.fsa-platforma.gr. Ο «Κωδικός πλατφόρμας ΦΣΑ» είναι ο κωδικός πρόσβασης (password) της πλατφόρμας, όχι ο κωδικός μέλους ή ο αριθμός του φαρμακείου στον Σύλλογο.",
                new Control[]
                {
                    Row("Email πλατφόρμας ΦΣΑ:", txtEmail),
                    Row("Κωδικός πλατφόρμας ΦΣΑ:", txtFsaPassword, chkShowPassword),
                    chkAutoLogin,
                    chkAccept,
                    link,
                    Ui.Label("Ο κωδικός αποθηκεύεται κρυπτογραφημένος, μόνο για τον τρέχοντα χρήστη των Windows σε αυτόν τον υπολογιστή. Αν τα αφήσετε κενά, θα συνδέεστε μόνοι σας στη σελίδα του ΦΣΑ.", null, Ui.Muted)
                });
        }

        /// <summary>
        /// Final page. ShowPage refills lblSummary every time this page is shown.
        /// </summary>
        private Panel BuildDone()
        {
            return Page("Όλα έτοιμα!",
                "Κάθε μήνα: ① επιλέγετε τον μήνα και πατάτε «Ανάκτηση από το ERP» → ② ελέγχετε τα τιμολόγια → ③ πατάτε «Καταχώριση στο ΦΣΑ» → ④ ελέγχετε τη σελίδα του ΦΣΑ και κάνετε εσείς την ΟΡΙΣΤΙΚΟΠΟΙΗΣΗ.",
                new Control[] { lblSummary, Ui.Label("Μπορείτε να αλλάξετε τις ρυθμίσεις όποτε θέλετε από «Ρυθμίσεις» ή να ξανανοίξετε τον οδηγό από Αρχείο → Οδηγός αρχικής ρύθμισης.", null, Ui.Muted) });
        }

        // ---------- navigation ----------

        private void ShowPage(int index)
        {
            // Every navigation goes through here, so the page index always stays within
            // 0..DonePage.
            page = Math.Max(0, Math.Min(DonePage, index));
            // Only the current page panel is kept in host, and the previous one is simply removed.
            host.Controls.Clear();
            host.Controls.Add(pages[page]);
            pages[page].Visible = true;
            for (var i = 0; i < stepLabels.Length; i++)
            {
                stepLabels[i].Font = i == page ? Ui.BoldFont : Ui.BaseFont;
                // Earlier steps are green with a check mark, the current step is bold black, and
                // later steps are muted. For example, on page 2 the labels read "✔ …", "✔ …", then
                // a bold "3. …", then "4. …" and "5. …".
                stepLabels[i].ForeColor = i < page ? Ui.Ok : (i == page ? Color.Black : Ui.Muted);
                stepLabels[i].Text = (i < page ? "✔ " : (i + 1) + ". ") + PageNames[i];
            }
            // The summary is built from the current selections each time the Done page opens.
            if (page == DonePage) lblSummary.Text = Summary();
            UpdateButtons();
            // BeginInvoke inside EnterServerPage needs a window handle, so before the form is
            // shown this call is skipped and OnShown makes it instead.
            if (IsHandleCreated) EnterServerPage();
        }

        /// <summary>
        /// First display of the form. If the wizard starts on the server page, this is where the
        /// search begins.
        /// </summary>
        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            EnterServerPage();
        }

        /// <summary>Searches the server automatically when the page is opened the first time.</summary>
        private void EnterServerPage()
        {
            // Acts only on the server page when no search is running. It shows an already accepted
            // connection, except on an elevated resume with no search yet. It keeps the result of
            // an earlier search. In any other case it queues AutoDetectAsync through BeginInvoke
            // so the page is drawn before the search starts.
            if (page != ServerPage || searching)
                return;
            // A connection is already set: show it, unless the wizard came back elevated and has not searched yet.
            if (serverConfirmed && (!resumedElevated || searchedOnce))
            {
                // With current set (no search yet in this session), the card says the connection
                // is already configured instead of "found".
                ShowFound(popup: false, current: !searchedOnce);
                return;
            }
            // Revisiting the page after a search: keep its result, don't search again.
            if (searchedOnce && serverState != ServerState.Searching)
                return;
            // Searching takes a few seconds — start it as soon as the page is shown.
            BeginInvoke(new Action(async () => await AutoDetectAsync(popup: true)));
        }

        /// <summary>
        /// Called after every state change. While searching, both Back and Next are disabled, and
        /// on the server page Next also waits for serverConfirmed.
        /// </summary>
        private void UpdateButtons()
        {
            btnBack.Enabled = page > 0 && !searching;
            btnNext.Text = page == DonePage ? "✔ Ολοκλήρωση" : "Επόμενο ▶";
            btnNext.Enabled = !searching && (page != ServerPage || serverConfirmed);
            // While no server is accepted there is no default button, so Enter is left to the text
            // boxes' own KeyDown handlers.
            AcceptButton = page == ServerPage && !serverConfirmed ? (IButtonControl)null : btnNext;
        }

        /// <summary>
        /// Validates the current page before moving on: the ERP page rejects providers that are not
        /// implemented, the server page needs a confirmed server, and the Done page saves and
        /// closes instead of advancing.
        /// </summary>
        private async Task NextAsync()
        {
            switch (page)
            {
                case ErpPage:
                    if (!SelectedProvider.IsImplemented)
                    {
                        Ui.Info(this, "Το " + SelectedProvider.DisplayName + " δεν υποστηρίζεται ακόμη.");
                        return;
                    }
                    break;
                case ServerPage:
                    if (!serverConfirmed)
                        return;
                    break;
                case DonePage:
                    Finish();
                    return;
            }
            // The page switch runs as a continuation after the yield, once the Click handler has
            // returned control to the message loop.
            await Task.Yield();
            ShowPage(page + 1);
        }

        // ---------- server connection ----------

        private IErpProvider SelectedProvider
        {
            // LoadValues always selects an item (falling back to the first one), so this cast
            // reads the current provider.
            get { return ((ErpItem)cboErp.SelectedItem).Provider; }
        }

        private bool IsErpInstance(SqlInstance i)
        {
            // An instance counts as the ERP's when its instance name matches one of the provider's
            // known names, ignoring case.
            return SelectedProvider.KnownInstanceNames.Any(n => string.Equals(n, i.InstanceName, StringComparison.OrdinalIgnoreCase));
        }

        private string InstanceNames
        {
            // Quoted list for messages; for example, the known names A and B give «A», «B».
            get { return "«" + string.Join("», «", SelectedProvider.KnownInstanceNames) + "»"; }
        }

        /// <summary>
        /// Two steps: discover SQL Server instances, then probe them with the Windows login for the
        /// provider's database. The popup flag is passed through to Evaluate so a success can be
        /// announced in a dialog.
        /// </summary>
        private async Task AutoDetectAsync(bool popup)
        {
            if (searching)
                return;
            // Any existing confirmation is dropped as soon as a new search begins, so Next is
            // disabled until it finishes.
            searchedOnce = true;
            serverConfirmed = false;
            SetSearching("Αναζήτηση του server του ERP…",
                "Η εφαρμογή ψάχνει τον SQL Server " + InstanceNames + " σε αυτόν τον υπολογιστή και στο δίκτυο και δοκιμάζει σύνδεση με τα στοιχεία των Windows. Περιμένετε λίγα δευτερόλεπτα.");
            try
            {
                try
                {
                    // Step 1: find the instances.
                    foundInstances = await Task.Run(() => SqlServerDiscovery.FindInstances(null, closing.Token));
                    // With no instances at all, the details list is cleared and the card shows
                    // NotFound.
                    if (foundInstances.Count == 0)
                    {
                        ShowDetails(new List<DiscoveredServer>());
                        SetState(ServerState.NotFound);
                        return;
                    }

                    // Step 2: look for the ERP database on the instances with the Windows login.
                    var windows = new ErpConnectionSettings { WindowsAuthentication = true, ConnectTimeoutSeconds = 15 };
                    // Windows login with a 15-second connect timeout, applied to every found
                    // instance.
                    var results = await Task.Run(() => SqlServerDiscovery.ProbeErpFirst(foundInstances, windows, SelectedProvider, cancellation: closing.Token));
                    Evaluate(results, windows, popup);
                }
                catch (Exception ex) when (!(ex is OperationCanceledException))
                {
                    // Cancellation from the closing token is excluded, so it is not turned into an
                    // error card; the finally block still clears searching.
                    Log.Error("Automatic server search failed.", ex);
                    SetState(ServerState.Unreachable, ex.Message);
                }
            }
            finally
            {
                // Runs on every path, including early returns and Accept, so the buttons are
                // always re-enabled.
                searching = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Probes the previously found instances with a typed SQL login. It needs both a user and a
        /// password. When the manual panel is open with a server name, the work goes to
        /// ConnectManualAsync instead, and with no found instances it reports NotFound without
        /// searching again.
        /// </summary>
        private async Task ConnectWithSqlAsync()
        {
            if (searching)
                return;
            if (txtUser.Text.Trim().Length == 0 || txtPassword.Text.Length == 0)
            {
                Ui.Info(this, "Συμπληρώστε τον χρήστη και τον κωδικό SQL Server (θα σας τα δώσει ο τεχνικός του ERP).");
                return;
            }
            var login = new ErpConnectionSettings { WindowsAuthentication = false, User = txtUser.Text.Trim(), ConnectTimeoutSeconds = 15 };
            login.Password = txtPassword.Text;

            // If a server name was typed, connect to it directly.
            if (manualPanel.Visible && txtServer.Text.Trim().Length > 0)
            {
                // ConnectManualAsync reads the user and password text boxes itself.
                await ConnectManualAsync();
                return;
            }
            if (foundInstances.Count == 0)
            {
                SetState(ServerState.NotFound);
                return;
            }
            // Marks that a search happened, so EnterServerPage keeps this result on a later visit.
            searchedOnce = true;
            SetSearching("Σύνδεση με τον χρήστη SQL «" + login.User + "»…", "Περιμένετε λίγα δευτερόλεπτα.");
            try
            {
                var results = await Task.Run(() => SqlServerDiscovery.ProbeErpFirst(foundInstances, login, SelectedProvider, cancellation: closing.Token));
                Evaluate(results, login, popup: true);
            }
            catch (Exception ex)
            {
                Log.Error("SQL login connection failed.", ex);
                SetState(ServerState.Unreachable, ex.Message);
            }
            finally
            {
                searching = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Connects straight to a typed server name and lists the provider's databases there. A SQL
        /// login is used when a user name is filled in; otherwise the Windows login is used.
        /// </summary>
        private async Task ConnectManualAsync()
        {
            if (searching)
                return;
            var server = txtServer.Text.Trim();
            if (server.Length == 0)
            {
                // The example name uses the provider's first known instance name after "SERVER\".
                Ui.Info(this, "Πληκτρολογήστε το όνομα του server, π.χ. SERVER\\" + SelectedProvider.KnownInstanceNames.FirstOrDefault() + ".");
                return;
            }
            var useSql = txtUser.Text.Trim().Length > 0;
            var login = new ErpConnectionSettings { Server = server, WindowsAuthentication = !useSql, User = txtUser.Text.Trim(), ConnectTimeoutSeconds = 15 };
            if (useSql)
                login.Password = txtPassword.Text;
            searchedOnce = true;
            SetSearching("Σύνδεση με τον server «" + server + "»…", "Περιμένετε λίγα δευτερόλεπτα.");
            try
            {
                // When several databases match, the first one in the returned list is accepted.
                var dbs = await Task.Run(() => SqlServerDiscovery.ListErpDatabases(login, SelectedProvider));
                if (dbs.Count == 0)
                {
                    SetState(ServerState.NoDatabase);
                    return;
                }
                Accept(server, dbs[0].Name, login, isLocal: SqlErp.IsLocalServer(server), popup: true);
            }
            catch (ErpException ex)
            {
                // SQL Server errors 18456 and 18452 are login failures. The elevation hint is
                // checked first. A refused login means wrong credentials when a SQL login was
                // used, and means a SQL login is needed when the Windows login was used.
                var sql = ex.InnerException as System.Data.SqlClient.SqlException;
                var wrongLogin = sql != null && (sql.Number == 18456 || sql.Number == 18452);
                if (ex.SuggestElevation)
                    SetState(ServerState.NeedsAdmin);
                else if (wrongLogin)
                    SetState(useSql ? ServerState.WrongSqlLogin : ServerState.NeedsSqlLogin);
                else
                    SetState(ServerState.Unreachable, ex.Message);
            }
            catch (Exception ex)
            {
                Log.Error("Manual server connection failed.", ex);
                SetState(ServerState.Unreachable, ex.Message);
            }
            finally
            {
                searching = false;
                UpdateButtons();
            }
        }

        /// <summary>
        /// Turns probe results into one outcome. A single distinct server is accepted, several are
        /// stored for the chooser dialog, and no server at all leads to a failure state with this
        /// priority: elevation needed, login refused, reached but no database, unreachable.
        /// </summary>
        private void Evaluate(List<DiscoveredServer> results, ErpConnectionSettings login, bool popup)
        {
            ShowDetails(results);
            var all = ChooseServerDialog.Distinct(results);
            if (all.Count == 1)
            {
                Accept(all[0].DataSource, all[0].Database, login, isLocal: all[0].Instance.IsLocal, popup: popup);
            }
            else if (all.Count > 1)
            {
                choices = all;
                choicesLogin = login;
                ChooseFromFound();
            }
            else
            {
                // The diagnosis looks only at instances with the ERP's name when any exist. For
                // example, if instance X (ERP name, login refused) and instance Y (another
                // program, unreachable) were probed, only X counts, giving NeedsSqlLogin under the
                // Windows login.
                var erpInstances = results.Any(r => r.IsErpInstance) ? results.Where(r => r.IsErpInstance).ToList() : results;
                if (erpInstances.Any(r => r.SuggestElevation))
                    SetState(ServerState.NeedsAdmin);
                else if (erpInstances.Any(r => r.LoginRefused))
                    SetState(login.WindowsAuthentication ? ServerState.NeedsSqlLogin : ServerState.WrongSqlLogin);
                else if (erpInstances.Any(r => r.DataSource != null))
                    SetState(ServerState.NoDatabase);
                else
                    SetState(ServerState.Unreachable, erpInstances.FirstOrDefault(r => r.Error != null)?.Error);
            }
        }

        /// <summary>
        /// Shows the chooser for the stored servers. Cancelling leaves an informational card with
        /// the Choose button still visible so the dialog can be opened again, and it sets
        /// serverState directly to keep this card rather than SetState's NotFound text.
        /// </summary>
        private void ChooseFromFound()
        {
            if (choices.Count == 0)
                return;
            var choice = ChooseServerDialog.Choose(this, SelectedProvider.DisplayName, choices);
            if (choice != null)
            {
                Accept(choice.DataSource, choice.Database, choicesLogin, isLocal: choice.Instance.IsLocal, popup: false);
            }
            else
            {
                serverState = ServerState.NotFound;
                serverConfirmed = false;
                SetCard(Info, "ℹ", "Βρέθηκαν " + choices.Count + " server",
                    "Βρέθηκε βάση του " + SelectedProvider.DisplayName + " σε περισσότερους από έναν server. Πατήστε «Επιλογή server…» και διαλέξτε αυτόν στον οποίο δουλεύει το ERP του φαρμακείου.");
                ShowActions(retry: true, manual: true, choose: true);
                UpdateButtons();
            }
        }

        /// <summary>
        /// Writes the accepted server into the clone only. For the Windows login, the user and the
        /// protected password are cleared. searching is reset here as well as in the callers'
        /// finally blocks.
        /// </summary>
        private void Accept(string dataSource, string database, ErpConnectionSettings login, bool isLocal, bool popup)
        {
            erp.Server = dataSource;
            erp.Database = database;
            erp.WindowsAuthentication = login.WindowsAuthentication;
            erp.User = login.WindowsAuthentication ? null : login.User;
            // Only the protected form of the password is copied into the clone.
            erp.PasswordProtected = login.WindowsAuthentication ? null : login.PasswordProtected;
            acceptedLocalServer = isLocal;
            serverConfirmed = true;
            searching = false;
            ShowFound(popup: popup, current: false);
        }

        /// <summary>
        /// Marks the state as Found and shows the server, database and login kind. The only action
        /// left is the Change link. With popup set, an extra dialog confirms the automatic setup.
        /// </summary>
        private void ShowFound(bool popup, bool current)
        {
            serverState = ServerState.Found;
            var account = erp.WindowsAuthentication ? "στοιχεία των Windows" : "χρήστης SQL «" + erp.User + "»";
            SetCard(Good, "✔",
                current ? "Η σύνδεση με τον server είναι ήδη ρυθμισμένη" : "Ο server βρέθηκε!",
                "Server: " + erp.Server + "\nΒάση δεδομένων: " + erp.Database + "\nΣύνδεση: " + account + "\n\nΠατήστε «Επόμενο» για να συνεχίσετε.");
            ShowActions(change: true);
            UpdateButtons();
            if (popup)
                AskDialog.Ask(this, "Ο server βρέθηκε", "✔ Βρέθηκε ο server του " + SelectedProvider.DisplayName + " και η σύνδεση ρυθμίστηκε αυτόματα.\n\nServer: " + erp.Server + "\nΒάση δεδομένων: " + erp.Database + "\n\nΠατήστε «Επόμενο» για να συνεχίσετε.", "Εντάξει");
            btnNext.Focus();
        }

        /// <summary>
        /// Shows the progress card, hides every action (ShowActions with no arguments), and
        /// disables Back and Next until the attempt ends.
        /// </summary>
        private void SetSearching(string title, string text)
        {
            searching = true;
            serverState = ServerState.Searching;
            SetCard(Info, "⏳", title, text, progress: true);
            ShowActions();
            UpdateButtons();
        }

        /// <summary>
        /// Maps each failure state to a card and a set of recovery actions, and always clears
        /// serverConfirmed. Any state not listed, including Unreachable, falls to the default case,
        /// which appends the error detail when there is one.
        /// </summary>
        private void SetState(ServerState state, string detail = null)
        {
            serverState = state;
            serverConfirmed = false;
            switch (state)
            {
                case ServerState.NotFound:
                    SetCard(Bad, "✖", "Δεν βρέθηκε ο server του ERP",
                        "Δεν βρέθηκε SQL Server " + InstanceNames + " σε αυτόν τον υπολογιστή ή στο δίκτυο.\n\n" +
                        "• Βεβαιωθείτε ότι ο υπολογιστής του server (όπου τρέχει το ERP) είναι ανοιχτός και ότι ο υπολογιστής αυτός είναι συνδεδεμένος στο ίδιο δίκτυο, και πατήστε «Αναζήτηση ξανά».\n" +
                        "• Αν γνωρίζετε το όνομα του server, πληκτρολογήστε το παρακάτω.");
                    ShowActions(retry: true, manual: true);
                    break;
                case ServerState.NeedsAdmin:
                    SetCard(Warn, "⚠", "Χρειάζεται εκτέλεση ως Διαχειριστής",
                        "Ο server βρέθηκε σε αυτόν τον υπολογιστή, αλλά δέχεται σύνδεση με τα στοιχεία των Windows μόνο όταν η εφαρμογή τρέχει ως Διαχειριστής. Πατήστε «Επανεκκίνηση ως Διαχειριστής» και απαντήστε «Ναι» στο μήνυμα των Windows: ο οδηγός θα συνεχίσει από αυτό το σημείο.");
                    // ShowActions hides the admin button when the process is already elevated, so
                    // it appears only in a non-elevated run.
                    ShowActions(admin: true, sql: true);
                    break;
                case ServerState.NeedsSqlLogin:
                    SetCard(Warn, "🔑", "Ο server βρέθηκε, αλλά χρειάζεται κωδικός",
                        "Ο server του ERP βρέθηκε, αλλά δεν δέχεται σύνδεση με τα στοιχεία των Windows από αυτόν τον υπολογιστή.\n\n" +
                        "Συμπληρώστε τον χρήστη και τον κωδικό SQL Server (θα σας τα δώσει ο τεχνικός του ERP) και πατήστε «Σύνδεση».");
                    // sqlOpen opens the credential panel directly and hides its link.
                    ShowActions(retry: true, sqlOpen: true);
                    txtUser.Focus();
                    break;
                case ServerState.WrongSqlLogin:
                    SetCard(Bad, "✖", "Λάθος χρήστης ή κωδικός SQL",
                        "Ο server δεν δέχτηκε τον χρήστη και τον κωδικό SQL. Ελέγξτε τα (κεφαλαία/πεζά μετράνε) και πατήστε ξανά «Σύνδεση».");
                    ShowActions(retry: true, sqlOpen: true);
                    txtPassword.Focus();
                    break;
                case ServerState.NoDatabase:
                    SetCard(Bad, "✖", "Δεν βρέθηκε η βάση του " + SelectedProvider.DisplayName,
                        "Η σύνδεση με τον server πέτυχε, αλλά δεν βρέθηκε βάση δεδομένων του " + SelectedProvider.DisplayName + " ή ο χρήστης δεν έχει δικαίωμα να τη δει. Επικοινωνήστε με τον τεχνικό του ERP.");
                    ShowActions(retry: true, sql: true, manual: true);
                    break;
                default:
                    SetCard(Bad, "✖", "Ο server δεν απαντά",
                        "Ο server βρέθηκε αλλά η σύνδεση δεν ολοκληρώθηκε" + (string.IsNullOrEmpty(detail) ? "." : ":\n" + detail) +
                        "\n\nΠεριμένετε λίγο και πατήστε «Αναζήτηση ξανά». Αν συνεχίζεται, επικοινωνήστε με τον τεχνικό του ERP.");
                    ShowActions(retry: true, sql: true, manual: true);
                    break;
            }
            UpdateButtons();
        }

        /// <summary>
        /// Drops the confirmation but keeps the values in erp. Next stays disabled until another
        /// attempt is accepted.
        /// </summary>
        private void ShowAlternatives()
        {
            serverConfirmed = false;
            SetCard(Info, "ℹ", "Αλλαγή σύνδεσης", "Πατήστε «Αναζήτηση ξανά» για νέα αυτόματη αναζήτηση, ή συμπληρώστε χρήστη και κωδικό SQL / όνομα server.");
            ShowActions(retry: true, sql: true, manual: true);
            UpdateButtons();
        }

        /// <summary>
        /// Every action not requested is hidden, and the manual panel is always closed. The details
        /// link shows only outside the Change mode and only when the list has rows.
        /// </summary>
        private void ShowActions(bool retry = false, bool admin = false, bool sql = false, bool sqlOpen = false, bool manual = false, bool change = false, bool choose = false)
        {
            btnChoose.Visible = choose;
            btnRetry.Visible = retry;
            btnAdmin.Visible = admin && !Elevation.IsElevated;
            lnkSql.Visible = sql && !sqlOpen;
            sqlPanel.Visible = sqlOpen;
            lnkManual.Visible = manual;
            manualPanel.Visible = false;
            lnkChange.Visible = change;
            lnkDetails.Visible = !change && details.Items.Count > 0;
            if (!lnkDetails.Visible)
                details.Visible = false;
        }

        /// <summary>
        /// Sets the whole card in one call. The progress bar is shown only when the caller asks for
        /// it.
        /// </summary>
        private void SetCard(Color background, string icon, string title, string text, bool progress = false)
        {
            card.BackColor = background;
            lblCardIcon.Text = icon;
            lblCardTitle.Text = title;
            lblCardText.Text = text;
            cardProgress.Visible = progress;
        }

        /// <summary>
        /// Lists found instances that were not probed first, with non-ERP names marked as another
        /// program, then every probe result with its status text. An instance with no address is
        /// shown as local.
        /// </summary>
        private void ShowDetails(List<DiscoveredServer> results)
        {
            details.Items.Clear();
            foreach (var i in foundInstances.Where(i => results.All(r => r.Instance != i)))
                details.Items.Add(new ListViewItem(new[] { i.DisplayName, i.Address?.ToString() ?? "τοπικός", IsErpInstance(i) ? "" : "άλλο πρόγραμμα" }));
            foreach (var r in results)
                details.Items.Add(new ListViewItem(new[] { r.Instance.DisplayName, r.Instance.Address?.ToString() ?? "τοπικός", r.StatusText }));
        }

        /// <summary>
        /// Saves the provider and the server page as the resume step so the relaunched process
        /// reopens the wizard there, and exits only when the elevated restart reports success.
        /// </summary>
        private void RestartElevated()
        {
            // Remember the provider and the page to come back to, then run the wizard elevated.
            settings.ErpProviderId = SelectedProvider.Id;
            settings.WizardResumeStep = ServerPage;
            settings.Save();
            if (Elevation.RestartElevated("--no-elevate", "--wizard"))
                Application.Exit();
        }

        // ---------- load/save ----------

        private void LoadValues()
        {
            // Setting the selection fires the combo's change handler, which clears
            // serverConfirmed. The confirmation is therefore restored only after this line, below.
            cboErp.SelectedItem = cboErp.Items.Cast<ErpItem>().FirstOrDefault(i => i.Provider.Id == settings.ErpProviderId) ?? cboErp.Items[0];
            // The SQL credentials are filled in only when the saved connection uses a SQL login.
            txtUser.Text = settings.Erp.WindowsAuthentication ? "" : settings.Erp.User ?? "";
            txtPassword.Text = settings.Erp.WindowsAuthentication ? "" : settings.Erp.Password ?? "";
            txtServer.Text = settings.Erp.Server ?? "";
            // The saved connection counts as confirmed when it is already configured, so Next
            // works on the server page without a new search.
            serverConfirmed = settings.Erp.IsConfigured;
            txtEmail.Text = settings.FsaEmail ?? "";
            txtFsaPassword.Text = settings.FsaPassword ?? "";
            chkAutoLogin.Checked = settings.FsaAutoLogin;
            chkAccept.Checked = settings.FsaAcceptTerms;
        }

        /// <summary>
        /// One line per setting for the Done page. The platform line says manual login when the
        /// email is blank, and adds the automatic-login note only when auto-login is checked and a
        /// password is entered.
        /// </summary>
        private string Summary()
        {
            var lines = new[]
            {
                "Πρόγραμμα φαρμακείου:   " + SelectedProvider.DisplayName,
                "Server:   " + erp.Server,
                "Βάση δεδομένων:   " + erp.Database,
                "Σύνδεση:   " + (erp.WindowsAuthentication ? "στοιχεία των Windows" : "χρήστης SQL «" + erp.User + "»"),
                "Πλατφόρμα ΦΣΑ:   " + (string.IsNullOrWhiteSpace(txtEmail.Text) ? "χειροκίνητη σύνδεση" : txtEmail.Text.Trim() + (chkAutoLogin.Checked && txtFsaPassword.Text.Length > 0 ? " (αυτόματη σύνδεση)" : ""))
            };
            var text = string.Join("\n", lines);
            // Warns on the summary when the app will be set to always start elevated.
            if (NeedsAdminAlways)
                text += "\n\nΗ σύνδεση με τα στοιχεία των Windows χρειάζεται δικαιώματα Διαχειριστή: η εφαρμογή θα ξεκινά πάντα ως Διαχειριστής.";
            return text;
        }

        /// <summary>Local server + Windows login accepted after the elevated restart: the app must always run elevated.</summary>
        private bool NeedsAdminAlways
        {
            // True only for a resumed elevated run that accepted a local server with the Windows
            // login.
            get { return resumedElevated && erp.WindowsAuthentication && acceptedLocalServer; }
        }

        /// <summary>
        /// Copies the wizard's choices into settings, marks setup as completed and clears the
        /// resume step, then saves. If the save fails, the error is logged and shown, and the
        /// wizard stays open.
        /// </summary>
        private void Finish()
        {
            settings.ErpProviderId = SelectedProvider.Id;
            settings.Erp.Server = erp.Server;
            settings.Erp.Database = erp.Database;
            settings.Erp.WindowsAuthentication = erp.WindowsAuthentication;
            settings.Erp.User = erp.User;
            // No stored password is kept for a Windows-login connection.
            settings.Erp.PasswordProtected = erp.WindowsAuthentication ? null : erp.PasswordProtected;
            settings.FsaEmail = txtEmail.Text.Trim();
            settings.FsaPassword = txtFsaPassword.Text;
            settings.FsaAutoLogin = chkAutoLogin.Checked;
            settings.FsaAcceptTerms = chkAccept.Checked;
            // AlwaysRunAsAdmin is only ever switched on here, never off.
            if (NeedsAdminAlways)
                settings.AlwaysRunAsAdmin = true;
            settings.SetupCompleted = true;
            settings.WizardResumeStep = 0;
            try
            {
                settings.Save();
            }
            catch (Exception ex)
            {
                Log.Error("Settings could not be saved.", ex);
                Ui.Error(this, "Οι ρυθμίσεις δεν αποθηκεύτηκαν: " + ex.Message);
                return;
            }
            // DialogResult is set before Close so OnFormClosing sees OK and skips the
            // confirmation.
            DialogResult = DialogResult.OK;
            Close();
        }

        /// <summary>
        /// Asks for confirmation only when the dialog has no OK result and setup was never
        /// completed. Re-running the wizard after setup closes it without a question.
        /// </summary>
        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (DialogResult != DialogResult.OK && !settings.SetupCompleted)
            {
                if (!Ui.Confirm(this, "Η ρύθμιση δεν ολοκληρώθηκε. Η εφαρμογή χρειάζεται τη σύνδεση με το ERP για να λειτουργήσει.\n\nΚλείσιμο του οδηγού; (Μπορείτε να τον ανοίξετε ξανά από Αρχείο → Οδηγός αρχικής ρύθμισης.)", MessageBoxIcon.Question))
                    e.Cancel = true;
            }
            base.OnFormClosing(e);
        }
    }
}
