/*
 * Finds SQL Server instances on a background thread, then tests a connection to each one with the
 * login in effect at that moment and shows every result as a coloured row. Configure must run
 * before SearchAsync, which stores the found instances in a field. Ticking the checkbox later
 * re-probes that stored list without searching the network again. A run counter lets only the
 * newest probe fill the list. One cancellation source is shared by discovery and all probes, and
 * disposal cancels it.
 */
using System;
using System.Collections.Generic;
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
    /// Αυτόματη εύρεση της SQL Server του φαρμακείου, σε αυτόν τον υπολογιστή και στο δίκτυο,
    /// με δοκιμή σύνδεσης σε κάθε server που βρέθηκε.
    /// </summary>
    internal sealed class ServerFinder : UserControl
    {
        /// <summary>
        /// Both fields stay null until Configure runs, and SearchAsync and ProbeAsync return at
        /// once while provider is null.
        /// </summary>
        private IErpProvider provider;
        /// <summary>
        /// The factory is called at the start of each probe, so a login changed on another step is
        /// used rather than the one known at Configure time.
        /// </summary>
        private Func<ErpConnectionSettings> login;

        private readonly ListView list = new ListView
        {
            Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
            GridLines = true, HideSelection = false, MultiSelect = false
        };
        private readonly Label lblStatus = new Label
        {
            Dock = DockStyle.Top, AutoSize = true, Padding = new Padding(2, 6, 2, 6),
            MaximumSize = new Size(900, 0), Font = Ui.BaseFont
        };
        private readonly CheckBox chkAll = new CheckBox
        {
            Text = "Εμφάνιση και άλλων SQL Server", AutoSize = true,
            Margin = new Padding(3, 9, 3, 3)
        };
        private readonly Button btnAdmin = Ui.Button("Επανεκκίνηση ως Διαχειριστής");
        /// <summary>
        /// This source is created once and cancelled on Disposed. It is never recreated, so any
        /// search started after disposal gets an already-cancelled token.
        /// </summary>
        private readonly CancellationTokenSource cancel = new CancellationTokenSource();

        /// <summary>
        /// Holds the result of the last successful discovery and stays empty until one finishes.
        /// Re-probes reuse it.
        /// </summary>
        private List<SqlInstance> instances = new List<SqlInstance>();
        /// <summary>
        /// Incremented at each probe start. If ticking the box starts runs 1 and 2 and run 1
        /// finishes last, it finds probeRun == 2 and leaves the list alone.
        /// </summary>
        private int probeRun;

        /// <summary>Την ενημερώνει όταν αλλάζει η επιλογή (για να γίνει διαθέσιμο το Επόμενο κουμπί).</summary>
        public event EventHandler SelectionChanged;
        /// <summary>Διπλό κλικ πάνω στον server = αυτόματο «Επόμενο».</summary>
        public event EventHandler Chosen;

        /// <summary>Ο χρήστης ζήτησε να ξανανοίξει το πρόγραμμα ως Διαχειριστής.</summary>
        public event EventHandler ElevationRequested;

        /// <summary>
        /// True from the start of SearchAsync until its finally block, so overlapping calls are
        /// ignored.
        /// </summary>
        public bool Searching { get; private set; }

        /// <summary>Ο server που επέλεξε ο χρήστης – μόνο αν είναι χρησιμοποιήσιμος.</summary>
        public DiscoveredServer Selected
        {
            get
            {
                // Returns null both when nothing is selected and when the selected server is not
                // usable, so the host can enable its next step only for a working server.
                if (list.SelectedItems.Count == 0) return null;
                var d = list.SelectedItems[0].Tag as DiscoveredServer;
                return d != null && d.IsUsable ? d : null;
            }
        }

        public ServerFinder()
        {
            Font = Ui.BaseFont;

            list.Columns.Add("Server", 210);
            list.Columns.Add("Διεύθυνση", 110);
            list.Columns.Add("Έκδοση", 90);
            list.Columns.Add("Αποτέλεσμα", 420);
            list.SelectedIndexChanged += (s, e) => SelectionChanged?.Invoke(this, EventArgs.Empty);
            // Uses the same usability rule as Selected, so double-clicking a failed row does
            // nothing.
            list.DoubleClick += (s, e) => { if (Selected != null) Chosen?.Invoke(this, EventArgs.Empty); };

            var bottom = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true };
            btnAdmin.Visible = false;
            btnAdmin.BackColor = Ui.Highlight;
            bottom.Controls.Add(chkAll);
            bottom.Controls.Add(btnAdmin);

            // WinForms lays out docked controls from the last added to the first, so the Bottom
            // panel and Top label claim their space before the Fill list takes what remains.
            Controls.Add(list);
            Controls.Add(lblStatus);
            Controls.Add(bottom);

            // An async void handler has no caller to receive exceptions, so failures are caught
            // here and shown in the status label.
            chkAll.CheckedChanged += async (s, e) =>
            {
                try
                {
                    await ProbeAsync();
                }
                catch (Exception ex)
                {
                    Log.Error("Server probe failed.", ex);
                    SetStatus("✖ Η δοκιμή σύνδεσης απέτυχε: " + ex.Message, Ui.Bad);
                }
            };
            // Keeps the label at the control width minus 8 pixels, never below 200, so long
            // messages wrap. A height of 0 means no height limit.
            Resize += (s, e) => lblStatus.MaximumSize = new Size(Math.Max(200, ClientSize.Width - 8), 0);
            btnAdmin.Click += (s, e) => ElevationRequested?.Invoke(this, EventArgs.Empty);
            Disposed += (s, e) => cancel.Cancel();
        }

        /// <param name="erp">Το ERP για το οποίο ψάχνουμε τον server.</param>
        /// <param name="loginFactory">
        /// Τα τελευταία στοιχεία σύνδεσης – μπορεί να αλλάζουν ενώ περιηγείται σε άλλο
        /// βήμα πριν επιστρέψει εδώ, οπότε δίνονται καθυστερημένα.
        /// </param>
        public void Configure(IErpProvider erp, Func<ErpConnectionSettings> loginFactory)
        {
            // Must be called before SearchAsync. Until then a search does nothing.
            provider = erp;
            login = loginFactory;
        }

        /// <summary>
        /// Αναζήτηση· κρατάει τα instances και τα δοκιμάζει με τα τρέχοντα στοιχεία σύνδεσης.
        /// </summary>
        public async Task SearchAsync()
        {
            if (Searching || provider == null) return;
            Searching = true;
            // Raising SelectionChanged after clearing lets the host see an empty selection while
            // the search runs.
            list.Items.Clear();
            btnAdmin.Visible = false;
            SelectionChanged?.Invoke(this, EventArgs.Empty);
            SetStatus("⏳ Αναζήτηση του SQL Server" + Names() + " σε αυτόν τον υπολογιστή και στο δίκτυο… (λίγα δευτερόλεπτα)", Ui.Muted);

            try
            {
                // Discovery runs on a pool thread. The await resumes on the UI thread, so the list
                // updates in ProbeAsync happen there.
                instances = await Task.Run(() => SqlServerDiscovery.FindInstances(null, cancel.Token));
                // The probe sits in the same try block, so its failures are reported as a failed
                // search.
                await ProbeAsync();
            }
            catch (Exception ex)
            {
                Log.Error("Server discovery failed.", ex);
                SetStatus("✖ Η αναζήτηση απέτυχε: " + ex.Message, Ui.Bad);
            }
            finally
            {
                // Runs even after an exception, so a new search is allowed and the host learns the
                // final selection state.
                Searching = false;
                SelectionChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private string Names()
        {
            // Returns "" when the provider names no instances. Names A and B give " «A», «B»".
            return provider.KnownInstanceNames.Length == 0
                   ? "" : " «" + string.Join("», «", provider.KnownInstanceNames) + "»";
        }

        /// <summary>Instance με όνομα που γνωρίζει το ERP αυτό (ασχέτως host:port).</summary>
        private bool IsErpInstance(SqlInstance i)
        {
            // Compares only instance names, ignoring case. Host and port play no part.
            return provider.KnownInstanceNames.Any(n =>
                   string.Equals(n, i.InstanceName, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>
        /// Δοκιμάζει τα ήδη από την αναζήτηση με τα *τρέχοντα* στοιχεία σύνδεσης.
        /// Άμεσα – το δίκτυο δεν ξαναψάχνεται.
        /// </summary>
        private async Task ProbeAsync()
        {
            if (provider == null) return;
            int run = ++probeRun;

            // Used only to choose the message when no usable server is found. Every instance is
            // probed regardless.
            var erpInstances = instances.Where(IsErpInstance).ToList();
            var toProbe = instances;

            list.Items.Clear();
            // The list is already cleared, so an empty discovery leaves only this message.
            if (toProbe.Count == 0)
            {
                SetStatus("✖ Δεν βρέθηκε SQL Server. Βεβαιωθείτε ότι ο υπολογιστής του server είναι " +
                          "ανοιχτός και στο ίδιο δίκτυο, και πατήστε ξανά «Εύρεση server».", Ui.Bad);
                return;
            }

            // Read once, so the status text and the probe below describe the same login.
            var currentLogin = login();
            SetStatus("⏳ Βρέθηκαν " + toProbe.Count + " SQL Server. Δοκιμή σύνδεσης με " +
                      (currentLogin.WindowsAuthentication
                           ? "τα στοιχεία των Windows"
                           : "τον χρήστη SQL «" + currentLogin.User + "»") + "…", Ui.Muted);

            // The checkbox decides whether every instance is probed or the provider's ordering is
            // used.
            var probed = await Task.Run(() => chkAll.Checked
                                              ? SqlServerDiscovery.ProbeAll(toProbe, currentLogin, provider, cancel.Token)
                                              : SqlServerDiscovery.ProbeErpFirst(toProbe, currentLogin, provider, cancel.Token));
            // The box was ticked again meanwhile: the newer probe shows its own result.
            if (run != probeRun) return;

            foreach (var d in probed)
            {
                var item = new ListViewItem(new[]
                {
                    d.Instance.DisplayName + (d.Instance.IsLocal ? " (αυτός ο υπολογιστής)" : ""),
                    d.Instance.Address?.ToString() ?? "τοπικός",
                    VersionName(d.Instance.Version),
                    d.StatusText
                });
                item.Tag = d;
                // Green means usable. Warn means a data source exists but the server is not
                // usable. Everything else is shown as bad.
                item.ForeColor = d.IsUsable ? Ui.Ok : (d.DataSource != null ? Ui.Warn : Ui.Bad);
                list.Items.Add(item);
            }

            // Rows are added in probed order after a clear, so a result's index in probed is also
            // its row index when it is preselected below.
            var hit = probed.FirstOrDefault(r => r.IsUsable);
            // Offered only when the process is not already elevated and at least one result
            // suggests elevation.
            btnAdmin.Visible = !Elevation.IsElevated && probed.Any(r => r.SuggestElevation);

            // The count of distinct results decides whether the user is asked to pick among
            // several servers.
            var uniqueHits = ChooseServerDialog.Distinct(probed);

            if (hit != null)
            {
                list.Items[probed.IndexOf(hit)].Selected = true;
                SetStatus(uniqueHits.Count > 1
                    ? "✔ Βρέθηκαν " + uniqueHits.Count + " server με βάση του " + provider.DisplayName +
                      ". Επιλέξτε στη λίστα αυτόν στον οποίο δουλεύει το ERP του φαρμακείου (προεπιλέχθηκε ο " +
                      "πιθανότερος: " + hit.Instance.DisplayName + ", βάση " + hit.Database + ")."
                    : "✔ Βρέθηκε: " + hit.Instance.DisplayName + ", βάση " + hit.Database + ".", Ui.Ok);
            }
            else if (erpInstances.Count == 0 && provider.KnownInstanceNames.Length != 0)
            {
                // Reached when nothing is usable and no found instance has a known name. A
                // provider with no known names falls through to the generic error below instead.
                SetStatus("✖ Δεν βρέθηκε SQL Server" + Names() + " στο δίκτυο. Ελέγξτε ότι ο υπολογιστής " +
                          "του server είναι ανοιχτός. Αν το πρόβλημα συνεχίζεται, πληκτρολογήστε τον " +
                          "server χειροκίνητα.", Ui.Bad);
            }
            else
            {
                // Prefers an error from a known ERP instance over any other error. With no errors
                // at all, the message says the servers lack the ERP database.
                var rejectedErp = probed.FirstOrDefault(r => r.IsErpInstance && r.Error != null)
                                  ?? probed.FirstOrDefault(r => r.Error != null);
                SetStatus(rejectedErp != null
                    ? "✖ Βρέθηκε ο " + rejectedErp.Instance.DisplayName + ", αλλά η σύνδεση δεν πέτυχε: " +
                      rejectedErp.Error + (btnAdmin.Visible ? "\nΠατήστε «Επανεκκίνηση ως Διαχειριστής» " +
                      "ή επιλέξτε σύνδεση με χρήστη και κωδικό SQL Server." : "")
                    : "✖ Οι SQL Server που βρέθηκαν δεν έχουν βάση του " + provider.DisplayName + ".", Ui.Bad);
            }
        }

        private static string VersionName(string version)
        {
            if (string.IsNullOrEmpty(version)) return "";
            // Only the major version before the first dot is matched. "15.0.2000" gives "SQL
            // 2019", "10.50.1600" starts with "10.5" and gives 2008 R2, and an unlisted major such
            // as "9.00" is shown unchanged.
            switch (version.Split('.')[0])
            {
                case "10": return version.StartsWith("10.5") ? "SQL 2008 R2" : "SQL 2008";
                case "11": return "SQL 2012";
                case "12": return "SQL 2014";
                case "13": return "SQL 2016";
                case "14": return "SQL 2017";
                case "15": return "SQL 2019";
                case "16": return "SQL 2022";
                case "17": return "SQL 2025";
                default: return version;
            }
        }

        private void SetStatus(string text, Color color)
        {
            // Text and colour are always set together, so a message never keeps the colour of the
            // previous one.
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }
    }
}
