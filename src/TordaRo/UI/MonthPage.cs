/*
 * Builds the first page, where the user picks the reference month and year for the ERP read and
 * sees whether the ERP is set up. A centred, scrollable single-column table stacks a title, a
 * hint, the month/year picker, the ERP line with a settings link, a step outline and a status
 * label. The hosting form reads and writes the choice through SelectedMonth, pushes text through
 * SetErp and SetStatus, and locks the picker with SetEnabled. It handles the settings link by
 * listening to SettingsRequested.
 */
using System;
using System.Drawing;
using System.Linq;
using System.Windows.Forms;
using TordaRo.Erp;

namespace TordaRo.UI
{
    /// <summary>First page: which month do we read from the ERP?</summary>
    internal sealed class MonthPage : UserControl
    {
        /// <summary>
        /// SelectedMonth maps combo index i to month i+1, so the names added in the constructor
        /// must be in calendar order.
        /// </summary>
        private readonly ComboBox cboMonth = new ComboBox
        {
            DropDownStyle = ComboBoxStyle.DropDownList,
            Width = 210,
            Font = new Font("Segoe UI", 14F),
        };

        /// <summary>
        /// These bounds also limit the SelectedMonth setter, because NumericUpDown.Value throws
        /// ArgumentOutOfRangeException for a year outside 2015–2100.
        /// </summary>
        private readonly NumericUpDown numYear = new NumericUpDown
        {
            Minimum = 2015,
            Maximum = 2100,
            Width = 100,
            Font = new Font("Segoe UI", 14F),
        };

        private readonly Label lblErp = new Label { AutoSize = true, Font = Ui.BaseFont, Margin = new Padding(3, 6, 3, 3) };
        private readonly LinkLabel lnkSettings = new LinkLabel { Text = "Αλλαγή ρυθμίσεων", AutoSize = true, Margin = new Padding(3, 6, 3, 3) };
        /// <summary>
        /// A MaximumSize height of 0 leaves the height free, so long status text wraps at 760
        /// pixels and the label grows downward.
        /// </summary>
        private readonly Label lblStatus = new Label { AutoSize = true, Font = new Font("Segoe UI", 10.5F), MaximumSize = new Size(760, 0), Margin = new Padding(3, 16, 3, 3) };

        public event EventHandler SettingsRequested;

        public MonthPage()
        {
            Dock = DockStyle.Fill;
            Font = Ui.BaseFont;
            BackColor = Color.White;

            cboMonth.Items.AddRange(ReferenceMonth.GreekNames.Cast<object>().ToArray());

            var layout = new TableLayoutPanel
            {
                AutoSize = true,
                ColumnCount = 1,
                Padding = new Padding(30, 26, 30, 20),
                Anchor = AnchorStyles.Top,
            };

            layout.Controls.Add(new Label
            {
                Text = "Για ποιον μήνα κάνετε την καταχώριση στο ΦΣΑ;",
                AutoSize = true,
                Font = new Font("Segoe UI", 16F, FontStyle.Bold),
                Margin = new Padding(3, 3, 3, 10),
            });

            layout.Controls.Add(new Label
            {
                Text = "Επιλέξτε τον μήνα αναφοράς: τον μήνα που αφορούν τα τιμολόγια των ταμείων (συνήθως ο προηγούμενος μήνας), όχι τον μήνα που εκδόθηκαν.",
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                Font = new Font("Segoe UI", 10.5F),
                ForeColor = Ui.Muted,
                Margin = new Padding(3, 3, 3, 16),
            });

            var picker = new FlowLayoutPanel { AutoSize = true, WrapContents = false };
            picker.Controls.Add(cboMonth);
            picker.Controls.Add(numYear);
            layout.Controls.Add(picker);

            var ready = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 18, 0, 0) };
            ready.Controls.Add(lblErp);
            ready.Controls.Add(lnkSettings);
            layout.Controls.Add(ready);

            layout.Controls.Add(new Label
            {
                Text = "Τι θα γίνει:   ① ανάκτηση των τιμολογίων από το ERP   →   ② έλεγχος από εσάς   →   ③ καταχώριση στην πλατφόρμα ΦΣΑ   →   ④ οριστικοποίηση από εσάς.",
                AutoSize = true,
                MaximumSize = new Size(760, 0),
                ForeColor = Ui.Muted,
                Margin = new Padding(3, 18, 3, 3),
            });
            layout.Controls.Add(lblStatus);

            var host = new Panel { Dock = DockStyle.Fill, AutoScroll = true };
            host.Controls.Add(layout);
            // This keeps the top-anchored layout centred by hand: with a host 1000 wide and a
            // layout 800 wide, Left becomes 100. When the host is narrower, Math.Max keeps Left at
            // 0 so the left edge stays reachable by scrolling.
            host.Resize += (s, e) => layout.Left = Math.Max(0, (host.ClientSize.Width - layout.Width) / 2);
            Controls.Add(host);

            // The click is only forwarded; if nothing subscribes, the null-conditional call does
            // nothing.
            lnkSettings.LinkClicked += (s, e) => SettingsRequested?.Invoke(this, EventArgs.Empty);
        }

        public ReferenceMonth SelectedMonth
        {
            // With March selected (index 2), this builds month 3 of the shown year. With nothing
            // selected, SelectedIndex is -1 and month 0 is passed on.
            get => new ReferenceMonth((int)numYear.Value, cboMonth.SelectedIndex + 1);
            set
            {
                // The month is set before the year, so if the year is rejected the combo has
                // already changed.
                cboMonth.SelectedIndex = value.Month - 1;
                numYear.Value = value.Year;
            }
        }

        public void SetErp(string text, bool configured)
        {
            lblErp.Text = text;
            // An unconfigured ERP shows its text in the warning colour.
            lblErp.ForeColor = configured ? SystemColors.ControlText : Ui.Bad;
        }

        public void SetStatus(string text, Color color)
        {
            lblStatus.Text = text;
            lblStatus.ForeColor = color;
        }

        /// <summary>
        /// Only the picker is locked; the settings link stays clickable.
        /// </summary>
        public void SetEnabled(bool enabled)
        {
            cboMonth.Enabled = enabled;
            numYear.Enabled = enabled;
        }
    }
}
