/*
 * Main window that walks the user through four steps: pick a month, load and review that month's
 * documents from the ERP, submit the resulting lines through FsaPage, and finalize. The current
 * step lives in the `step` field, and GoTo only switches page visibility. UpdateChrome then
 * rebuilds the instruction bar and the two navigation buttons from `step`, `loadingErp` and the
 * FsaPage state, so every state change ends by calling it. ERP reads run on the thread pool under
 * a CancellationTokenSource. FsaPage is created on first use and drives navigation through its
 * StageChanged, ProgressChanged and SubmissionFinished events. Update checks run when the form is
 * first shown and may close the form so the application restarts.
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
using TordaRo.Declaration;
using TordaRo.Erp;
using TordaRo.Fsa;
using TordaRo.Update;

namespace TordaRo.UI
{
    /// <summary>
    /// Holds one AppSettings instance and passes the same object to ReviewPage, SetupWizard and
    /// SettingsForm, so changes made in those dialogs are seen here without reloading.
    /// </summary>
    internal sealed class MainForm : Form
    {
        /// <summary>
        /// The numeric values 1 to 4 are cast to int for header.Current, so they must stay in the
        /// same order as the four captions given to StepHeader.
        /// </summary>
        private enum Step
        {
            Month = 1,
            Review = 2,
            Fsa = 3,
            Finalize = 4
        }

        private readonly AppSettings settings;
        private readonly string[] args;
        /// <summary>
        /// Caption order matches Step: Month, Review, Fsa, Finalize.
        /// </summary>
        private readonly StepHeader header = new StepHeader("Μήνας", "Έλεγχος", "Καταχώριση στο ΦΣΑ", "Οριστικοποίηση");
        private readonly Panel instruction = new Panel { Dock = DockStyle.Top, Height = 58, Padding = new Padding(14, 8, 14, 8) };
        private readonly Label lblIcon = new Label { Dock = DockStyle.Left, Width = 34, Font = new Font("Segoe UI", 16), TextAlign = ContentAlignment.MiddleCenter };
        private readonly Label lblInstruction = new Label { Dock = DockStyle.Fill, Font = new Font("Segoe UI", 11), TextAlign = ContentAlignment.MiddleLeft };
        private readonly Panel content = new Panel { Dock = DockStyle.Fill };
        private readonly MonthPage monthPage = new MonthPage();
        private readonly ReviewPage reviewPage;
        /// <summary>
        /// Stays null until the first ContinueToFsa, so any code that can run before that checks
        /// for null. The Fsa and Finalize branches use it directly because those steps are only
        /// reachable after it exists.
        /// </summary>
        private FsaPage fsaPage;          // created when Review is done
        private readonly Button btnBack = Ui.Button("◀ Πίσω", 0);
        private readonly Button btnPrimary = Ui.Button("Συνέχεια ▶", 0);
        private readonly ProgressBar progress = new ProgressBar { Width = 360, Height = 22, Visible = false, Margin = new Padding(12, 12, 6, 3) };
        private readonly Label lblProgress = new Label { AutoSize = true, Font = Ui.BaseFont, Margin = new Padding(3, 14, 3, 3) };
        private readonly ToolStripStatusLabel stVersion = new ToolStripStatusLabel();
        private readonly ToolStripStatusLabel stErp = new ToolStripStatusLabel { ForeColor = Ui.Muted };
        private readonly ToolStripStatusLabel stUpdate = new ToolStripStatusLabel { IsLink = true, Visible = false };
        /// <summary>
        /// Changed only through GoTo, which keeps page visibility and chrome in line with it.
        /// </summary>
        private Step step = Step.Month;
        /// <summary>
        /// True from just before the ERP read until its finally block; UpdateChrome uses it to show
        /// the progress bar and to disable Back and the load button.
        /// </summary>
        private bool loadingErp;
        /// <summary>
        /// Source for the latest ERP load; a new load cancels the previous one through it.
        /// </summary>
        private CancellationTokenSource loading;
        /// <summary>
        /// Last newer version found by CheckForUpdatesAsync. It keeps the status-bar link visible
        /// after later failed or empty checks, and it is what InstallUpdateAsync installs.
        /// </summary>
        private UpdateCheckResult availableUpdate;

        /// <summary>
        /// Background colours for the instruction bar: Info for neutral steps, Warn when attention
        /// is needed, Good when everything matches.
        /// </summary>
        private static readonly Color Info = Color.FromArgb(227, 240, 252);
        private static readonly Color Warn = Color.FromArgb(255, 243, 205);
        private static readonly Color Good = Color.FromArgb(226, 244, 228);

        public MainForm(AppSettings settings, string[] args)
        {
            this.settings = settings;
            this.args = args;
            reviewPage = new ReviewPage(settings);

            Text = "Έντυπο ΦΣΑ" + (Elevation.IsElevated ? " (Διαχειριστής)" : "");
            Font = Ui.BaseFont;
            Width = 1320;
            Height = 860;
            MinimumSize = new Size(900, 600);
            StartPosition = FormStartPosition.CenterScreen;
            // A failed icon extraction is ignored and the form keeps its default icon.
            try { Icon = Icon.ExtractAssociatedIcon(AppPaths.ExePath); } catch { }

            // Layout is built before scaling so that ScaleToScreen and FitToScreen see every
            // control.
            BuildLayout();
            Ui.ScaleToScreen(this);
            Ui.FitToScreen(this);

            // If "--month" is missing, is the last argument, or is followed by a key TryParseKey
            // rejects, the default month stays selected.
            ReferenceMonth month = ReferenceMonth.Default;
            int monthArg = Array.IndexOf(args, "--month");
            ReferenceMonth argMonth;
            if (monthArg >= 0 && monthArg + 1 < args.Length && ReferenceMonth.TryParseKey(args[monthArg + 1], out argMonth)) month = argMonth;
            monthPage.SelectedMonth = month;
            RefreshErpInfo();
            GoTo(Step.Month);

            // Runs once when the window first appears. If the update check returns true, the form
            // is already closing for a restart, so nothing else runs.
            Shown += async delegate
            {
                if (await CheckForUpdatesAsync(false)) return;
                // Setup is forced by "--wizard" even when it has been completed before. Otherwise
                // a month is loaded automatically only when "--month" was passed, which is how an
                // elevated restart resumes the same month. monthArg counts even when the key after
                // it did not parse, in which case the default month is loaded.
                bool forceWizard = args.Contains("--wizard");
                if (!settings.SetupCompleted || forceWizard) RunWizard();
                else if (monthArg >= 0) await LoadMonthAsync();
            };

            // Closing during a submission needs confirmation; declining cancels the close and
            // submission continues.
            FormClosing += delegate(object s, FormClosingEventArgs e)
            {
                if (fsaPage != null && fsaPage.IsSubmitting &&
                    !Ui.Confirm(this, "Η καταχώριση στο ΦΣΑ δεν έχει ολοκληρωθεί. Κλείσιμο της εφαρμογής;", MessageBoxIcon.Warning))
                    e.Cancel = true;
            };
        }

        // ---- Layout ---------------------------------------------------------

        private void BuildLayout()
        {
            // Menu
            MenuStrip menu = new MenuStrip();
            // The menu handlers call the same methods as the navigation and status-bar controls,
            // so menu actions and button actions behave alike.
            ToolStripMenuItem fileMenu = new ToolStripMenuItem("Αρχείο");
            fileMenu.DropDownItems.Add("Ρυθμίσεις…", null, delegate { OpenSettings(); });
            fileMenu.DropDownItems.Add("Οδηγός αρχικής ρύθμισης…", null, delegate { RunWizard(); });
            fileMenu.DropDownItems.Add(new ToolStripSeparator());
            fileMenu.DropDownItems.Add("Έξοδος", null, delegate { Close(); });
            ToolStripMenuItem helpMenu = new ToolStripMenuItem("Βοήθεια");
            helpMenu.DropDownItems.Add("Έλεγχος για ενημερώσεις", null, async delegate { await CheckForUpdatesAsync(true); });
            helpMenu.DropDownItems.Add("Φάκελος δεδομένων και αρχείων καταγραφής", null, delegate
            {
                // Opens the data folder through the shell, which shows it in the file manager.
                Process.Start(new ProcessStartInfo(AppPaths.DataDir) { UseShellExecute = true });
            });
            helpMenu.DropDownItems.Add("Σχετικά", null, delegate
            {
                Ui.Info(this, "Έντυπο ΦΣΑ " + AppInfo.VersionText + "\n\nΜεταφορά των τιμολογίων ταμείων από το ERP στο έντυπο υποβολής του Φ.Σ.Α.\nΦάκελος δεδομένων: " + AppPaths.DataDir);
            });
            menu.Items.Add(fileMenu);
            menu.Items.Add(helpMenu);
            MainMenuStrip = menu;

            // Instruction bar: tells the user what to do next.
            instruction.Controls.Add(lblInstruction);
            // The Left-docked icon is added after the Fill-docked text. Docking lays out the
            // last-added control first, so the icon takes its width and the text fills the rest.
            instruction.Controls.Add(lblIcon);
            // Re-measures the wrapped instruction text whenever the bar is resized.
            instruction.Resize += delegate { FitInstruction(); };

            // Month and review pages share the content panel, and GoTo keeps only the current one
            // visible. FsaPage is added to the same panel later.
            content.Controls.Add(monthPage);

            content.Controls.Add(reviewPage);
            reviewPage.Visible = false;
            monthPage.SettingsRequested += delegate { OpenSettings(); };
            // Editing lines on the review page changes the line and note counts that UpdateChrome
            // shows, so the chrome is rebuilt on every change.
            reviewPage.LinesChanged += delegate { UpdateChrome(); };

            // Navigation bar
            TableLayoutPanel nav = new TableLayoutPanel
            {
                Dock = DockStyle.Bottom,
                Height = 62,
                ColumnCount = 3,
                Padding = new Padding(10, 6, 10, 6),
                BackColor = Color.FromArgb(245, 245, 245)
            };
            // Back and primary buttons keep their natural width, and the middle column with the
            // progress bar takes the remaining width.
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
            nav.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            btnBack.Height = 40;
            btnBack.Font = new Font("Segoe UI", 10.5f);
            btnPrimary.Height = 40;                       // tall, colored primary action
            btnPrimary.Font = new Font("Segoe UI", 11.5f, FontStyle.Bold);
            btnPrimary.BackColor = Ui.Ok;
            btnPrimary.ForeColor = Color.White;
            btnPrimary.FlatStyle = FlatStyle.Flat;
            btnPrimary.FlatAppearance.BorderSize = 0;
            btnPrimary.Padding = new Padding(16, 0, 16, 0);
            // Swaps to a grey background when the primary button is disabled, because a flat
            // button with a fixed colour would otherwise look the same either way.
            btnPrimary.EnabledChanged += delegate { btnPrimary.BackColor = btnPrimary.Enabled ? Ui.Ok : Color.FromArgb(190, 190, 190); };

            FlowLayoutPanel center = new FlowLayoutPanel { Dock = DockStyle.Fill, WrapContents = false };
            center.Controls.Add(progress);
            center.Controls.Add(lblProgress);

            nav.Controls.Add(btnBack, 0, 0);
            nav.Controls.Add(center, 1, 0);
            nav.Controls.Add(btnPrimary, 2, 0);
            btnBack.Click += delegate { Back(); };
            // Every primary action goes through PrimaryAsync, which picks the action from the
            // current step.
            btnPrimary.Click += async delegate { await PrimaryAsync(); };

            // Status strip
            StatusStrip status = new StatusStrip();
            stVersion.Text = "Έκδοση " + AppInfo.VersionText + (Elevation.IsElevated ? " · Διαχειριστής" : "");
            // The update link asks before installing, because a click on a status-bar label is
            // easy to make by accident.
            stUpdate.Click += async delegate { await InstallUpdateAsync(true); };
            status.Items.AddRange(new ToolStripItem[]
            {
                stVersion, stErp,
                new ToolStripStatusLabel
                {
                    Spring = true
                },
                stUpdate
            });

            // Docked controls are laid out from the last added to the first. Status goes to the
            // bottom, then menu to the top, nav above status, header and instruction under the
            // menu, and content fills the middle.
            Controls.Add(content);
            Controls.Add(instruction);
            Controls.Add(header);
            Controls.Add(nav);
            Controls.Add(menu);
            Controls.Add(status);
        }

        // ---- Navigation -----------------------------------------------------

        private void GoTo(Step target)
        {
            // FsaPage is shown for both Fsa and Finalize, since finalizing happens on the same
            // page.
            step = target;
            header.Current = (int)target;
            monthPage.Visible = target == Step.Month;
            reviewPage.Visible = target == Step.Review;
            if (fsaPage != null) fsaPage.Visible = target == Step.Fsa || target == Step.Finalize;
            UpdateChrome();
        }

        private void UpdateChrome()
        {
            // The progress bar shows during an ERP load, or during a submission only while the Fsa
            // step is current. Back is disabled during either, wherever the user is.
            bool busy = loadingErp || (fsaPage != null && fsaPage.IsSubmitting && step == Step.Fsa);
            progress.Visible = busy;
            if (!busy) lblProgress.Text = "";
            // Back is hidden on the first step, so its text is not set in the Month branch.
            btnBack.Visible = step != Step.Month;
            btnBack.Enabled = !loadingErp && !(fsaPage != null && fsaPage.IsSubmitting);

            switch (step)
            {
                case Step.Month:
                    SetInstruction("ℹ", "Βήμα 1 από 4: επιλέξτε τον μήνα αναφοράς και πατήστε «Ανάκτηση από το ERP».",
                        Info);
                    btnPrimary.Text = "Ανάκτηση από το ERP ▶";
                    btnPrimary.Enabled = !loadingErp;
                    break;

                case Step.Review:
                    // Three cases are checked in order: no lines, documents with notes, all clear.
                    // For example, notes = 1 picks the singular wording and notes = 3 the plural.
                    // The primary button is enabled only when there is at least one line.
                    int notes = reviewPage.DocumentsWithNotes;
                    int n = reviewPage.Lines.Count;
                    if (n == 0)
                        SetInstruction("⚠", "Βήμα 2 από 4: δεν υπάρχει τίποτε για καταχώριση στο ΦΣΑ για αυτόν τον μήνα. Πατήστε «Πίσω» για άλλον μήνα.", Warn);
                    else if (notes > 0)
                        SetInstruction("⚠", "Βήμα 2 από 4: ελέγξτε τα τιμολόγια. " + notes + (notes == 1 ? " παραστατικό χρειάζεται" : " παραστατικά χρειάζονται") + " προσοχή (κίτρινες γραμμές, στήλη «Σημειώσεις»). Μετά πατήστε «Συνέχεια στο ΦΣΑ».", Warn);
                    else
                        SetInstruction("ℹ", "Βήμα 2 από 4: ελέγξτε τα τιμολόγια και τις " + n + " εγγραφές για το ΦΣΑ (κάτω). Όταν είστε έτοιμοι, πατήστε «Συνέχεια στο ΦΣΑ».", Info);
                    btnBack.Text = "◀ Αλλαγή μήνα";
                    btnPrimary.Text = "Συνέχεια στο ΦΣΑ ▶";
                    btnPrimary.Enabled = n > 0;
                    break;

                case Step.Fsa:
                    btnBack.Text = "◀ Πίσω στον έλεγχο";
                    UpdateFsaChrome();
                    break;

                // On Finalize the primary button is always enabled and acts as "done", returning
                // to the Month step. The message depends on whether FsaPage reports Finalized and
                // whether Differences() is empty. An empty list gets the Good colour; any
                // difference gets Warn and asks for corrections first.
                case Step.Finalize:
                    btnBack.Text = "◀ Πίσω στον έλεγχο";
                    btnPrimary.Text = "✔ Τέλος";
                    btnPrimary.Enabled = true;
                    if (fsaPage.Stage == FsaStage.Finalized)
                        SetInstruction("✔", "Βήμα 4 από 4: " + fsaPage.StageText, fsaPage.Differences().Count == 0 ? Good : Warn);
                    else if (fsaPage.Differences().Count == 0)
                        SetInstruction("✔", "Βήμα 4 από 4: όλες οι εγγραφές καταχωρήθηκαν και συμφωνούν με το ERP. " +
                            "Ελέγξτε τη λίστα στη σελίδα και πατήστε εσείς «ΟΡΙΣΤΙΚΟΠΟΙΗΣΗ - ΤΕΛΙΚΗ ΕΚΤΥΠΩΣΗ» (πράσινο πλαίσιο). Η εφαρμογή δεν το κάνει για εσάς.", Good);
                    else
                        SetInstruction("⚠", "Βήμα 4 από 4: υπάρχουν διαφορές ανάμεσα σε ERP και ΦΣΑ (λίστα δεξιά). Διορθώστε τις πριν την οριστικοποίηση.", Warn);
                    break;
            }
        }

        /// <summary>
        /// The primary button starts disabled and is enabled only for Ready, which submits, and
        /// Submitting, which turns it into a stop button. Starting, NeedsLogin and PeriodMismatch
        /// only explain the situation. Any other stage just gets a generic caption.
        /// </summary>
        private void UpdateFsaChrome()
        {
            FsaStage stage = fsaPage.Stage;
            btnPrimary.Enabled = false;
            switch (stage)
            {
                case FsaStage.Starting:
                    SetInstruction("⏳", "Βήμα 3 από 4: " + fsaPage.StageText + " Περιμένετε…", Info);
                    btnPrimary.Text = "Καταχώριση στο ΦΣΑ ▶";
                    break;
                case FsaStage.NeedsLogin:
                    SetInstruction("🔑", "Βήμα 3 από 4: " + fsaPage.StageText, Warn);
                    btnPrimary.Text = "Καταχώριση στο ΦΣΑ ▶";
                    break;
                case FsaStage.Ready:
                    // Lines that failed in an earlier run switch the message to a warning.
                    // PendingCount is shown both in the text and on the button so the user sees
                    // how many will be sent.
                    int failed = fsaPage.FailedLines.Count;
                    SetInstruction(failed > 0 ? "⚠" : "ℹ",
                        "Βήμα 3 από 4: " + (failed > 0
                            ? failed + " εγγραφές δεν καταχωρήθηκαν την προηγούμενη φορά (λίστα δεξιά). "
                            : "Το ΦΣΑ συγκρίθηκε με το ERP. ") +
                        "Πατήστε «Καταχώριση στο ΦΣΑ» για να καταχωρηθούν " + fsaPage.PendingCount + " εγγραφές (θα ζητηθεί επιβεβαίωση).",
                        failed > 0 ? Warn : Info);
                    btnPrimary.Text = "Καταχώριση στο ΦΣΑ (" + fsaPage.PendingCount + ") ▶";
                    btnPrimary.Enabled = true;
                    break;
                case FsaStage.Submitting:
                    SetInstruction("⏳", "Βήμα 3 από 4: " + fsaPage.StageText, Info);
                    btnPrimary.Text = "■ Διακοπή";
                    btnPrimary.Enabled = true;
                    break;
                case FsaStage.PeriodMismatch:
                    SetInstruction("⚠", "Βήμα 3 από 4: " + fsaPage.StageText, Warn);
                    btnPrimary.Text = "Καταχώριση στο ΦΣΑ ▶";
                    break;
                default:
                    btnPrimary.Text = "Συνέχεια ▶";
                    break;
            }
        }

        /// <summary>
        /// Every instruction change re-measures the bar, because the new text may wrap onto a
        /// different number of lines.
        /// </summary>
        private void SetInstruction(string icon, string text, Color background)
        {
            lblIcon.Text = icon;
            lblInstruction.Text = text;
            instruction.BackColor = background;
            FitInstruction();
        }

        private void FitInstruction()
        {
            // Uses a floor of Ui.S(100) for the width in case the label has not been laid out yet.
            // The wrapped text height plus the panel's vertical padding plus Ui.S(6) is the wanted
            // height, never less than Ui.S(58). Height is assigned only when it differs, because
            // assigning it resizes the panel and fires the Resize handler that calls this method
            // again.
            int width = Math.Max(Ui.S(100), lblInstruction.Width);
            // wrap the text
            int wanted = TextRenderer.MeasureText(lblInstruction.Text ?? "", lblInstruction.Font,
                new Size(width, int.MaxValue), TextFormatFlags.TextBoxControl | TextFormatFlags.WordBreak).Height
                + instruction.Padding.Vertical + Ui.S(6);
            int h = Math.Max(Ui.S(58), wanted);
            if (instruction.Height != h) instruction.Height = h;
        }

        /// <summary>
        /// Review returns to Month, and Fsa or Finalize returns to Review. Month has no target
        /// because Back is hidden there. fsaPage is kept when going back, so a later ContinueToFsa
        /// reuses it.
        /// </summary>
        private void Back()
        {
            switch (step)
            {
                case Step.Review:
                    GoTo(Step.Month);
                    break;
                case Step.Fsa:
                case Step.Finalize:
                    // Repeats the disabled-button rule in case Back is reached while a submission
                    // is running.
                    if (fsaPage != null && fsaPage.IsSubmitting) break;
                    GoTo(Step.Review);
                    break;
            }
        }

        private async Task PrimaryAsync()
        {
            switch (step)
            {
                case Step.Month:
                    await LoadMonthAsync();
                    break;

                case Step.Review:
                    ContinueToFsa();
                    break;

                // While submitting, the primary button acts as stop and asks first; lines already
                // sent stay on the remote side. Otherwise only the Ready stage starts a
                // submission, and a click in any other stage does nothing.
                case Step.Fsa:
                    if (fsaPage.IsSubmitting)
                    {
                        if (Ui.Confirm(this, "Διακοπή της καταχώρισης; Όσες εγγραφές καταχωρήθηκαν ήδη θα μείνουν στο ΦΣΑ.", MessageBoxIcon.Question))
                            fsaPage.CancelSubmit();
                        break;
                    }
                    if (fsaPage.Stage == FsaStage.Ready)
                        ConfirmAndSubmit();
                    break;

                // "Done" on the last step restarts the flow at month selection; fsaPage stays
                // created but hidden.
                case Step.Finalize:
                    GoTo(Step.Month);
                    break;
            }
        }

        // ---- ERP month load --------------------------------------------------

        private async Task LoadMonthAsync()
        {
            // The provider comes from settings.
            IErpProvider provider = ErpRegistry.Get(settings.ErpProviderId);
            // Providers that report IsImplemented as false only show a message.
            if (!provider.IsImplemented)
            {
                Ui.Info(this, "Η ανάκτηση από το " + provider.DisplayName + " δεν υποστηρίζεται ακόμη.");
                return;
            }
            // An unconfigured connection opens the wizard. The check is repeated after the wizard
            // because the user may close it without finishing.
            if (!settings.Erp.IsConfigured)
            {
                Ui.Info(this, "Δεν έχει ρυθμιστεί η σύνδεση με το ERP. Θα ανοίξει ο οδηγός ρύθμισης.");
                RunWizard();
                if (!settings.Erp.IsConfigured) return;
            }

            ReferenceMonth month = monthPage.SelectedMonth;
            // A still-running load is cancelled before a new source replaces it. The older task
            // then ends in the OperationCanceledException branch.
            if (loading != null) loading.Cancel();
            loading = new CancellationTokenSource();
            CancellationToken token = loading.Token;

            // Busy state is set and the chrome refreshed before the await, so the marquee and
            // disabled controls appear while the read runs.
            loadingErp = true;
            progress.Style = ProgressBarStyle.Marquee;
            lblProgress.Text = "Ανάκτηση των τιμολογίων " + month + " από το " + provider.DisplayName + "…";
            monthPage.SetEnabled(false);
            monthPage.SetStatus("", Ui.Muted);
            UseWaitCursor = true;
            UpdateChrome();

            try
            {
                // The background read gets a clone of the connection settings, so settings changed
                // on the UI thread meanwhile do not reach the running read.
                ErpConnectionSettings erp = settings.Erp.Clone();
                // ReadMonth runs on the thread pool. After the await, execution continues on the
                // UI thread, so Display and GoTo touch controls from that thread.
                ErpMonthResult result = await Task.Run(() => provider.ReadMonth(erp, month, token), token);
                reviewPage.Display(result);
                GoTo(Step.Review);
            }
            catch (OperationCanceledException)
            {
                // superseded by a newer request - nothing to show
            }
            catch (ErpException ex)
            {
                // The error always appears on the month page. The application restarts elevated
                // only if the exception suggests it, the user agrees, and RestartElevated
                // succeeds. The new instance gets "--no-elevate" and the month key, so its Shown
                // handler reloads the same month, and this window closes.
                monthPage.SetStatus("✖ " + ex.Message, Ui.Bad);
                if (ex.SuggestElevation &&
                    AskDialog.Ask(this, "Χρειάζονται δικαιώματα Διαχειριστή",
                        ex.Message + "\n\nΘέλετε να ξεκινήσει ξανά η εφαρμογή ως Διαχειριστής;",
                        "Επανεκκίνηση ως Διαχειριστής", "Όχι", Ui.Warn) &&
                    Elevation.RestartElevated("--no-elevate", "--month", month.ToKey()))
                    Close();
            }
            catch (Exception ex)
            {
                // Unexpected errors are logged with the exception and shown as a short status
                // line.
                Log.Error("ERP read failed.", ex);
                monthPage.SetStatus("✖ Η ανάκτηση από το ERP απέτυχε: " + ex.Message, Ui.Bad);
            }
            finally
            {
                // Runs for success, cancellation and errors alike, so the month page is re-enabled
                // and the chrome refreshed in every case.
                loadingErp = false;
                progress.Style = ProgressBarStyle.Continuous;
                monthPage.SetEnabled(true);
                UseWaitCursor = false;
                UpdateChrome();
            }
        }

        /// <summary>
        /// Requires at least one line; the primary button is disabled otherwise, but the check
        /// keeps this method self-contained.
        /// </summary>
        private void ContinueToFsa()
        {
            List<DeclarationLine> lines = reviewPage.Lines;
            if (lines.Count == 0) return;

            List<ErpDocument> unmapped = reviewPage.UnmappedDocuments;
            // Documents without a code are listed one per bullet as fund · number · total. The
            // user can continue without them or stay on the review step.
            if (unmapped.Count > 0)
            {
                bool go = AskDialog.Ask(this, "Παραστατικά χωρίς κωδικό ΦΣΑ",
                    unmapped.Count + " παραστατικά δεν έχουν κωδικό ΦΣΑ και δεν θα καταχωρηθούν:\n\n• " +
                    string.Join("\n• ", unmapped.Select(d => d.Fund + " · " + d.Number + " · " + Ui.Money(d.Total))) +
                    "\n\nΑν κάποιο δηλώνεται στο ΦΣΑ, γράψτε τον κωδικό του στη στήλη «Κωδ. ΦΣΑ».",
                    "Συνέχεια χωρίς αυτά", "Πίσω στον έλεγχο", Ui.Warn);
                if (!go) return;
            }

            // The page and its three event subscriptions are created once. Reusing the page on
            // later visits avoids attaching the handlers twice.
            if (fsaPage == null)
            {
                fsaPage = new FsaPage { Visible = false };
                Ui.ScaleToScreen(fsaPage);
                content.Controls.Add(fsaPage);
                fsaPage.StageChanged += delegate { OnFsaStageChanged(); };
                fsaPage.ProgressChanged += delegate { OnFsaProgress(); };
                fsaPage.SubmissionFinished += delegate { OnSubmissionFinished(); };
            }
            // GoTo runs before Open so the page is visible when Open starts. Open receives the
            // month of the loaded ERP result, not the month page's current selection.
            GoTo(Step.Fsa);
            fsaPage.Open(settings, FsaProfile.Load(), reviewPage.Result.Month, lines);
        }

        private void OnFsaStageChanged()
        {
            // Stage events are ignored while the user is on Month or Review, and are not acted on
            // until they return.
            if (step != Step.Fsa && step != Step.Finalize) return;
            // AllDone and Finalized move to Finalize. A stage other than Ready while on Finalize
            // moves back to Fsa, for example a new login request. Ready on Finalize only refreshes
            // the chrome.
            FsaStage stage = fsaPage.Stage;
            if (stage == FsaStage.AllDone || stage == FsaStage.Finalized)
                GoTo(Step.Finalize);
            else if (step == Step.Finalize && stage != FsaStage.Ready)
                GoTo(Step.Fsa);
            else UpdateChrome();
        }

        private void OnFsaProgress()
        {
            progress.Style = ProgressBarStyle.Continuous;
            // Maximum is kept at least 1 and Value is clamped to it, so a zero total or an
            // overshooting done count cannot set an invalid bar value.
            progress.Maximum = Math.Max(1, fsaPage.ProgressTotal);
            progress.Value = Math.Min(progress.Maximum, fsaPage.ProgressDone);
            // Integer percentage, for example 7 done of 9 gives 700 / 9 = 77 %; a zero total shows
            // 0 % instead of dividing by zero.
            int percent = fsaPage.ProgressTotal == 0 ? 0 : (fsaPage.ProgressDone * 100 / fsaPage.ProgressTotal);
            lblProgress.Text = "Καταχώριση " + fsaPage.ProgressDone + " από " + fsaPage.ProgressTotal + " (" + percent + "%)" +
                (string.IsNullOrEmpty(fsaPage.ProgressText) ? "" : " · " + fsaPage.ProgressText);
            UpdateChrome();
        }

        // ---- FSA ------------------------------------------------------------

        private void ConfirmAndSubmit()
        {
            // The confirmation states the pending count, month and total before anything is sent.
            // The bar is reset, and later progress arrives through ProgressChanged.
            string msg = "Θα καταχωρηθούν στην πλατφόρμα ΦΣΑ " + fsaPage.PendingCount + " εγγραφές για τον μήνα " +
                         reviewPage.Result.Month + ", σύνολο " + Ui.Money(fsaPage.PendingTotal) + ".\n\n" +
                         "Η καταχώριση γίνεται μέσω των φορμών του ΦΣΑ και διαρκεί λίγα δευτερόλεπτα. " +
                         "Μπορείτε να διορθώσετε ή να σβήσετε μια εγγραφή στη σελίδα μέχρι την οριστικοποίηση. " +
                         "Την ΟΡΙΣΤΙΚΟΠΟΙΗΣΗ την κάνετε εσείς στο τέλος.";
            if (AskDialog.Ask(this, "Καταχώριση στο ΦΣΑ", msg, "Καταχώριση", "Άκυρο", null))
            {
                progress.Value = 0;
                fsaPage.SubmitAll();
            }
        }

        private void OnSubmissionFinished()
        {
            // The chrome is refreshed first so the buttons leave the Submitting state before the
            // modal summary appears.
            UpdateChrome();
            List<string> failures = fsaPage.FailedLines;
            if (failures.Count == 0 && fsaPage.Differences().Count == 0)
            {
                AskDialog.Ask(this, "Η καταχώριση ολοκληρώθηκε",
                    "✔ Καταχωρήθηκαν όλες οι εγγραφές (" + fsaPage.DoneCount + " από " + fsaPage.LineCount +
                    ", σύνολο " + Ui.Money(fsaPage.ErpTotal) + ") και συμφωνούν με το ERP.\n\n" +
                    "Τελευταίο βήμα, από εσάς: ελέγξτε τη λίστα στη σελίδα του ΦΣΑ και πατήστε " +
                    "«ΟΡΙΣΤΙΚΟΠΟΙΗΣΗ - ΤΕΛΙΚΗ ΕΚΤΥΠΩΣΗ» (με πράσινο πλαίσιο) για την οριστική υποβολή. " +
                    "Μετά την οριστικοποίηση δεν γίνονται αλλαγές.",
                    "Εντάξει, θα ελέγξω", null, null);
            }
            else
            {
                // Failed lines take priority over ERP differences, and at most 12 entries are
                // listed so the dialog stays readable.
                List<string> problems = failures.Count > 0 ? failures : fsaPage.Differences();
                AskDialog.Ask(this, "Η καταχώριση δεν ολοκληρώθηκε πλήρως",
                    "Καταχωρήθηκαν " + fsaPage.DoneCount + " από " + fsaPage.LineCount + " εγγραφές.\n\n• " +
                    string.Join("\n• ", problems.Take(12)) +
                    "\n\nΠατήστε ξανά «Καταχώριση στο ΦΣΑ» για όσες απομένουν, ή διορθώστε τις στη σελίδα.",
                    "Εντάξει", null, Ui.Warn);
            }
        }

        // ---- Settings & wizard -----------------------------------------------

        private void RunWizard()
        {
            // Resumes at WizardResumeStep only when the process was started with "--wizard",
            // otherwise starts at 0. Because args is checked on every call, the menu entry also
            // resumes in such a process.
            using (SetupWizard wizard = new SetupWizard(settings, args.Contains("--wizard") ? settings.WizardResumeStep : 0))
                wizard.ShowDialog(this);
            // The ERP info and the review page are refreshed whatever the wizard result, since it
            // edits the shared settings in place.
            RefreshErpInfo();
            reviewPage.Reapply();
        }

        private void OpenSettings()
        {
            using (SettingsForm form = new SettingsForm(settings))
            {
                // Settings are saved and re-applied only when the dialog returns OK.
                if (form.ShowDialog(this) == DialogResult.OK)
                {
                    TrySaveSettings();
                    RefreshErpInfo();
                    reviewPage.Reapply();
                }
            }
        }

        private void RefreshErpInfo()
        {
            IErpProvider provider = ErpRegistry.Get(settings.ErpProviderId);
            // Server and database are shown only for a configured connection; otherwise the month
            // page shows that it is not set up and the status label is cleared.
            string info = "Πρόγραμμα φαρμακείου (ERP): " + provider.DisplayName +
                (settings.Erp.IsConfigured ? " · " + settings.Erp.Server + " / " + settings.Erp.Database : " · δεν έχει ρυθμιστεί");
            monthPage.SetErp(info, settings.Erp.IsConfigured);
            stErp.Text = settings.Erp.IsConfigured ? settings.Erp.Describe() : "";
        }

        /// <summary>
        /// A save failure is logged and shown but not rethrown; the in-memory settings keep the
        /// user's changes.
        /// </summary>
        private void TrySaveSettings()
        {
            try { settings.Save(); }
            catch (Exception ex)
            {
                Log.Error("Settings could not be saved.", ex);
                Ui.Error(this, "Οι ρυθμίσεις δεν αποθηκεύτηκαν: " + ex.Message);
            }
        }

        // ---- Updates --------------------------------------------------------

        // returns true if an update has been installed (the app will restart)
        private async Task<bool> CheckForUpdatesAsync(bool userAsked)
        {
            // With no manifest URL a start-up check stays silent, while a user-requested check
            // explains where to set it. Start-up checks also respect CheckUpdatesOnStart; menu
            // checks ignore it.
            string manifestUrl = settings.EffectiveUpdateManifestUrl;
            if (string.IsNullOrWhiteSpace(manifestUrl))
            {
                if (userAsked)
                    Ui.Info(this, "Δεν έχει οριστεί διεύθυνση ενημερώσεων (Ρυθμίσεις → Ενημερώσεις).");
                return false;
            }
            if (!userAsked && !settings.CheckUpdatesOnStart)
                return false;

            // User checks wait up to 40 seconds, start-up checks only 8. The source is disposed
            // after the whole try/catch.
            using (CancellationTokenSource timeout = new CancellationTokenSource(userAsked ? TimeSpan.FromSeconds(40) : TimeSpan.FromSeconds(8)))
            try
            {
                // The "checking" text appears only for a start-up check, and only when the link is
                // not already showing a remembered update.
                if (!userAsked && !stUpdate.Visible) { stUpdate.Text = "Έλεγχος για ενημερώσεις…"; stUpdate.Visible = true; }
                UpdateCheckResult result = await Updater.CheckAsync(manifestUrl, timeout.Token);
                // Recorded only after a successful check and not saved here.
                settings.LastUpdateCheckUtc = DateTime.UtcNow;

                // With no newer version, the link is hidden unless an earlier update is still
                // remembered.
                if (result == null || !result.IsNewer)
                {
                    if (availableUpdate == null) stUpdate.Visible = false;
                    if (userAsked) Ui.Info(this, "Έχετε την τελευταία έκδοση (" + AppInfo.VersionText + ").");
                    return false;
                }

                availableUpdate = result;
                stUpdate.Text = "Νέα έκδοση " + result.Manifest.Version + " διαθέσιμη: εγκατάσταση";
                stUpdate.Visible = true;

                string notes = string.IsNullOrWhiteSpace(result.Manifest.Notes) ? "" : "\n\nΤι αλλάζει: " + result.Manifest.Notes;
                // A mandatory update offers a single button and then installs without asking
                // again. The result goes back to the Shown handler so it can stop when the app
                // restarts.
                if (result.IsMandatory)
                {
                    AskDialog.Ask(this, "Απαραίτητη ενημέρωση",
                        "Υπάρχει νέα έκδοση " + result.Manifest.Version + " (έχετε την " + AppInfo.VersionText + ") και είναι απαραίτητη για να λειτουργεί σωστά η εφαρμογή." + notes,
                        "Ενημέρωση τώρα", null, Ui.Warn);
                    return await InstallUpdateAsync(false);
                }
                bool install = AskDialog.Ask(this, "Νέα έκδοση",
                    "Υπάρχει νέα έκδοση " + result.Manifest.Version + " (έχετε την " + AppInfo.VersionText + ")." + notes +
                    "\n\nΗ ενημέρωση διαρκεί λίγα δευτερόλεπτα και η εφαρμογή ξεκινά ξανά μόνη της.",
                    "Ενημέρωση τώρα", "Όχι τώρα", null);
                // Installs only if the user accepted; declining leaves the link in the status bar
                // for later.
                return install && await InstallUpdateAsync(false);
            }
            catch (Exception ex)
            {
                // Keep a remembered update visible in the status bar, but say nothing when a
                // quiet start-up check fails.
                if (availableUpdate == null) stUpdate.Visible = false;
                // The manifest URL is logged with the message so failed start-up checks can be
                // traced without bothering the user.
                Log.Warn("Update check failed (" + manifestUrl + "): " + ex.Message);
                if (!userAsked) return false;

                // A message containing "404" is checked first, so such a failure gets the "file
                // not found" text even when it is an HttpRequestException. Other HTTP errors get
                // the connection hint, and anything else shows the raw message.
                string detail = ex.Message.Contains("404")
                    ? "Δεν βρέθηκε το αρχείο ενημερώσεων στη διεύθυνση:\n" + manifestUrl + "\n\n" +
                      "Ελέγξτε ότι το αρχείο έχει ανέβει σε αυτή τη διεύθυνση ή διορθώστε τη στις Ρυθμίσεις → Ενημερώσεις."
                    : ex is System.Net.Http.HttpRequestException
                        ? "Δεν ήταν δυνατή η σύνδεση με τη διεύθυνση ενημερώσεων:\n" + manifestUrl + "\n\n" +
                          "Ελέγξτε τη σύνδεση στο Internet και δοκιμάστε ξανά.\n(" + ex.Message + ")"
                        : ex.Message;
                Ui.Error(this, "Ο έλεγχος για ενημερώσεις απέτυχε. " + detail);
                return false;
            }
        }

        private async Task<bool> InstallUpdateAsync(bool askFirst)
        {
            // Works only on the remembered check result, so the status link does nothing until a
            // check has found a newer version.
            UpdateCheckResult result = availableUpdate;
            if (result == null) return false;
            if (askFirst && !AskDialog.Ask(this, "Νέα έκδοση",
                    "Εγκατάσταση της έκδοσης " + result.Manifest.Version + " τώρα; Η εφαρμογή θα ξεκινήσει ξανά.",
                    "Ενημέρωση τώρα", "Όχι τώρα", null)) return false;

            // Installing restarts the application, so it is refused while lines are being
            // submitted.
            if (fsaPage != null && fsaPage.IsSubmitting)
            {
                Ui.Info(this, "Περιμένετε να ολοκληρωθεί η καταχώριση στο ΦΣΑ και δοκιμάστε ξανά.");
                return false;
            }

            try
            {
                UseWaitCursor = true;
                stUpdate.Text = "Λήψη ενημέρωσης…";
                // Download progress is written into the status link as a percentage; the download
                // itself cannot be cancelled.
                string zip = await Updater.DownloadAsync(result,
                    new Progress<int>(p => { stUpdate.Text = "Λήψη ενημέρωσης… " + p + "%"; }),
                    CancellationToken.None);

                // When the executable can be replaced in place, the installer is started and this
                // window closes. Returning true tells callers the app is restarting.
                if (Updater.CanReplaceExe)
                {
                    Updater.InstallAndRestart(zip, true);
                    Close();
                    return true;
                }
                // Otherwise the user may restart elevated with "--install-update" and the
                // downloaded zip path. Declining, or a failed restart, keeps the app running with
                // the update still offered.
                if (Ui.Confirm(this, "Ο φάκελος της εφαρμογής δεν επιτρέπει αλλαγές χωρίς δικαιώματα Διαχειριστή. Συνέχεια ως Διαχειριστής;", MessageBoxIcon.Question) &&
                    Elevation.RestartElevated("--install-update", zip))
                {
                    Close();
                    return true;
                }
                return false;
            }
            catch (Exception ex)
            {
                // A failed download or install is logged, marked in the status link and reported;
                // the wait cursor is reset in finally.
                Log.Error("Update failed.", ex);
                stUpdate.Text = "Η ενημέρωση απέτυχε";
                Ui.Error(this, "Η ενημέρωση απέτυχε: " + ex.Message);
                return false;
            }
            finally { UseWaitCursor = false; }
        }
    }
}
