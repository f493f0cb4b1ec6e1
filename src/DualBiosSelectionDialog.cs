/*
 * Shows a modal dialog with two photos and two buttons so the user can say whether the card's
 * switch is on the OC or Silent BIOS. Images come from embedded resources and are copied into
 * bitmaps the form owns and disposes. TrySelect is the entry point: it reports a choice only when
 * a button closed the dialog with OK.
 */
using System;
using System.Drawing;
using System.IO;
using System.Reflection;
using System.Windows.Forms;

namespace EvraTro
{
    internal sealed class DualBiosSelectionDialog : Form
    {
        private const string OcResourceName = "EvraTro.Assets.bios_switch_oc.png";
        private const string SilentResourceName = "EvraTro.Assets.bios_switch_silent.png";

        /// <summary>
        /// Holds its default value until a choice button is clicked, so read it only after an OK
        /// result.
        /// </summary>
        public DualBiosTarget SelectedTarget { get; private set; }

        public DualBiosSelectionDialog()
        {
            Text = "Dual BIOS — Confirm Switch Position";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            // Hiding the control box removes the title-bar close button, so the two choice buttons
            // are the intended way out.
            ControlBox = false;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new Size(720, 420);
            Font = SystemFonts.MessageBoxFont;
            BackColor = SystemColors.Control;

            // A missing or unreadable resource gives null, and the picture box is then shown empty
            // with its border.
            Image ocImage = TryLoadImage(OcResourceName);
            Image silentImage = TryLoadImage(SilentResourceName);

            var warningIcon = new PictureBox
            {
                Image = SystemIcons.Warning.ToBitmap(),
                SizeMode = PictureBoxSizeMode.CenterImage,
                Location = new Point(16, 16),
                Size = new Size(32, 32)
            };

            var switchPositionLabel = new Label
            {
                AutoSize = false,
                Location = new Point(56, 18),
                Size = new Size(640, 36),
                Text = "Please check which BIOS position your graphics card is currently switched to."
            };

            var ocPictureBox = CreatePhotoBox(new Point(40, 64), ocImage);
            var silentPictureBox = CreatePhotoBox(new Point(380, 64), silentImage);

            // Buttons sit 16 px under the taller photo: 64 + 110 + 16 = 190, so the buttons span
            // 190 to 262 and the client height becomes 262 + 24 = 286.
            int buttonTop = Math.Max(ocPictureBox.Bottom, silentPictureBox.Bottom) + 16;

            var ocButton = CreateChoiceButton("OC BIOS\r\n(BIOS switch is located on the left)", new Point(40, buttonTop));
            ocButton.Click += delegate { Accept(DualBiosTarget.Oc); };

            var silentButton = CreateChoiceButton("SILENT BIOS\r\n(BIOS switch is located on the right)", new Point(380, buttonTop));
            silentButton.Click += delegate { Accept(DualBiosTarget.Silent); };

            ClientSize = new Size(720, Math.Max(ocButton.Bottom, silentButton.Bottom) + 24);

            Controls.Add(warningIcon);
            Controls.Add(switchPositionLabel);
            Controls.Add(ocPictureBox);
            Controls.Add(silentPictureBox);
            Controls.Add(ocButton);
            Controls.Add(silentButton);
        }

        /// <summary>
        /// Setting DialogResult before Close makes ShowDialog return OK, which TrySelect requires
        /// before reading SelectedTarget.
        /// </summary>
        private void Accept(DualBiosTarget target)
        {
            SelectedTarget = target;
            DialogResult = DialogResult.OK;
            Close();
        }

        private static PictureBox CreatePhotoBox(Point location, Image image)
        {
            return new PictureBox
            {
                Location = location,
                Size = new Size(300, 110),
                BorderStyle = BorderStyle.FixedSingle,
                SizeMode = PictureBoxSizeMode.StretchImage,
                BackColor = SystemColors.Control,
                Image = image
            };
        }

        private static Button CreateChoiceButton(string text, Point location)
        {
            return new Button
            {
                Text = text,
                Size = new Size(300, 72),
                Location = location,
                TextAlign = ContentAlignment.MiddleCenter,
                Font = SystemFonts.MessageBoxFont,
                UseVisualStyleBackColor = true
            };
        }

        private static Image TryLoadImage(string resourceName)
        {
            try
            {
                // Image.FromStream needs its stream to stay open for the image's lifetime. Copying
                // into a new Bitmap lets both the stream and the temporary image be disposed here.
                using (Stream stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(resourceName))
                {
                    if (stream == null)
                        return null;
                    using (Image temp = Image.FromStream(stream))
                    {
                        return new Bitmap(temp);
                    }
                }
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Disposes the images of all direct-child picture boxes, including the warning icon
        /// bitmap. Each Image is cleared first so no control keeps a disposed image.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if (disposing)
            {
                foreach (Control ctrl in Controls)
                {
                    PictureBox picture = ctrl as PictureBox;
                    if (picture != null)
                    {
                        Image image = picture.Image;
                        picture.Image = null;
                        if (image != null)
                            image.Dispose();
                    }
                }
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// Any result other than OK, such as closing the window another way, returns false and
        /// leaves target at Oc.
        /// </summary>
        public static bool TrySelect(IWin32Window owner, out DualBiosTarget target)
        {
            target = DualBiosTarget.Oc;
            using (var dlg = new DualBiosSelectionDialog())
            {
                bool ok = owner != null ? dlg.ShowDialog(owner) == DialogResult.OK : dlg.ShowDialog() == DialogResult.OK;
                if (!ok)
                    return false;
                target = dlg.SelectedTarget;
                return true;
            }
        }
    }
}
