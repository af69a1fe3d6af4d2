/*
 * Shows a small fixed modal that asks the user to confirm a manual update and returns which button
 * closed it. The form can only be created through ShowConfirm, which disposes it afterwards.
 */
using lordaLin;
using lordaLin.Resources;
using System.Drawing;
using System.Windows.Forms;

namespace telreRix
{
    internal sealed class ManualUpdateConfirmForm : Form
    {
        private ManualUpdateConfirmForm()
        {
            Text = lordaLin.Resources.Strings.TrayManualUpdate;
            StartPosition = FormStartPosition.CenterScreen;
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = false;
            MinimizeBox = false;
            ShowInTaskbar = false;
            BackColor = Color.White;
            Font = new Font("Segoe UI", 9F);
            // Sizes are plain pixels and are not scaled through WpfHostDpiHelper.
            ClientSize = new Size(460, 150);
            Icon = new Icon(Globals.AppIconPath);
            BuildUi();
        }

        private void BuildUi()
        {
            var icon = new PictureBox
            {
                Image = SystemIcons.Information.ToBitmap(),
                SizeMode = PictureBoxSizeMode.StretchImage,
                Location = new Point(24, 32),
                Size = new Size(34, 34),
            };

            var message = new Label
            {
                Text = NormalizeMessage(lordaLin.Resources.Strings.MSGConfirmManualUpdate),
                Font = new Font("Segoe UI", 9F, FontStyle.Regular),
                ForeColor = Color.FromArgb(17, 24, 39),
                Location = new Point(74, 16),
                Size = new Size(350, 66),
                AutoSize = false,
                TextAlign = ContentAlignment.MiddleLeft,
            };

            // A 52-pixel bottom strip, so its 30-pixel buttons at y 11 leave 11 pixels above and
            // below.
            var buttons = new Panel
            {
                BackColor = Color.FromArgb(243, 244, 246),
                Dock = DockStyle.Bottom,
                Height = 52,
            };

            // Setting DialogResult on a button makes a click close the modal form with that
            // result.
            var ok = new Button
            {
                Text = lordaLin.Resources.Strings.BTNOk,
                DialogResult = DialogResult.OK,
                Size = new Size(86, 30),
                Location = new Point(256, 11),
            };

            // 86 pixels wide at x 352, so the pair ends at 438, leaving a 22-pixel margin in the
            // 460-pixel client area.
            var cancel = new Button
            {
                Text = lordaLin.Resources.Strings.BTNCancel,
                DialogResult = DialogResult.Cancel,
                Size = new Size(86, 30),
                Location = new Point(352, 11),
            };

            buttons.Controls.Add(ok);
            buttons.Controls.Add(cancel);
            Controls.Add(icon);
            Controls.Add(message);
            Controls.Add(buttons);

            // Enter triggers OK and Esc triggers Cancel.
            AcceptButton = ok;
            CancelButton = cancel;
        }

        private static string NormalizeMessage(string message)
        {
            // Flattens line breaks so the fixed-size label does its own wrapping. CR LF pairs are
            // replaced first so each becomes one space rather than two. Null or empty input gives
            // an empty string.
            return string.IsNullOrEmpty(message) ? string.Empty : message.Replace("\r\n", " ").Replace("\n", " ");
        }

        public static DialogResult ShowConfirm(IWin32Window owner)
        {
            using (var form = new ManualUpdateConfirmForm())
            {
                // Without an owner, WinForms makes the active window the dialog's owner. The using
                // block disposes the form once the dialog returns.
                return owner == null ? form.ShowDialog() : form.ShowDialog(owner);
            }
        }
    }
}
