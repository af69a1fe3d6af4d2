/*
 * Drives a two-step MFA enrolment screen over IPC. The user enters an ID and requests an OTP-auth
 * URI, which is shown as a QR code, then submits a six-digit code to finish registration.
 * RegisterButton_Click handles the request step and, once a QR has been issued, forwards to the
 * same verification that VerifyButton_Click uses. Both steps parse a JSON reply in which a
 * non-success ServerErrorCode takes precedence over ErrorCode. The flags _qrIssued and
 * _registrationCompleted define a pending registration, which VerifyCancelAsync withdraws through
 * the service before the host is told through Canceled.
 */
using lordaLin;
using lordaLin.Ipc;
using lordaLin.IpcRequestHandler;
using Newtonsoft.Json.Linq;
using lordaLin.Resources;
using Strings = lordaLin.Resources.Strings;
using QRCoder;
using System;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media.Imaging;
using DrawingImaging = System.Drawing.Imaging;

namespace telreRix.Views
{
    public partial class RegisterMfaView : UserControl
    {
        /// <summary>
        /// Raised only after OTP verification returns SUCCESS.
        /// </summary>
        public event EventHandler OkRequested;
        public event EventHandler Canceled;

        /// <summary>
        /// Raised once the QR code is drawn and the view has switched to the verify panel.
        /// </summary>
        public event EventHandler OnVerifyPanel;

        private bool _qrIssued;

        /// <summary>
        /// True from the moment a QR is issued until verification succeeds; while it is true,
        /// cancelling needs VerifyCancelAsync to reach the service.
        /// </summary>
        public bool HasPendingRegistration
        {
            get { return _qrIssued && !_registrationCompleted; }
        }

        /// <summary>
        /// This ID is captured when the QR is requested, and VerifyCancelAsync sends this value
        /// rather than the current text box content.
        /// </summary>
        private string _userId;
        /// <summary>
        /// These are re-entry guards for the async void handlers, so a second click while an IPC
        /// call is still awaited is ignored instead of starting another call.
        /// </summary>
        private bool _isCanceling;
        private bool _isVerifying;
        private bool _isRequesting;
        private bool _registrationCompleted;

        public RegisterMfaView()
        {
            InitializeComponent();
        }

        private async void VerifyButton_Click(object sender, RoutedEventArgs e)
        {
            if (_isVerifying)
            {
                return;
            }

            // The OTP controls stay locked and the progress panel stays shown for the whole call;
            // the finally block restores them even when verification returns early or throws.
            _isVerifying = true;
            VerifyButton.IsEnabled = false;
            OtpTextBox.IsEnabled = false;
            ProcessingPanel.Visibility = Visibility.Visible;
            try
            {
                await VerifyMfaOtpAsync();
            }
            finally
            {
                ProcessingPanel.Visibility = Visibility.Collapsed;
                OtpTextBox.IsEnabled = true;
                VerifyButton.IsEnabled = true;
                _isVerifying = false;
            }
        }

