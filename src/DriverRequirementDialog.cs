/*
 * Builds a fixed-size modal dialog saying the installed graphics driver is below a required
 * version, whose text is inserted into the message. A link opens the driver download page, and a
 * grey label shows the same address as plain text. The dialog returns Retry or Cancel so the
 * caller can run its version check again or give up.
 */
using System.Diagnostics;
using System.Windows.Forms;

namespace EvraTro
{
    /// <summary>
    /// Dialog shown when the installed AMD driver does not meet the minimum
    /// supported Adrenalin Edition version. Provides a link to the official
    /// AMD driver download page.
    /// </summary>
    internal sealed class DriverRequirementDialog : Form
    {
        /// <summary>
        /// Used as the link's data, as the fallback when a click carries no data, and as the
        /// visible text of the grey label.
        /// </summary>
        public const string AmdDriverDownloadUrl = "https://www.amd.com/en/support";

        public DriverRequirementDialog(string requiredAdrenalinVersion)
        {
            Text = "AMD Driver Update Required";
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            StartPosition = FormStartPosition.CenterParent;
            ClientSize = new System.Drawing.Size(480, 300);
            this.Font = System.Drawing.SystemFonts.MessageBoxFont;

            var message = new Label
            {
                AutoSize = false,
                Location = new System.Drawing.Point(20, 18),
                Size = new System.Drawing.Size(440, 140),
                Text = "The current AMD graphics driver version does not meet the requirement.\r\n\r\n" +
                       "Required:\r\n" +
                       "AMD Software: Adrenalin Edition " + requiredAdrenalinVersion + " or later\r\n\r\n" +
                       "Please download and install the latest driver from the official AMD website."
            };

            var link = new LinkLabel
            {
                AutoSize = true,
                Location = new System.Drawing.Point(20, 170),
                Text = "Download Driver",
                TabStop = true
            };
            // Makes the whole "Download Driver" text clickable. The LinkData set next goes on that
            // first and only link.
            link.LinkArea = new LinkArea(0, link.Text.Length);
            link.Links[0].LinkData = AmdDriverDownloadUrl;
            // If the clicked link has no string data, a null is passed, and OpenDriverDownloadUrl
            // then falls back to the constant.
            link.LinkClicked += delegate(object _, LinkLabelLinkClickedEventArgs e)
            {
                OpenDriverDownloadUrl(e.Link == null ? null : e.Link.LinkData as string);
            };

            var urlLabel = new Label
            {
                AutoSize = true,
                Location = new System.Drawing.Point(20, 192),
                ForeColor = System.Drawing.SystemColors.GrayText,
                Text = AmdDriverDownloadUrl
            };

            // Retry is also the AcceptButton, so pressing Enter closes the dialog with Retry;
            // Escape maps to the Cancel button.
            var retryButton = new Button
            {
                Text = "Retry Check",
                DialogResult = DialogResult.Retry,
                Size = new System.Drawing.Size(110, 30),
                Location = new System.Drawing.Point(238, 250)
            };
            var cancelButton = new Button
            {
                Text = "Cancel",
                DialogResult = DialogResult.Cancel,
                Size = new System.Drawing.Size(110, 30),
                Location = new System.Drawing.Point(354, 250)
            };
            AcceptButton = retryButton;
            CancelButton = cancelButton;

            Controls.Add(message);
            Controls.Add(link);
            Controls.Add(urlLabel);
            Controls.Add(retryButton);
            Controls.Add(cancelButton);
        }

        /// <summary>
        /// Shell execution hands the address to the system's default handler, normally the browser.
        /// Any failure to launch is swallowed, so the dialog stays open and the address is still
        /// shown in the label.
        /// </summary>
        private static void OpenDriverDownloadUrl(string url)
        {
            try
            {
                Process.Start(new ProcessStartInfo
                {
                    FileName = url ?? AmdDriverDownloadUrl,
                    UseShellExecute = true
                });
            }
            catch
            {
            }
        }

        /// <summary>
        /// Disposes the dialog when ShowDialog returns; with a null owner it is shown without an
        /// explicit parent window.
        /// </summary>
        public static DialogResult Show(IWin32Window owner, string requiredAdrenalinVersion)
        {
            using (var dlg = new DriverRequirementDialog(requiredAdrenalinVersion))
            {
                return owner != null ? dlg.ShowDialog(owner) : dlg.ShowDialog();
            }
        }
    }
}
