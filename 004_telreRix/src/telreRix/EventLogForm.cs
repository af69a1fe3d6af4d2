/*
 * Hosts the WPF event-log view inside a resizable WinForms form sized in DPI-scaled units. Filters
 * and logs are loaded when the form loads, and F5 reloads the logs.
 */
using lordaLin;
using lordaLin.Resources;
using System.Drawing;
using System.Windows.Forms;
using System.Windows.Interop;
using System.Windows.Forms.Integration;
using telreRix.Views;

namespace telreRix
{
    public class EventLogForm : Form
    {
        private EventLogView m_view;

        public EventLogForm()
        {
            Text = lordaLin.Resources.Strings.eventLogTitle;

            // 1000×600 and 800×480 are device-independent sizes that WpfHostDpiHelper turns into
            // client pixels, with scaling capped at 1.2×.
            ClientSize = WpfHostDpiHelper.DipToClientSize(this, 1000, 600);
            MinimumSize = WpfHostDpiHelper.DipToClientSize(this, 800, 480);
            StartPosition = FormStartPosition.Manual;
            BackColor = Color.FromArgb(247, 249, 252);
            Font = new Font("Segoe UI", 10F);
            Icon = new Icon(Globals.AppIconPath);

            m_view = new EventLogView();

            var host = new ElementHost
            {
                Dock = DockStyle.Fill,
                Child = m_view,
            };
            Controls.Add(host);

            // Filters are set up before the first log load, and both wait until the form's Load
            // event.
            Load += (s, e) =>
            {
                m_view.InitializeFilters();
                m_view.LoadEventLogs();
            };
        }

        public void CenterOnCurrentScreen()
        {
            Rectangle workingArea = Screen.FromPoint(Cursor.Position).WorkingArea;
            // Centers the form on the working area of the screen under the cursor. For example, a
            // 1920-pixel-wide area starting at 0 and a 1000-pixel form give Left 460.
            Left = workingArea.Left + (workingArea.Width - Width) / 2;
            Top = workingArea.Top + (workingArea.Height - Height) / 2;
        }

        protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
        {
            if (keyData == Keys.F5)
            {
                m_view.LoadEventLogs();
                // Returning true marks F5 as handled, so base key processing never sees it.
                return true;
            }

            return base.ProcessCmdKey(ref msg, keyData);
        }

        public static DialogResult ShowDialogOnce(System.Windows.Forms.IWin32Window owner = null) => DialogOnce<EventLogForm>.Show(owner);
    }
}
