/*
 * Lets the user pick one ERP database when discovery found it on more than one server. Distinct
 * drops unusable results and collapses duplicates reached through different addresses, comparing
 * instance name plus database case-insensitively. Choose then lists what remains in a modal list
 * view and returns the picked entry, or null.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    /// <summary>Επιλογή ανάμεσα σε περισσότερους από έναν server με βάση του ERP.</summary>
    internal static class ChooseServerDialog
    {
        /// <summary>Οι χρησιμοποιήσιμοι server, κάθε βάση του ERP μία φορά, όσες διευθύνσεις κι αν την έφτασαν.</summary>
        public static List<DiscoveredServer> Distinct(IEnumerable<DiscoveredServer> servers)
        {
            // The first entry of each group is kept, so input order decides which data source
            // survives. Two usable results for the same instance and database reached by different
            // addresses become one.
            return servers
                .Where(s => s.IsUsable)
                .GroupBy(s => (s.Instance.DisplayName + "|" + s.Database).ToUpperInvariant())
                .Select(g => g.First())
                .ToList();
        }

        /// <summary>Λίστα για να διαλέξει ο χρήστης έναν server· null αν ακυρώσει.</summary>
        public static DiscoveredServer Choose(IWin32Window owner, string erpName, List<DiscoveredServer> choices)
        {
            // The window is resizable down to its minimum size, and the list fills the space.
            using (var form = new Form
            {
                Text = "Επιλογή server — Έντυπο ΦΣΑ",
                Font = Ui.BaseFont,
                Width = 820,
                Height = 380,
                MinimumSize = new Size(560, 280),
                StartPosition = FormStartPosition.CenterParent,
                MinimizeBox = false,
                ShowInTaskbar = false
            })
            {
                var text = Ui.Label("Βρέθηκε βάση του " + erpName + " σε περισσότερους από έναν server.\n" +
                    "Διαλέξτε αυτόν στον οποίο δουλεύει το ERP του φαρμακείου.");
                text.Dock = DockStyle.Top;
                text.Padding = new Padding(6, 6, 6, 8);

                var list = new ListView
                {
                    Dock = DockStyle.Fill, View = View.Details, FullRowSelect = true,
                    GridLines = true, HideSelection = false, MultiSelect = false
                };
                list.Columns.Add("Server", 270);
                list.Columns.Add("Σύνδεση", 150);
                list.Columns.Add("Βάση δεδομένων", 340);
                foreach (var choice in choices)
                {
                    // Each row carries its DiscoveredServer in Tag, which is read back after the
                    // dialog closes. The last column shows Best through its ToString.
                    list.Items.Add(new ListViewItem(new[]
                    {
                        choice.Instance.DisplayName + (choice.Instance.IsLocal ? " (αυτός ο υπολογιστής)" : ""),
                        choice.DataSource,
                        choice.Best.ToString()
                    }) { Tag = choice });
                }
                if (list.Items.Count > 0)
                {
                    // The first row is preselected so the user can accept it straight away.
                    list.Items[0].Selected = true;
                }

                var ok = Ui.Button("Επιλογή", width: 110);
                var cancel = Ui.Button("Άκυρο", width: 110);
                ok.DialogResult = DialogResult.OK;
                cancel.DialogResult = DialogResult.Cancel;
                form.AcceptButton = ok;
                form.CancelButton = cancel;
                // OK is enabled only while a row is selected.
                list.SelectedIndexChanged += (s, e) => ok.Enabled = list.SelectedItems.Count > 0;
                // Setting DialogResult closes the modal form, so a double-click on a selected row
                // accepts it like OK.
                list.DoubleClick += (s, e) =>
                {
                    if (list.SelectedItems.Count > 0)
                    {
                        form.DialogResult = DialogResult.OK;
                    }
                };

                var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
                buttons.Controls.Add(cancel);
                buttons.Controls.Add(ok);

                // Docked controls lay out in reverse order of adding: the buttons and label take
                // their edges first and the list fills the rest.
                form.Controls.Add(list);
                form.Controls.Add(text);
                form.Controls.Add(buttons);
                Ui.ScaleToScreen(form);
                Ui.FitToScreen(form);

                // Returns null on cancel or when no row is selected, even if the result was OK.
                return form.ShowDialog(owner) == DialogResult.OK && list.SelectedItems.Count > 0
                    ? (DiscoveredServer)list.SelectedItems[0].Tag
                    : null;
            }
        }
    }
}
