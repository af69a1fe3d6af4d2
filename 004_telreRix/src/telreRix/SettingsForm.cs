using System.Drawing;
using System.Windows.Forms;
using System.Windows.Forms.Integration;
using lordaLin;
using lordaLin.Resources;
using telreRix.Views;

namespace telreRix
{
    /// <summary>
    /// Single-instance host for the WPF SettingsView. Closing it with unsaved changes asks first.
    /// </summary>
    public class SettingsForm : Form
    {
        private readonly SettingsView m_view;

        public SettingsForm()
        {
            Text = Strings.SettingsTitle;
            Font = new Font("Segoe UI", 9F);
            StartPosition = FormStartPosition.CenterScreen;
            BackColor = Color.White;
            ClientSize = WpfHostDpiHelper.DipToClientSize(this, 900, 620);
            MinimumSize = WpfHostDpiHelper.DipToClientSize(this, 760, 520);
            Icon = new Icon(Globals.AppIconPath);

            m_view = new SettingsView();
            m_view.CloseRequested += (s, e) => Close();
            Controls.Add(new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = m_view
            });
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing && m_view.HasPendingChanges &&
                MessageBox.Show(this, Strings.SettingsDiscardChangesPrompt, Strings.SettingsTitle,
                    MessageBoxButtons.YesNo, MessageBoxIcon.Question) == DialogResult.No)
            {
                e.Cancel = true;
                return;
            }

            base.OnFormClosing(e);
        }

        public static DialogResult ShowDialogOnce(IWin32Window? owner = null) => DialogOnce<SettingsForm>.Show(owner);
    }
}
