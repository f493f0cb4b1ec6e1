/*
 * Replaces the system message box with a self-drawn form whose button captions are fixed English
 * words, whatever the system language. The public Show overloads build an inner dialog, show it
 * modally and dispose it. The inner form sizes its label to the measured text, then lays out
 * right-aligned buttons from a table that maps each MessageBoxButtons value to captions, results
 * and Enter/Escape roles.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Windows.Forms;

namespace EvraTro
{
    internal static class EnglishMessageBox
    {
        public static DialogResult Show(string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            // The overload without an owner passes null, so the dialog is shown without a parent
            // window.
            return Show(null, text, caption, buttons, icon);
        }

        public static DialogResult Show(IWin32Window owner, string text, string caption, MessageBoxButtons buttons = MessageBoxButtons.OK, MessageBoxIcon icon = MessageBoxIcon.None)
        {
            using (var dlg = new EnglishMessageDialog(text, caption, buttons, icon))
            {
                return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            }
        }

        private sealed class EnglishMessageDialog : Form
        {
            public EnglishMessageDialog(string text, string caption, MessageBoxButtons buttons, MessageBoxIcon icon)
            {
                Text = caption;
                FormBorderStyle = FormBorderStyle.FixedDialog;
                MaximizeBox = false;
                MinimizeBox = false;
                ShowInTaskbar = false;
                StartPosition = FormStartPosition.CenterParent;
                Font = SystemFonts.MessageBoxFont;
                AutoScaleMode = AutoScaleMode.Font;

                Image iconImage = GetIconImage(icon);
                // Text starts at x = 64 when an icon occupies the 32 px box at x = 16, otherwise
                // at x = 20.
                int textLeft = iconImage == null ? 20 : 64;
                int clientWidth = 460;
                if (iconImage != null)
                {
                    Controls.Add(new PictureBox
                    {
                        Image = iconImage,
                        SizeMode = PictureBoxSizeMode.CenterImage,
                        Location = new Point(16, 16),
                        Size = new Size(32, 32)
                    });
                    // The icon bitmap was created just for this dialog, so it is disposed when the
                    // form is disposed.
                    Disposed += (sender, e) => iconImage.Dispose();
                }

                var label = new Label
                {
                    AutoSize = false,
                    Location = new Point(textLeft, 16),
                    Size = new Size(clientWidth - textLeft - 20, 1),
                    Text = text
                };
                // WinForms label may clip text by one line depending on DPI/theme metrics.
                // Compute required height first, then add a small safety buffer.
                Size measured = TextRenderer.MeasureText(
                    text,
                    Font,
                    new Size(label.Width, int.MaxValue),
                    TextFormatFlags.WordBreak | TextFormatFlags.TextBoxControl);
                // Height is never below 48 px, so a one-line message still lines up with the 32 px
                // icon, and 4 px is added to what was measured.
                label.Height = Math.Max(48, measured.Height + 4);
                Controls.Add(label);

                int buttonTop = label.Bottom + 24;
                List<Tuple<string, DialogResult, bool, bool>> specs = GetButtons(buttons);
                const int buttonWidth = 96;
                const int buttonHeight = 28;
                const int buttonGap = 10;

                // Buttons are right-aligned with a 20 px margin. For two buttons the total is 2 *
                // 96 + 10 = 202, so startX = 460 - 20 - 202 = 238.
                int totalWidth = specs.Count * buttonWidth + (specs.Count - 1) * buttonGap;
                int startX = clientWidth - 20 - totalWidth;
                for (int i = 0; i < specs.Count; i++)
                {
                    Tuple<string, DialogResult, bool, bool> spec = specs[i];
                    string buttonText = spec.Item1;
                    DialogResult result = spec.Item2;
                    bool isDefault = spec.Item3;
                    bool isCancel = spec.Item4;
                    var button = new Button
                    {
                        Text = buttonText,
                        DialogResult = result,
                        Size = new Size(buttonWidth, buttonHeight),
                        Location = new Point(startX + i * (buttonWidth + buttonGap), buttonTop)
                    };
                    Controls.Add(button);
                    // A button flagged as both default and cancel, as in the single-OK case,
                    // becomes both AcceptButton and CancelButton.
                    if (isDefault)
                        AcceptButton = button;
                    if (isCancel)
                        CancelButton = button;
                }

                // Height is whatever the label needs plus 24 px gap, 28 px buttons and 16 px
                // bottom margin; width stays fixed at 460.
                ClientSize = new Size(clientWidth, buttonTop + buttonHeight + 16);
            }

            private static Image GetIconImage(MessageBoxIcon icon)
            {
                // MessageBoxIcon aliases share these values, so Hand and Stop show the error icon,
                // Exclamation the warning icon and Asterisk the information icon.
                switch (icon)
                {
                    case MessageBoxIcon.Error: return SystemIcons.Error.ToBitmap();
                    case MessageBoxIcon.Warning: return SystemIcons.Warning.ToBitmap();
                    case MessageBoxIcon.Information: return SystemIcons.Information.ToBitmap();
                    case MessageBoxIcon.Question: return SystemIcons.Question.ToBitmap();
                    default: return null;
                }
            }

            /// <summary>
            /// Each tuple is caption, result, whether Enter triggers it, and whether Escape
            /// triggers it.
            /// </summary>
            private static List<Tuple<string, DialogResult, bool, bool>> GetButtons(MessageBoxButtons buttons)
            {
                switch (buttons)
                {
                    case MessageBoxButtons.OKCancel:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("OK", DialogResult.OK, true, false),
                            Tuple.Create("Cancel", DialogResult.Cancel, false, true)
                        };
                    case MessageBoxButtons.YesNo:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("Yes", DialogResult.Yes, true, false),
                            Tuple.Create("No", DialogResult.No, false, true)
                        };
                    case MessageBoxButtons.YesNoCancel:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("Yes", DialogResult.Yes, true, false),
                            Tuple.Create("No", DialogResult.No, false, false),
                            Tuple.Create("Cancel", DialogResult.Cancel, false, true)
                        };
                    case MessageBoxButtons.RetryCancel:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("Retry", DialogResult.Retry, true, false),
                            Tuple.Create("Cancel", DialogResult.Cancel, false, true)
                        };
                    // Retry is the Enter default while Abort takes Escape, and buttons appear in
                    // the order Abort, Retry, Ignore.
                    case MessageBoxButtons.AbortRetryIgnore:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("Abort", DialogResult.Abort, false, true),
                            Tuple.Create("Retry", DialogResult.Retry, true, false),
                            Tuple.Create("Ignore", DialogResult.Ignore, false, false)
                        };
                    // OK and any unlisted value give a single OK button that answers both Enter
                    // and Escape.
                    default:
                        return new List<Tuple<string, DialogResult, bool, bool>>
                        {
                            Tuple.Create("OK", DialogResult.OK, true, true)
                        };
                }
            }
        }
    }
}
