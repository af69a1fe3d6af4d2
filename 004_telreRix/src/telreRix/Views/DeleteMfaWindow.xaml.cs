using lordaLin;
using lordaLin.Ipc;
using lordaLin.IpcRequestHandler;
using Newtonsoft.Json.Linq;
using System;
using System.Windows;
using Strings = lordaLin.Resources.Strings;

namespace telreRix.Views
{
    /// <summary>
    /// Deletes one user's MFA registration after the user ID and a current OTP code are confirmed
    /// by the service. DialogResult is true only when the deletion succeeded.
    /// </summary>
    public partial class DeleteMfaWindow : Window
    {
        public DeleteMfaWindow()
        {
            InitializeComponent();
        }

        private async void DeleteButton_Click(object sender, RoutedEventArgs e)
        {
            var userId = UserIdTextBox.Text.Trim();
            if (string.IsNullOrEmpty(userId))
            {
                MessageBox.Show(Strings.MSGInvalidUserId, Strings.DeleteMfa, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                UserIdTextBox.Focus();
                return;
            }

            if (MessageBox.Show(Strings.MSGConfirmDeleteMFA, Strings.DeleteMfa, MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            {
                return;
            }

            DeleteButton.IsEnabled = false;
            try
            {
                var response = JObject.Parse(await new IpcRequestHandler().DeleteMfaAsync(userId, OtpTextBox.Text.Trim(), false));
                int serverErrorCode = response.ContainsKey("ServerErrorCode") ? response.Value<int>("ServerErrorCode") : LicenseErrorCode.SUCCESS;
                if (serverErrorCode != LicenseErrorCode.SUCCESS)
                {
                    LicenseErrorUiHelper.ShowServerError(serverErrorCode, Strings.DeleteMfa, Strings.MSGDeleteMFAFailed);
                    return;
                }

                switch ((ErrorCode)response.Value<int>("ErrorCode"))
                {
                    case ErrorCode.Success:
                        MessageBox.Show(Strings.MSGDeleteMFASuccess, Strings.DeleteMfa, MessageBoxButton.OK, MessageBoxImage.Information);
                        DialogResult = true;
                        break;
                    case ErrorCode.MFA_USER_NOT_FOUND:
                        MessageBox.Show(Strings.MSGMFAUserNotFound, Strings.DeleteMfa, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                        break;
                    case ErrorCode.InvalidOtpCode:
                        MessageBox.Show(Strings.MSGInvalidOtpCode, Strings.DeleteMfa, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                    default:
                        MessageBox.Show(Strings.MSGDeleteMFAFailed, Strings.DeleteMfa, MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                Logger.Error("DeleteMfaAsync failed. error={0}", ex.Message);
                MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                DeleteButton.IsEnabled = true;
            }
        }
    }
}
