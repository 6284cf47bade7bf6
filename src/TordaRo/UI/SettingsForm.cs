/*
 * A modal dialog that edits a shared AppSettings object across four tabs: ERP connection, FSA
 * platform credentials, per-document FSA code overrides and update checks. The constructor builds
 * every tab and then LoadValues copies the settings into the controls. Nothing is written back
 * until Apply runs, which both the OK button (through Save) and the restart-as-administrator path
 * call. The connection buttons build a fresh ErpConnectionSettings from the current controls
 * through CurrentLogin, query the server on a worker thread, and report the outcome in the shared
 * status label lblTest.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Threading.Tasks;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Declaration;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    internal sealed class SettingsForm : Form
    {
        /// <summary>
        /// The caller's instance, changed in place by Apply. Within this form it is persisted to
        /// disk only by RestartAsAdmin, so the OK path leaves saving to the caller.
        /// </summary>
        private readonly AppSettings settings;

        /// <summary>
        /// Filled with ErpItem wrappers in ErpTab. DropDownList style prevents free text, so
        /// SelectedItem is always one of those wrappers, which the cast in SelectedProvider relies
        /// on.
        /// </summary>
        private readonly ComboBox cboErp = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 320
        };

        private readonly TextBox txtServer = new TextBox { Width = 320 };
        private readonly Button btnFind = Ui.Button("🔍 Εύρεση server…");
        private readonly RadioButton rbWindows = new RadioButton { Text = "Στοιχεία των Windows (προτείνεται)", AutoSize = true };
        private readonly RadioButton rbSql = new RadioButton { Text = "Χρήστης και κωδικός SQL", AutoSize = true };
        private readonly TextBox txtUser = new TextBox { Width = 200 };
        private readonly TextBox txtPassword = new TextBox { Width = 200, UseSystemPasswordChar = true };
        /// <summary>
        /// Left editable so a database name can be typed. CurrentLogin reads its Text, while
        /// FindServer and ListDatabasesAsync replace its Items with discovered names.
        /// </summary>
        private readonly ComboBox cboDatabase = new ComboBox { Width = 320 };
        private readonly Button btnDatabases = Ui.Button("↻ Λίστα βάσεων");
        private readonly Button btnTest = Ui.Button("Δοκιμή σύνδεσης");

        /// <summary>
        /// Shared status line written by FindServer, ListDatabasesAsync, TestAsync and
        /// ShowConnectionError, with its colour showing the outcome. A maximum width of 560 and
        /// height of 0 make long messages wrap and grow downward.
        /// </summary>
        private readonly Label lblTest = new Label
        {
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Font = Ui.BaseFont,
            Margin = new Padding(3, 6, 3, 3)
        };

        private readonly CheckBox chkAdmin = new CheckBox
        {
            Text = "Εκκίνηση πάντα ως Διαχειριστής (χρειάζεται σε ορισμένες εγκαταστάσεις ERP)",
            AutoSize = true
        };

        /// <summary>
        /// Added to the layout only when the process is not already elevated; see ErpTab.
        /// </summary>
        private readonly Button btnRestartAdmin = Ui.Button("Επανεκκίνηση ως Διαχειριστής τώρα");

        private readonly TextBox txtEmail = new TextBox { Width = 320 };
        private readonly TextBox txtFsaPassword = new TextBox { Width = 220, UseSystemPasswordChar = true };

        /// <summary>
        /// Toggles masking of the FSA password box only; the SQL password stays masked.
        /// </summary>
        private readonly CheckBox chkShowPassword = new CheckBox
        {
            Text = "εμφάνιση",
            AutoSize = true,
            Margin = new Padding(6, 5, 3, 3)
        };

        private readonly CheckBox chkAutoLogin = new CheckBox
        {
            Text = "Αυτόματη σύνδεση στην πλατφόρμα ΦΣΑ",
            AutoSize = true
        };

        private readonly CheckBox chkAccept = new CheckBox
        {
            Text = "Έχω διαβάσει και αποδέχομαι τους όρους και την ενημέρωση για τα προσωπικά δεδομένα της πλατφόρμας ΦΣΑ\n(το σχετικό κουτάκι της σύνδεσης θα επιλέγεται αυτόματα)",
            AutoSize = true
        };

        // Καρτέλα «Κωδικοί ΦΣΑ»
        private readonly DataGridView gridCodes = new DataGridView
        {
            Dock = DockStyle.Fill,
            AllowUserToAddRows = false,
            RowHeadersVisible = false,
            SelectionMode = DataGridViewSelectionMode.FullRowSelect,
            BackgroundColor = SystemColors.Window
        };

        // Καρτέλα «Ενημερώσεις»
        private readonly TextBox txtUpdateUrl = new TextBox { Width = 460 };

        private readonly CheckBox chkCheckUpdates = new CheckBox
        {
            Text = "Έλεγχος για νέα έκδοση κατά την εκκίνηση",
            AutoSize = true
        };

        /// <summary>
        /// Tabs must be built before LoadValues because ErpTab fills cboErp, and LoadValues selects
        /// from those items, falling back to Items[0].
        /// </summary>
        public SettingsForm(AppSettings settings)
        {
            this.settings = settings;
            Text = "Ρυθμίσεις — Έντυπο ΦΣΑ";
            Font = Ui.BaseFont;
            Width = 760;
            Height = 600;
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            MaximizeBox = false;

            var tabs = new TabControl { Dock = DockStyle.Fill };
            tabs.TabPages.Add(ErpTab());
            tabs.TabPages.Add(FsaTab());
            tabs.TabPages.Add(CodesTab());
            tabs.TabPages.Add(UpdatesTab());

            var ok = Ui.Button("OK", width: 100);
            var cancel = Ui.Button("Άκυρο", width: 100);
            // OK has no DialogResult of its own. Save sets it only after Apply succeeds, so
            // invalid input keeps the dialog open.
            ok.Click += (s, e) => Save();
            cancel.DialogResult = DialogResult.Cancel;
            // Lets the Esc key close the dialog with the Cancel result.
            CancelButton = cancel;

            var buttons = new FlowLayoutPanel
            {
                Dock = DockStyle.Bottom,
                AutoSize = true,
                FlowDirection = FlowDirection.RightToLeft,
                Padding = new Padding(6)
            };
            // The panel flows right to left, so Cancel, added first, sits at the right edge with
            // OK to its left.
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);

            Controls.Add(tabs);
            // Tabs is added before the button bar so the bottom-docked bar claims its space first
            // and the Fill-docked tab control takes only what remains.
            Controls.Add(buttons);

            LoadValues();

            MaximizeBox = true;
            Ui.ScaleToScreen(this);
            Ui.FitToScreen(this);
        }

        /// <summary>
        /// Two-column layout: the first column sizes to its label and the second takes all
        /// remaining width. AutoScroll lets long tabs scroll instead of clipping.
        /// </summary>
        private static TableLayoutPanel Grid()
        {
            return new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 2,
                Padding = new Padding(10),
                AutoScroll = true,
                ColumnStyles =
                {
                    new ColumnStyle(SizeType.AutoSize),
                    new ColumnStyle(SizeType.Percent, 100f)
                }
            };
        }

        /// <summary>
        /// Each call adds one auto-height row with a label cell and a control cell. A null label
        /// still adds an empty Label so every row fills both columns and the next row starts in the
        /// left column. Several controls are wrapped in a non-wrapping FlowLayoutPanel so they
        /// share the second cell.
        /// </summary>
        private static void AddRow(TableLayoutPanel t, string label, params Control[] controls)
        {
            t.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            t.Controls.Add(label == null ? new Label() : Ui.Label(label));
            if (controls.Length == 1)
            {
                t.Controls.Add(controls[0]);
            }
            else
            {
                var flow = new FlowLayoutPanel
                {
                    AutoSize = true,
                    WrapContents = false,
                    Margin = new Padding(0)
                };
                flow.Controls.AddRange(controls);
                t.Controls.Add(flow);
            }
        }

        /// <summary>
        /// Lays out the connection rows with «Find server» above the server field, then wires the
        /// handlers. It is called once from the constructor and adds one combo item for each
        /// provider in ErpRegistry.All.
        /// </summary>
        private TabPage ErpTab()
        {
            var page = new TabPage("① ERP");
            var grid = Grid();

            foreach (var p in ErpRegistry.All)
            {
                cboErp.Items.Add(new ErpItem(p));
            }

            AddRow(grid, null, Ui.Label(
                "Πρώτα επιλέξτε τον τρόπο σύνδεσης και πατήστε «Εύρεση server». " +
                "Μετά συμπληρώστε τα στοιχεία της πλατφόρμας στην καρτέλα «② ΦΣΑ».", Ui.BoldFont));
            AddRow(grid, "ERP του φαρμακείου:", cboErp);
            AddRow(grid, "Σύνδεση με:", rbWindows, rbSql);
            AddRow(grid, "Χρήστης SQL:", txtUser);
            AddRow(grid, "Κωδικός SQL:", txtPassword);

            btnFind.Font = Ui.BoldFont;
            btnFind.Height = 34;
            AddRow(grid, null, btnFind);

            AddRow(grid, "Server (SQL):", txtServer);
            AddRow(grid, "Βάση δεδομένων:", cboDatabase, btnDatabases);
            AddRow(grid, null, btnTest);
            AddRow(grid, null, lblTest);

            AddRow(grid, null, chkAdmin);
            var adminState = Ui.Label(
                Elevation.IsElevated
                    ? "Η εφαρμογή τρέχει τώρα ως Διαχειριστής."
                    : "Η εφαρμογή τρέχει τώρα χωρίς δικαιώματα Διαχειριστή.",
                color: Ui.Muted);
            AddRow(grid, null, adminState);
            // The restart button is offered only to a non-elevated process.
            if (!Elevation.IsElevated)
            {
                AddRow(grid, null, btnRestartAdmin);
            }

            page.Controls.Add(grid);

            rbWindows.CheckedChanged += (s, e) => UpdateAuthFields();
            btnFind.Click += (s, e) => FindServer();
            // From this button, errors may raise the elevation prompt (showErrors: true). Listing
            // and testing run asynchronously so the form stays responsive.
            btnDatabases.Click += async (s, e) => await ListDatabasesAsync(showErrors: true);
            btnTest.Click += async (s, e) => await TestAsync();
            btnRestartAdmin.Click += (s, e) => RestartAsAdmin();

            return page;
        }

        private TabPage FsaTab()
        {
            var page = new TabPage("② ΦΣΑ");
            var grid = Grid();

            AddRow(grid, null, Ui.Label(
                "Τα στοιχεία με τα οποία μπαίνετε στο www.fsa-platforma.gr. Ο «Κωδικός πλατφόρμας " +
                "ΦΣΑ» είναι ο κωδικός πρόσβασης (password),\nόχι ο κωδικός μέλους ή ο αριθμός του " +
                "φαρμακείου στον Σύλλογο.", color: Ui.Muted));

            AddRow(grid, "Email πλατφόρμας ΦΣΑ:", txtEmail);
            AddRow(grid, "Κωδικός πλατφόρμας ΦΣΑ:", txtFsaPassword, chkShowPassword);
            AddRow(grid, null, chkAutoLogin);
            AddRow(grid, null, chkAccept);

            AddRow(grid, null, Ui.Label(
                "Ο κωδικός αποθηκεύεται κρυπτογραφημένος για τον τρέχοντα χρήστη " +
                "των Windows σε αυτόν τον υπολογιστή.", color: Ui.Muted));

            // Checked means «show», so password masking is its inverse.
            chkShowPassword.CheckedChanged += (s, e) => txtFsaPassword.UseSystemPasswordChar = !chkShowPassword.Checked;

            page.Controls.Add(grid);
            return page;
        }

        /// <summary>
        /// Rows are filled later by LoadValues. Removing a row only changes the grid; Apply then
        /// rebuilds CodeOverrides from the remaining rows, so removed keys disappear and their
        /// labels are pruned.
        /// </summary>
        private TabPage CodesTab()
        {
            var page = new TabPage("Κωδικοί ΦΣΑ");
            var root = new TableLayoutPanel
            {
                Dock = DockStyle.Fill,
                ColumnCount = 1,
                Padding = new Padding(10)
            };
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));
            root.RowStyles.Add(new RowStyle(SizeType.Percent, 100f));
            root.RowStyles.Add(new RowStyle(SizeType.AutoSize));

            root.Controls.Add(Ui.Label(
                "Οι κωδικοί ΦΣΑ που ορίσατε εσείς για συγκεκριμένα παραστατικά (κενό = να μη δηλώνεται).\n" +
                "Οι υπόλοιποι προκύπτουν αυτόματα από το ERP.", color: Ui.Muted));

            gridCodes.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "label",
                HeaderText = "Παραστατικό ERP",
                ReadOnly = true,
                AutoSizeMode = DataGridViewAutoSizeColumnMode.Fill
            });
            gridCodes.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "code",
                HeaderText = "Κωδ. ΦΣΑ",
                Width = 80
            });
            gridCodes.Columns.Add(new DataGridViewTextBoxColumn
            {
                Name = "name",
                HeaderText = "Ταμείο ΦΣΑ",
                ReadOnly = true,
                Width = 200
            });
            root.Controls.Add(gridCodes);

            var remove = Ui.Button("Επαναφορά επιλεγμένων στην αυτόματη αντιστοίχιση");
            remove.Click += (s, e) =>
            {
                foreach (DataGridViewRow r in gridCodes.SelectedRows)
                {
                    gridCodes.Rows.Remove(r);
                }
            };
            root.Controls.Add(remove);

            page.Controls.Add(root);
            return page;
        }

        private TabPage UpdatesTab()
        {
            var page = new TabPage("Ενημερώσεις");
            var grid = Grid();

            AddRow(grid, "Έκδοση:", Ui.Label(AppInfo.VersionText, Ui.BoldFont));
            AddRow(grid, "Διεύθυνση update.json:", txtUpdateUrl);
            // The hint depends on whether a built-in default manifest URL exists, which is what an
            // empty field falls back to.
            AddRow(grid, null, Ui.Label(string.IsNullOrEmpty(AppInfo.DefaultUpdateManifestUrl)
                ? "Κενό: δεν γίνεται έλεγχος για ενημερώσεις."
                : "Κενό: χρησιμοποιείται η προεπιλογή " + AppInfo.DefaultUpdateManifestUrl,
                color: Ui.Muted));
            AddRow(grid, null, chkCheckUpdates);

            page.Controls.Add(grid);
            return page;
        }

        private void LoadValues()
        {
            // If the stored provider id matches no registered provider, the first provider is
            // selected, so SelectedProvider always has an item.
            cboErp.SelectedItem = cboErp.Items.Cast<ErpItem>()
                .FirstOrDefault(i => i.Provider.Id == settings.ErpProviderId) ?? cboErp.Items[0];
            txtServer.Text = settings.Erp.Server ?? "";
            rbWindows.Checked = settings.Erp.WindowsAuthentication;
            rbSql.Checked = !settings.Erp.WindowsAuthentication;
            txtUser.Text = settings.Erp.User ?? "";
            txtPassword.Text = settings.Erp.Password ?? "";
            // Set as Text rather than as a selected item because the list stays empty until
            // discovery or listing runs.
            cboDatabase.Text = settings.Erp.Database ?? "";
            chkAdmin.Checked = settings.AlwaysRunAsAdmin;

            txtEmail.Text = settings.FsaEmail ?? "";
            txtFsaPassword.Text = settings.FsaPassword ?? "";
            chkAutoLogin.Checked = settings.FsaAutoLogin;
            chkAccept.Checked = settings.FsaAcceptTerms;

            // Overrides are sorted by their display label, or by their key when no label exists.
            // For example, key "B2" with no label sorts before a key labelled "Receipt".
            foreach (var kv in settings.CodeOverrides.OrderBy(k =>
                settings.CodeOverrideLabels.TryGetValue(k.Key, out var l) ? l : k.Key))
            {
                string label;
                if (!settings.CodeOverrideLabels.TryGetValue(kv.Key, out label))
                {
                    label = kv.Key;
                }
                // The third column shows «not declared» for an empty code, otherwise the catalog
                // name or blank when the catalog has none.
                var idx = gridCodes.Rows.Add(label, kv.Value,
                    string.IsNullOrEmpty(kv.Value)
                        ? "(δεν δηλώνεται)"
                        : FsaCodeCatalog.NameOf(kv.Value, settings) ?? "");
                // The original key goes into Tag because the visible label can differ from it;
                // Apply reads keys back only from Tag.
                gridCodes.Rows[idx].Tag = kv.Key;
            }

            txtUpdateUrl.Text = settings.UpdateManifestUrl ?? "";
            chkCheckUpdates.Checked = settings.CheckUpdatesOnStart;

            // Called explicitly because assigning Checked raises CheckedChanged only when the
            // value actually changes, which can leave the SQL fields in their default state.
            UpdateAuthFields();
        }

        /// <summary>
        /// SQL user and password are editable only when SQL authentication is chosen.
        /// </summary>
        private void UpdateAuthFields()
        {
            txtUser.Enabled = rbSql.Checked;
            txtPassword.Enabled = rbSql.Checked;
        }

        private IErpProvider SelectedProvider
        {
            // Assumes an item is selected, which LoadValues guarantees.
            get { return ((ErpItem)cboErp.SelectedItem).Provider; }
        }

        /// <summary>
        /// Snapshot of the connection controls. Server, database and user are trimmed but the
        /// password is not. The password is set only under SQL authentication, and the timeout has
        /// no control, so it is copied from the saved settings. Apply reads PasswordProtected from
        /// this object.
        /// </summary>
        private ErpConnectionSettings CurrentLogin()
        {
            var login = new ErpConnectionSettings
            {
                Server = txtServer.Text.Trim(),
                Database = cboDatabase.Text.Trim(),
                WindowsAuthentication = rbWindows.Checked,
                User = txtUser.Text.Trim(),
                ConnectTimeoutSeconds = settings.Erp.ConnectTimeoutSeconds
            };
            if (rbSql.Checked)
            {
                login.Password = txtPassword.Text;
            }
            return login;
        }

        private void FindServer()
        {
            // An unimplemented provider gets only an informational message, with no discovery.
            if (!SelectedProvider.IsImplemented)
            {
                Ui.Info(this, "Το " + SelectedProvider.DisplayName + " δεν υποστηρίζεται ακόμη.");
                return;
            }

            using (var dlg = new DiscoveryForm(SelectedProvider, CurrentLogin()))
            {
                var result = dlg.ShowDialog(this);
                // The discovery dialog returning Retry is handled as a request to restart
                // elevated, which first applies and saves the settings.
                if (result == DialogResult.Retry)
                {
                    RestartAsAdmin();
                    return;
                }
                if (result != DialogResult.OK || dlg.Selected == null)
                {
                    return;
                }

                txtServer.Text = dlg.Selected.DataSource;
                cboDatabase.Items.Clear();
                foreach (var d in dlg.Selected.Databases)
                {
                    cboDatabase.Items.Add(d.Name);
                }
                cboDatabase.Text = dlg.Selected.Database ?? "";
                lblTest.ForeColor = Ui.Ok;
                // Leading check marks and spaces are stripped from the status text so exactly one
                // ✔ prefix appears.
                lblTest.Text = "✔ " + dlg.Selected.StatusText.TrimStart('✔', ' ');
            }
        }

        private async Task ListDatabasesAsync(bool showErrors)
        {
            // Login and provider are read here on the UI thread, before Task.Run, so the worker
            // never touches controls. The code after the await updates the combo box.
            var login = CurrentLogin();
            var provider = SelectedProvider;
            try
            {
                UseWaitCursor = true;
                var dbs = await Task.Run(() => SqlServerDiscovery.ListErpDatabases(login, provider));
                cboDatabase.Items.Clear();
                foreach (var d in dbs)
                {
                    cboDatabase.Items.Add(d.Name);
                }
                // A typed name that is among the results is kept. If the field is blank or the
                // name is not found, the first result is chosen. Example: typed "X", results "A"
                // and "B", so the field becomes "A".
                if (dbs.Count > 0 && (string.IsNullOrWhiteSpace(cboDatabase.Text)
                                      || dbs.All(d => d.Name != cboDatabase.Text)))
                {
                    cboDatabase.Text = dbs[0].Name;
                }

                lblTest.ForeColor = dbs.Count > 0 ? Ui.Ok : Ui.Warn;
                lblTest.Text = dbs.Count > 0
                    ? "Βάσεις " + provider.DisplayName + ": " + string.Join(", ", dbs.Select(d => d.ToString()))
                      + "\nΠροτείνεται: " + dbs[0].Name
                    : "Δεν βρέθηκε βάση " + provider.DisplayName + " σε αυτόν τον server.";
            }
            catch (ErpException ex)
            {
                ShowConnectionError(ex, showErrors);
            }
            finally
            {
                // Runs on success and failure alike, so the wait cursor never sticks.
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// Checks connectivity by listing the provider's databases and then looking for the typed
        /// database among them, ignoring case. It reports success, a server reached without that
        /// database, or a connection error that always allows the elevation prompt.
        /// </summary>
        private async Task TestAsync()
        {
            var login = CurrentLogin();
            var provider = SelectedProvider;
            lblTest.ForeColor = Ui.Muted;
            lblTest.Text = "Δοκιμή…";
            try
            {
                UseWaitCursor = true;
                var dbs = await Task.Run(() => SqlServerDiscovery.ListErpDatabases(login, provider));
                var match = dbs.FirstOrDefault(d => string.Equals(d.Name, login.Database, StringComparison.OrdinalIgnoreCase));
                if (match != null)
                {
                    lblTest.ForeColor = Ui.Ok;
                    // When another database is listed first, a warning is added, since the first
                    // entry is treated as the more recent one.
                    lblTest.Text = "✔ Η σύνδεση πέτυχε: " + match
                        + (dbs.Count > 0 && dbs[0] != match ? "\nΠροσοχή: η βάση " + dbs[0].Name + " φαίνεται πιο πρόσφατη." : "");
                }
                else
                {
                    lblTest.ForeColor = Ui.Warn;
                    lblTest.Text = "Η σύνδεση με τον server πέτυχε, αλλά η βάση «" + login.Database +
                        "» δεν είναι βάση " + provider.DisplayName + "." +
                        (dbs.Count > 0 ? " Διαθέσιμες: " + string.Join(", ", dbs.Select(d => d.Name)) : "");
                }
            }
            catch (ErpException ex)
            {
                ShowConnectionError(ex, dialog: true);
            }
            finally
            {
                UseWaitCursor = false;
            }
        }

        /// <summary>
        /// The label is always updated. The confirmation appears only when the exception suggests
        /// elevation and the caller allows dialogs, and restarting happens only if the user agrees.
        /// </summary>
        private void ShowConnectionError(ErpException ex, bool dialog)
        {
            lblTest.ForeColor = Ui.Bad;
            lblTest.Text = "✖ " + ex.Message;
            if (ex.SuggestElevation && dialog && Ui.Confirm(
                this, ex.Message + "\n\nΘέλετε επανεκκίνηση ως Διαχειριστής; Οι ρυθμίσεις αποθηκεύονται πρώτα.",
                MessageBoxIcon.Exclamation))
            {
                RestartAsAdmin();
            }
        }

        /// <summary>
        /// Applies and persists the settings first so the elevated instance starts with them.
        /// Nothing happens if Apply rejects a value, and the application exits only when
        /// RestartElevated reports success, otherwise this form stays open.
        /// </summary>
        private void RestartAsAdmin()
        {
            if (!Apply())
            {
                return;
            }
            settings.Save();
            if (Elevation.RestartElevated("--no-elevate"))
            {
                Application.Exit();
            }
        }

        /// <summary>
        /// Closes with OK only after every field passes Apply's checks.
        /// </summary>
        private void Save()
        {
            if (!Apply())
            {
                return;
            }
            DialogResult = DialogResult.OK;
            Close();
        }

        /// Μεταφορά των ορατών τους πεδίων στο settings. false = δεν έγινε αποθήκευση.
        private bool Apply()
        {
            // An unimplemented provider blocks applying any of the settings.
            var provider = SelectedProvider;
            if (!provider.IsImplemented)
            {
                Ui.Info(this, "Το " + provider.DisplayName + " δεν υποστηρίζεται ακόμη. Επιλέξτε άλλο ERP.");
                return false;
            }

            var login = CurrentLogin();
            settings.ErpProviderId = provider.Id;
            settings.Erp.Server = login.Server;
            settings.Erp.Database = login.Database;
            settings.Erp.WindowsAuthentication = login.WindowsAuthentication;
            settings.Erp.User = login.User;
            // The protected password is stored only under SQL authentication and is cleared to
            // null for Windows authentication.
            settings.Erp.PasswordProtected = rbSql.Checked ? login.PasswordProtected : null;
            settings.AlwaysRunAsAdmin = chkAdmin.Checked;

            settings.FsaEmail = txtEmail.Text.Trim();
            settings.FsaPassword = txtFsaPassword.Text;
            settings.FsaAutoLogin = chkAutoLogin.Checked;
            settings.FsaAcceptTerms = chkAccept.Checked;

            // CodeOverrides is rebuilt entirely from the grid rows, so rows removed in the grid
            // drop out.
            settings.CodeOverrides.Clear();
            foreach (DataGridViewRow row in gridCodes.Rows)
            {
                var key = (string)row.Tag;
                // An empty cell has a null value, which becomes the empty string meaning «not
                // declared».
                var code = Convert.ToString(row.Cells["code"].Value)?.Trim() ?? "";
                // Only digits are accepted, but empty is allowed. The first non-numeric code stops
                // Apply and returns false.
                if (code.Length > 0 && !code.All(char.IsDigit))
                {
                    Ui.Info(this, "Ο κωδικός ΦΣΑ «" + code + "» δεν είναι αριθμός.");
                    return false;
                }
                // Leading zeros are removed: "007" is stored as "7", and "000" becomes empty, the
                // same as «not declared».
                settings.CodeOverrides[key] = code.TrimStart('0');
            }
            // Labels whose key no longer has an override are removed. ToList takes a snapshot
            // because removing from a dictionary while enumerating its Keys throws.
            foreach (var key in settings.CodeOverrideLabels.Keys.Where(k => !settings.CodeOverrides.ContainsKey(k)).ToList())
            {
                settings.CodeOverrideLabels.Remove(key);
            }

            var url = txtUpdateUrl.Text.Trim();
            Uri parsed;
            // An empty URL is allowed and means the default or no checking; anything else must
            // parse as an absolute URI.
            if (url.Length > 0 && !Uri.TryCreate(url, UriKind.Absolute, out parsed))
            {
                Ui.Info(this, "Η διεύθυνση ενημερώσεων δεν είναι έγκυρη.");
                return false;
            }
            settings.UpdateManifestUrl = url;
            settings.CheckUpdatesOnStart = chkCheckUpdates.Checked;
            return true;
        }

        /// <summary>
        /// Wraps a provider so the combo box shows its DisplayName through ToString while keeping
        /// the provider reachable.
        /// </summary>
        private sealed class ErpItem
        {
            public ErpItem(IErpProvider provider)
            {
                Provider = provider;
            }

            public IErpProvider Provider { get; }

            public override string ToString()
            {
                return Provider.DisplayName;
            }
        }
    }
}
