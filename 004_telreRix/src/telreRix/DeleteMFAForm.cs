/*
 * Opens the MFA-user deletion window as a single modal instance, prefilled with a user id and
 * optionally owned by a WinForms window.
 */
using telreRix.Views;
using System.Windows.Forms;
using System.Windows.Interop;

namespace telreRix
{
    public static class DeleteMFAForm
    {
        /// <summary>
        /// Holds the open window. Its Closed handler clears this field, so the next call builds a
        /// fresh window.
        /// </summary>
        private static DeleteMfaWindow _instance;

        public static bool ShowDialogOnce(string userId, System.Windows.Forms.IWin32Window owner = null)
        {
            if (_instance != null)
            {
                if (_instance.WindowState == System.Windows.WindowState.Minimized)
                {
                    _instance.WindowState = System.Windows.WindowState.Normal;
                }
                _instance.Activate();
                // A repeat call only brings the existing window forward and returns false without
                // waiting for a result.
                return false;
            }
            _instance = new DeleteMfaWindow();
            _instance.Closed += (s, e) => _instance = null;

            if (_instance.UserIdTextBox != null)
            {
                _instance.UserIdTextBox.Text = userId;
            }

            if (owner != null)
            {
                var helper = new WindowInteropHelper(_instance);
                helper.Owner = owner.Handle;
            }
            var result = _instance.ShowDialog();
            return result ?? false;
        }
    }
}
