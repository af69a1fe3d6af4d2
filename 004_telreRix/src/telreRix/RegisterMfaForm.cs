/*
 * Hosts a WPF RegisterMfaView in a fixed-size WinForms dialog, keeping at most one open through
 * ShowDialogOnce. The view drives the flow: its OK and cancel events close the form with a
 * matching result, and its switch to the verify panel enlarges the window around its current
 * center. A close attempted while the view reports a pending registration is held until the view
 * confirms cancellation, and a failed cancel keeps the dialog open.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using lordaLin;
using lordaLin.Ipc;
using lordaLin.Resources;
using telreRix.Views;
using Newtonsoft.Json.Linq;
using System.Windows.Forms.Integration;
using lordaLin.IpcRequestHandler;

namespace telreRix
{
    public class RegisterMfaForm : Form
    {
        /// <summary>
        /// The dialog now open, if any; cleared when it closes so the next call builds a new one.
        /// </summary>
        static RegisterMfaForm? _instance;

        private RegisterMfaView? _view;
        /// <summary>
        /// Set once the view has cancelled the pending registration, so the Close that follows
        /// passes the closing handler.
        /// </summary>
        private bool _closeAfterCancel;
        private readonly Size _requestPanelClientSize;
        private readonly Size _verifyPanelClientSize;

        /// <summary>
        /// Required designer variable.
        /// </summary>
        private System.ComponentModel.IContainer components;

        public RegisterMfaForm()
        {
            AutoScaleMode = AutoScaleMode.Font;
            Font = new Font("Segoe UI", 9F);
            // Sizes are given in device-independent units and converted for this form's DPI: 450
            // by 170 for the request panel, 400 by 590 for verification.
            _requestPanelClientSize = WpfHostDpiHelper.DipToClientSize(
                this,
                450,
                170);
            _verifyPanelClientSize = WpfHostDpiHelper.DipToClientSize(
                this,
                400,
                590);
            Text = Strings.MFAFormTitle;
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;

            BackColor = Color.White;
            ClientSize = _requestPanelClientSize;
            Icon = new System.Drawing.Icon(Globals.AppIconPath);
            FormClosing += MFARegisterForm_FormClosing;

            _view = new RegisterMfaView();
            _view.OkRequested += (s, e) =>
            {
                DialogResult = DialogResult.OK;
                Close();
            };
            _view.Canceled += (s, e) =>
            {
                DialogResult = DialogResult.Cancel;
                Close();
            };

            _view.OnVerifyPanel += (s, e) =>
            {
                // The center is taken before resizing so the new window stays centered on the same
                // point. Example: Left 100 and Width 466 give center 333; a new Width of 416 puts
                // Left at 125.
                var center = new Point(
                    Left + Width / 2,
                    Top + Height / 2);

                ClientSize = _verifyPanelClientSize;
                Left = center.X - Width / 2;
                Top = center.Y - Height / 2;
            };

            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = _view
            };

            Controls.Add(host);
        }

        /// <summary>
        /// Cancel is set before the await because the form reads it as soon as the handler returns
        /// at its first await. The real close is issued again after a successful cancel.
        /// </summary>
        async void MFARegisterForm_FormClosing(object? sender, FormClosingEventArgs e)
        {
            if (_closeAfterCancel)
                return;

            if (!_view!.HasPendingRegistration)
                return;

            e.Cancel = true;

            if (!await _view.VerifyCancelAsync())
            {
                MessageBox.Show(
                    Strings.MSGUserRegistrationFailed,
                    "GalleLin SELTEZA Access",
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Hand);
                return;
            }

            _closeAfterCancel = true;
            // This Close re-enters the handler, which now returns at once because of the flag.
            Close();
        }
      
        /// <summary>
        /// Returns false when a dialog is already open, after restoring and focusing it; otherwise
        /// returns true only when the new dialog ends with OK.
        /// </summary>
        public static bool ShowDialogOnce(IWin32Window? owner = null)
        {
            if (_instance != null && !_instance.IsDisposed)
            {
                if (_instance.WindowState == FormWindowState.Minimized)
                {
                    _instance.WindowState = FormWindowState.Normal;
                }

                _instance.BringToFront();
                _instance.Activate();

                return false;
            }

            _instance = new RegisterMfaForm();
            _instance.FormClosed += (s, e) =>
            {
                _instance.Dispose();
                _instance = null;
            };
            var result = owner != null ? _instance.ShowDialog(owner) : _instance.ShowDialog();

            return result == DialogResult.OK;
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            if(disposing)
            {
                if (components != null)
                    components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        #endregion Windows Form Designer generated code
    }
}