        private async System.Threading.Tasks.Task VerifyMfaOtpAsync()
        {
            string otpCode = OtpTextBox.Text.Trim();
            // For example, " 123456 " trims to "123456" and passes, while "12345" or "12a456" are
            // rejected locally without any IPC call.
            if (otpCode.Length != 6 || !otpCode.All(char.IsDigit))
            {
                MessageBox.Show(Strings.MFARegisterEnterOtpCode, Strings.OTPErrorTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                OtpTextBox.Focus();
                return;
            }

            // The ID is read from the text box at call time, not from _userId.
            string userId = UserIdTextBox.Text.Trim();
            string ret;
            try
            {
                IpcRequestHandler ipcRequestHandler = new IpcRequestHandler();
                ret = await ipcRequestHandler.RegisterMfaAsync(userId, otpCode);
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }

            JObject jObject;
            try
            {
                jObject = JObject.Parse(ret);
            }
            catch (Exception)
            {
                MessageBox.Show(Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access");
                return;
            }
            // A reply that parses as JSON but has no ErrorCode is treated as a malformed response.
            if (!jObject.ContainsKey("ErrorCode"))
            {
                MessageBox.Show(Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access");
                return;
            }
            ErrorCode errorCode = (ErrorCode)jObject.Value<int>("ErrorCode");

            // An absent ServerErrorCode counts as success; any other value is shown through
            // LicenseErrorUiHelper and the ErrorCode switch is skipped.
            int serverErrorCode = jObject.ContainsKey("ServerErrorCode") ? jObject.Value<int>("ServerErrorCode") : LicenseErrorCode.SUCCESS;
            if (serverErrorCode != LicenseErrorCode.SUCCESS)
            {
                LicenseErrorUiHelper.ShowServerError(serverErrorCode, Strings.MFARegisterTitle, Strings.MSGUserRegistrationFailed);
                return;
            }

            switch (errorCode)
            {
                case ErrorCode.SUCCESS:
                    // Completion is set before OkRequested is raised, so HasPendingRegistration is
                    // already false when the host reacts and a later cancel makes no IPC call.
                    _registrationCompleted = true;
                    MessageBox.Show(Strings.MFARegisterCompleted, Strings.MFARegisterTitle, MessageBoxButton.OK, MessageBoxImage.Information);
                    OkRequested?.Invoke(this, EventArgs.Empty);
                    break;
                case ErrorCode.NOT_EXIST_USER:
                    MessageBox.Show(Strings.TOTPInvalidUser, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    break;
                case ErrorCode.OTP_CODE_ERROR:
                    MessageBox.Show(Strings.MSGInvalidOtpCode, Strings.MFARegisterTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case ErrorCode.OTP_EXPIRED:
                case ErrorCode.OTP_GENERATE_FAILED:
                    MessageBox.Show(Strings.MSGOtpVerifyFailed, Strings.MFARegisterTitle, MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
                case ErrorCode.MFA_USER_ALREADY_EXISTS:
                    MessageBox.Show(Strings.MSGUserAlreadyExists, Strings.MFARegisterTitle, MessageBoxButton.OK, MessageBoxImage.Exclamation);
                    break;
                case ErrorCode.SERVER_COMM_ERROR:
                case ErrorCode.SERVER_ERROR:
                case ErrorCode.SERVER_EMPTY_RESPONSE:
                case ErrorCode.SERVER_INVALID_RESPONSE:
                case ErrorCode.MFA_NO_LICENSE:
                case ErrorCode.LICENSE_SERVER_ERROR:
                    // Server and license failures go to the shared helper, which picks the message
                    // from the error code.
                    LicenseErrorUiHelper.TryShowLocalLicenseError(errorCode, Strings.MFARegisterTitle, Strings.MSGUserRegistrationFailed);
                    break;
                default:
                    MessageBox.Show(Strings.MSGUnknownError, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                    break;
            }
        }

        private static System.Windows.Media.Imaging.BitmapImage ConvertBitmapToImageSource(Bitmap bitmap)
        {
            using (MemoryStream stream = new MemoryStream())
            {
                // The bitmap is encoded to PNG in memory so that WPF can decode it into a
                // BitmapImage.
                bitmap.Save(stream, DrawingImaging.ImageFormat.Png);
                stream.Position = 0;

                BitmapImage bitmapImage = new BitmapImage();
                bitmapImage.BeginInit();
                // OnLoad reads the whole stream during EndInit, so the image no longer needs the
                // stream once the using block disposes it.
                bitmapImage.CacheOption = BitmapCacheOption.OnLoad;
                bitmapImage.StreamSource = stream;
                bitmapImage.EndInit();
                bitmapImage.Freeze(); // UI Thread 안전하게 사용하도록 freeze
                return bitmapImage;
            }
        }

        private void ShowMfaQr(string otpAuthUri)
        {
            // ECC level Q lets a scanner recover from roughly a quarter of damaged codewords, and
            // GetGraphic(20) draws each module 20 pixels wide; the GDI bitmap is disposed after
            // conversion because the WPF image keeps its own decoded copy.
            using (QRCodeGenerator qrGenerator = new QRCodeGenerator())
            using (QRCodeData qrCodeData = qrGenerator.CreateQrCode(otpAuthUri, QRCodeGenerator.ECCLevel.Q))
            using (QRCode qrCode = new QRCode(qrCodeData))
            using (Bitmap qrBitmap = qrCode.GetGraphic(20))
            {
                QrImage.Source = ConvertBitmapToImageSource(qrBitmap);
            }
        }

        private async void RegisterButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            if (_isRequesting)
            {
                return;
            }

            // Once a QR is issued, this button acts as a verify button; this path neither sets
            // _isVerifying nor locks the OTP controls.
            if (_qrIssued)
            {
                await VerifyMfaOtpAsync();
                return;
            }

            // During the request the ID box and both request buttons are locked. The finally block
            // re-enables them, with RequestButton going through UpdateRequestButtonState so that a
            // blank ID keeps it disabled.
            _isRequesting = true;
            RequestButton.IsEnabled = false;
            RequestCancelButton.IsEnabled = false;
            UserIdTextBox.IsEnabled = false;
            RequestProgress.Visibility = Visibility.Visible;
            try
            {
                IpcRequestHandler ipcRequestHandler = new IpcRequestHandler();

                // The ID is stored for a later cancel; a blank ID returns here, and the finally
                // block still restores the controls.
                _userId = UserIdTextBox.Text.Trim();
                if (string.IsNullOrWhiteSpace(_userId))
                {
                    MessageBox.Show(Strings.MSGInvalidUserId, Strings.MFAFormTitle);
                    return;
                }

                string ret;
                try
                {
                    ret = await ipcRequestHandler.RequestMfaQrAsync(_userId);
                }
                catch (Exception ex)
                {
                    MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                    return;
                }

                JObject jObject;
                try
                {
                    jObject = JObject.Parse(ret);
                }
                catch (Exception)
                {
                    MessageBox.Show(Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access");
                    return;
                }

                int serverErrorCode = jObject.ContainsKey("ServerErrorCode") ? jObject.Value<int>("ServerErrorCode") : LicenseErrorCode.SUCCESS;
                if (serverErrorCode != LicenseErrorCode.SUCCESS)
                {
                    LicenseErrorUiHelper.ShowServerError(serverErrorCode, Strings.MFARegisterTitle, Strings.MSGUserRegistrationFailed);
                    return;
                }

                ErrorCode errorCode = (ErrorCode)jObject.Value<int>("ErrorCode");

                switch (errorCode)
                {
                    case ErrorCode.SUCCESS:
                        // OtpAuthUri is read only on success, and it drives both the QR image and
                        // the switch to the verify panel.
                        string otpAuthUri = jObject.Value<string>("OtpAuthUri");
                        ShowVerifyPanel(otpAuthUri);
                        break;
                    case ErrorCode.NOT_EXIST_USER:
                        MessageBox.Show(Strings.TOTPInvalidUser);
                        break;
                    case ErrorCode.MFA_NO_LICENSE:
                        MessageBox.Show(Strings.MSGlicenseActivationRequired);
                        break;
                    case ErrorCode.MFA_USER_ALREADY_EXISTS:
                        MessageBox.Show(Strings.MSGUserAlreadyExists);
                        break;
                    default:
                        MessageBox.Show(Strings.MSGUserRegistrationFailed, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                MessageBox.Show(ex.Message, "GalleLin SELTEZA Access");
                return;
            }
            finally
            {
                RequestProgress.Visibility = Visibility.Collapsed;
                UserIdTextBox.IsEnabled = true;
                RequestCancelButton.IsEnabled = true;
                _isRequesting = false;
                UpdateRequestButtonState();
            }
        }

        private void UserIdTextBox_TextChanged(object sender, TextChangedEventArgs e)
        {
            // The placeholder shows only when the box is truly empty, while the request button
            // also stays disabled for whitespace-only text.
            UserNamePlaceholder.Visibility = string.IsNullOrEmpty(UserIdTextBox.Text) ? Visibility.Visible : Visibility.Collapsed;
            UpdateRequestButtonState();
        }

        private void UpdateRequestButtonState()
        {
            RequestButton.IsEnabled = !_isRequesting && !string.IsNullOrWhiteSpace(UserIdTextBox.Text);
        }

        private void ShowVerifyPanel(string otpAuthUri)
        {

            // The QR is drawn and _qrIssued is set before OnVerifyPanel fires, so handlers already
            // see a pending registration.
            RequestPanel.Visibility = Visibility.Collapsed;
            VerifyPanel.Visibility = Visibility.Visible;

            ShowMfaQr(otpAuthUri);
            _qrIssued = true;
            OnVerifyPanel?.Invoke(this, EventArgs.Empty);
            OtpTextBox.IsEnabled = true;
            OtpTextBox.Focus();
        }

        private void RequestCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // Before a QR is issued nothing is pending on the service, so cancel simply notifies
            // the host.
            Canceled?.Invoke(this, EventArgs.Empty);
        }

        public async System.Threading.Tasks.Task<bool> VerifyCancelAsync()
        {
            // With nothing to withdraw, this returns true so the caller can close at once.
            if (!HasPendingRegistration)
            {
                return true;
            }

            // A second, overlapping cancel reports false instead of waiting for the first one to
            // finish.
            if (_isCanceling)
            {
                return false;
            }

            _isCanceling = true;
            try
            {
                IpcRequestHandler ipcRequestHandler = new IpcRequestHandler();
                string response = await ipcRequestHandler.CancelMfaRegistrationAsync(_userId);
                JObject jObject = JObject.Parse(response);
                if (!jObject.ContainsKey("ErrorCode"))
                {
                    Logger.Error("VerifyCancelAsync failed. response={0}", response);
                    return false;
                }

                var errorCode = (ErrorCode)jObject.Value<int>("ErrorCode");

                switch (errorCode)
                {
                    // MFA_USER_NOT_FOUND is handled like SUCCESS: the QR is cleared and _qrIssued
                    // is reset, so HasPendingRegistration turns false.
                    case ErrorCode.SUCCESS:
                    case ErrorCode.MFA_USER_NOT_FOUND:
                        QrImage.Source = null;
                        _qrIssued = false;
                        return true;
                    default:
                        Logger.Error("VerifyCancelAsync failed. response={0}", response);
                        return false;
                }
            }
            catch (Exception ex)
            {
                // Any IPC or parse failure is logged and reported as false, and the registration
                // stays pending.
                Logger.Error("VerifyCancelAsync failed. error={0}", ex.Message);
                return false;
            }
            finally
            {
                _isCanceling = false;
            }
        }

        private async void VerifyCancelButton_Click(object sender, RoutedEventArgs e)
        {
            // The host is notified only if the service-side cancel succeeded; otherwise the view
            // stays on the verify panel and shows an error.
            if (await this.VerifyCancelAsync())
            {
                Canceled?.Invoke(this, EventArgs.Empty);
            }
            else
            {
                MessageBox.Show(Strings.MSGUserRegistrationFailed, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
        }
    }
}
