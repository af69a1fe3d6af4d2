/*
 * Turns license error codes into warning or error message boxes. ShowServerError first tries the
 * local ErrorCode cases, then looks the number up in a map of localized server messages. Codes it
 * cannot find fall back to a generic unknown-error text.
 */
using lordaLin.Ipc;
using lordaLin.Resources;
using System.Collections.Generic;
using System.Windows;

namespace telreRix
{
    internal static class LicenseErrorUiHelper
    {
        /// <summary>
        /// Built once when the type initializes, so each message is the resource string for the UI
        /// culture current at that moment. Several generic codes map to the same unknown-error text
        /// used as the fallback, and both user-limit codes share one message.
        /// </summary>
        private static readonly Dictionary<int, string> ServerErrorMessageMap = new Dictionary<int, string>
        {
            { LicenseErrorCode.LICENSE_NOT_FOUND_OR_EMAIL_MISMATCH, lordaLin.Resources.Strings.SrvLicenseErrorNotFoundOrEmailMismatch },
            { LicenseErrorCode.LICENSE_NOT_ACTIVE, lordaLin.Resources.Strings.SrvLicenseErrorNotActive },
            { LicenseErrorCode.LICENSE_EXPIRED, lordaLin.Resources.Strings.SrvLicenseErrorExpired },
            { LicenseErrorCode.LICENSE_NOT_ACTIVATED, lordaLin.Resources.Strings.SrvLicenseErrorNotActivated },
            { LicenseErrorCode.LICENSE_REVOKED, lordaLin.Resources.Strings.SrvLicenseErrorRevoked },
            { LicenseErrorCode.ACTIVATION_FAILED, lordaLin.Resources.Strings.SrvLicenseErrorActivationFailed },
            { LicenseErrorCode.VERIFY_FAILED, lordaLin.Resources.Strings.SrvLicenseErrorVerifyFailed },
            { LicenseErrorCode.LICENSE_ALREADY_ACTIVE, lordaLin.Resources.Strings.SrvLicenseErrorAlreadyActive },
            { LicenseErrorCode.INVALID_LICENSE_TYPE, lordaLin.Resources.Strings.SrvLicenseErrorInvalidLicenseType },
            { LicenseErrorCode.PRODUCT_NOT_FOUND, lordaLin.Resources.Strings.SrvLicenseErrorProductNotFound },
            { LicenseErrorCode.LICENSE_USER_LIMIT_EXCEEDED, lordaLin.Resources.Strings.SrvLicenseErrorUserLimitExceeded },
            { LicenseErrorCode.LICENSE_MACHINE_LIMIT_EXCEEDED, lordaLin.Resources.Strings.SrvLicenseErrorMachineLimitExceeded },
            { LicenseErrorCode.MFA_USER_LIMIT_EXCEEDED, lordaLin.Resources.Strings.SrvLicenseErrorUserLimitExceeded },
            { LicenseErrorCode.MFA_USER_NAME_CONFLICT, lordaLin.Resources.Strings.SrvMfaUserNameConflict },
            { LicenseErrorCode.UNAUTHORIZED, lordaLin.Resources.Strings.SrvLicenseErrorUnknown },
            { LicenseErrorCode.INVALID_REQUEST, lordaLin.Resources.Strings.SrvLicenseErrorUnknown },
            { LicenseErrorCode.INTERNAL_SERVER, lordaLin.Resources.Strings.SrvLicenseErrorUnknown },
            { LicenseErrorCode.DATABASE, lordaLin.Resources.Strings.SrvLicenseErrorUnknown }
        };

        /// <summary>
        /// Returns true only when it showed a box for one of the listed codes. Any other code shows
        /// nothing and returns false, so callers can try another path.
        /// </summary>
        public static bool TryShowLocalLicenseError(ErrorCode errorCode, string title, string fallbackMessage)
        {
            switch (errorCode)
            {
                case ErrorCode.LicenseActivationRequired:
                    MessageBox.Show(lordaLin.Resources.Strings.MSGlicenseActivationRequired, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                case ErrorCode.LicenseExpired:
                    MessageBox.Show(lordaLin.Resources.Strings.SrvLicenseErrorExpired, title, MessageBoxButton.OK, MessageBoxImage.Warning);
                    return true;
                case ErrorCode.LicenseNotFound:
                case ErrorCode.EncryptFailed:
                case ErrorCode.DecryptFailed:
                case ErrorCode.ActivationFailed:
                    // These four cases show the caller's fallback message under a fixed caption
                    // instead of title, with an error icon.
                    MessageBox.Show(fallbackMessage, "GalleLin SELTEZA Access", MessageBoxButton.OK, MessageBoxImage.Error);
                    return true;
                default:
                    return false;
            }
        }

        public static void ShowServerError(int serverErrorCode, string title, string fallbackMessage)
        {
            // The server number is first reinterpreted as an ErrorCode. A server value equal to
            // one of the enum members handled above therefore shows that local message instead of
            // a map entry.
            if (TryShowLocalLicenseError((ErrorCode)serverErrorCode, title, fallbackMessage))
            {
                return;
            }

            // Codes absent from the map, such as CUSTOMER_REQUIRED, AGENT_REMOVAL_REQUIRED or
            // SUCCESS, get the generic unknown-error text.
            if (!ServerErrorMessageMap.TryGetValue(serverErrorCode, out var message))
            {
                message = lordaLin.Resources.Strings.SrvLicenseErrorUnknown;
            }

            MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
