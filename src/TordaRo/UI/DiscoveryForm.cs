/*
 * Dialog hosting a ServerFinder control. It starts the search once the window is shown, closes
 * with OK after a server is chosen, and closes with Retry when the finder requests elevation. The
 * OK button and the finder's Chosen event both go through Choose, which records Selected before
 * closing.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using TordaRo.Core;
using TordaRo.Erp;
using TordaRo.Erp.Sql;

namespace TordaRo.UI
{
    /// <summary>
    /// «Εύρεση server» των Ρυθμίσεων: ψάχνει τον SQL Server του ERP (ServerFinder) και
    /// επιστρέφει OK με τον server που διάλεξε ο χρήστης, ή Retry όταν ζητήθηκε
    /// επανεκκίνηση ως Διαχειριστής.
    /// </summary>
    internal sealed class DiscoveryForm : Form
    {
        private readonly ServerFinder finder = new ServerFinder { Dock = DockStyle.Fill };
        private readonly Button ok = Ui.Button("OK", width: 100);

        public DiscoveryForm(IErpProvider provider, ErpConnectionSettings login)
        {
            Text = "Εύρεση server — " + provider.DisplayName;
            Font = Ui.BaseFont;
            Width = 900;
            Height = 480;
            MinimumSize = new Size(600, 320);
            StartPosition = FormStartPosition.CenterParent;
            MinimizeBox = false;
            ShowInTaskbar = false;

            var cancel = Ui.Button("Άκυρο", width: 100);
            cancel.DialogResult = DialogResult.Cancel;
            CancelButton = cancel;
            ok.Enabled = false;
            ok.Click += (s, e) => Choose();

            var buttons = new FlowLayoutPanel { Dock = DockStyle.Bottom, AutoSize = true, FlowDirection = FlowDirection.RightToLeft, Padding = new Padding(6) };
            buttons.Controls.Add(cancel);
            buttons.Controls.Add(ok);
            Controls.Add(finder);
            Controls.Add(buttons);

            // The finder receives the login through a callback that always returns the object
            // passed to this constructor.
            finder.Configure(provider, () => login);
            // OK stays disabled while a search is running or while nothing is selected.
            finder.SelectionChanged += (s, e) => ok.Enabled = !finder.Searching && finder.Selected != null;
            finder.Chosen += (s, e) => Choose();
            // Setting DialogResult on a modal form closes it, so an elevation request ends the
            // dialog with Retry.
            finder.ElevationRequested += (s, e) => DialogResult = DialogResult.Retry;
            // The search is awaited inside the Shown handler, so it runs without blocking the
            // window from appearing.
            Shown += async (s, e) => await finder.SearchAsync();

            Ui.ScaleToScreen(this);
            Ui.FitToScreen(this);
        }

        /// <summary>Ο server που επιλέχθηκε (μόνο χρησιμοποιήσιμος).</summary>
        public DiscoveredServer Selected { get; private set; }

        private void Choose()
        {
            Selected = finder.Selected;
            // With nothing selected, the dialog stays open.
            if (Selected != null)
            {
                DialogResult = DialogResult.OK;
            }
        }
    }
}
