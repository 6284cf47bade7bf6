/*
 * Builds and shows a modal message dialog and reports whether its first button was chosen. The
 * text goes into a read-only multi-line TextBox. The measured height of that text sizes the
 * window, up to a cap beyond which the box scrolls. Buttons sit in a right-to-left strip, so the
 * optional second button lands rightmost with the first to its left. The form and its controls are
 * disposed when the call returns.
 */
using System;
using System.Drawing;
using System.Windows.Forms;

namespace TordaRo.UI
{
    /// <summary>Ερώτηση ή μήνυμα με την εμφάνιση της εφαρμογής.</summary>
    internal static class AskDialog
    {
        /// <summary>
        /// Δείχνει το κείμενο με τα κουμπιά <paramref name="yes"/> και <paramref name="no"/> (κανένα δεύτερο κουμπί όταν
        /// είναι null)· true όταν πατηθεί το πρώτο. Το <paramref name="accent"/> χρωματίζει τον τίτλο και το πρώτο κουμπί.
        /// </summary>
        public static bool Ask(IWin32Window owner, string title, string text, string yes, string no = null, Color? accent = null)
        {
            // Without an owner, the dialog centres on screen and appears in the taskbar, so it
            // stays reachable when no other window is open.
            using (var form = new Form
            {
                Text = title + " — Έντυπο ΦΣΑ",
                Font = Ui.BaseFont,
                FormBorderStyle = FormBorderStyle.FixedDialog,
                StartPosition = owner == null ? FormStartPosition.CenterScreen : FormStartPosition.CenterParent,
                MinimizeBox = false,
                MaximizeBox = false,
                ShowInTaskbar = owner == null,
                BackColor = Color.White,
                ClientSize = new Size(560, 200)
            })
            {
                // The default near-black colour applies only to the heading. The first button
                // keeps its standard look unless an accent is given.
                Color color = accent ?? Color.FromArgb(30, 30, 30);
                var heading = Ui.Label(title, Ui.TitleFont, color);
                heading.Dock = DockStyle.Top;
                heading.Padding = new Padding(14, 12, 14, 4);

                // Μακριά κείμενα (π.χ. λίστα παραστατικών) κυλούν μέσα στο παράθυρο.
                var body = new TextBox
                {
                    Text = (text ?? "").Replace("\r\n", "\n").Replace("\n", Environment.NewLine),
                    Multiline = true,
                    ReadOnly = true,
                    BorderStyle = BorderStyle.None,
                    BackColor = Color.White,
                    TabStop = false,
                    Dock = DockStyle.Fill,
                    Font = Ui.BaseFont
                };
                int width = 520;
                // Wrapped text height at 510 px wide, plus an 8 px margin.
                int height = TextRenderer.MeasureText(body.Text + " ", Ui.BaseFont, new Size(width - 10, 0), TextFormatFlags.WordBreak).Height + 8;
                // Above 420 px, the dialog stops growing and the text box scrolls instead.
                if (height > 420)
                {
                    body.ScrollBars = ScrollBars.Vertical;
                    height = 420;
                }
                var bodyPanel = new Panel { Dock = DockStyle.Fill, Padding = new Padding(18, 6, 14, 6) };
                bodyPanel.Controls.Add(body);

                var first = Ui.Button(yes);
                first.MinimumSize = new Size(110, 30);
                // Clicking sets DialogResult to OK, which closes the form; Ask tests for exactly
                // that result.
                first.DialogResult = DialogResult.OK;
                if (accent != null)
                {
                    first.BackColor = accent.Value;
                    first.ForeColor = Color.White;
                    first.UseVisualStyleBackColor = false;
                }
                form.AcceptButton = first;

                var buttons = new FlowLayoutPanel
                {
                    Dock = DockStyle.Bottom,
                    AutoSize = true,
                    FlowDirection = FlowDirection.RightToLeft,
                    Padding = new Padding(10, 8, 10, 10),
                    BackColor = Color.FromArgb(243, 243, 243)
                };
                if (no != null)
                {
                    var second = Ui.Button(no);
                    second.MinimumSize = new Size(110, 30);
                    second.DialogResult = DialogResult.Cancel;
                    form.CancelButton = second;
                    buttons.Controls.Add(second);
                }
                else
                {
                    // With a single button, Esc presses it and Ask returns true. Only the window's
                    // close box then gives false.
                    form.CancelButton = first;
                }
                buttons.Controls.Add(first);

                // Docked controls are laid out in reverse order of adding, so the buttons and
                // heading claim their edges first and bodyPanel fills what remains.
                form.Controls.Add(bodyPanel);
                form.Controls.Add(heading);
                form.Controls.Add(buttons);
                // 32 px of side padding around the 520 px text area. The height adds the heading,
                // the button strip and two 12 px gaps.
                form.ClientSize = new Size(width + 32, height + heading.PreferredHeight + 12 + buttons.PreferredSize.Height + 12);
                // Focus is moved once the window is visible, so the first button starts focused
                // and Enter presses it.
                form.Shown += (s, e) => first.Focus();
                Ui.ScaleToScreen(form);
                Ui.FitToScreen(form);

                DialogResult result = form.ShowDialog(owner);
                // Any result other than OK, including closing the window, counts as no.
                return result == DialogResult.OK;
            }
        }
    }
}
