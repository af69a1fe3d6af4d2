using System.Windows.Forms;

namespace telreRix
{
    /// <summary>
    /// Keeps one dialog of type T open at a time: a second call brings the open one forward and
    /// returns its current DialogResult at once, without waiting for it to close. The closed dialog
    /// is disposed and forgotten, so a later call builds a fresh one.
    /// </summary>
    internal static class DialogOnce<T> where T : Form, new()
    {
        private static T? s_instance;

        public static DialogResult Show(IWin32Window? owner)
        {
            if (s_instance != null && !s_instance.IsDisposed)
            {
                if (s_instance.WindowState == FormWindowState.Minimized)
                {
                    s_instance.WindowState = FormWindowState.Normal;
                }
                s_instance.BringToFront();
                s_instance.Activate();
                return s_instance.DialogResult;
            }
            s_instance = new T();
            s_instance.FormClosed += (s, e) =>
            {
                s_instance.Dispose();
                s_instance = null;
            };
            return owner != null ? s_instance.ShowDialog(owner) : s_instance.ShowDialog();
        }
    }
}
