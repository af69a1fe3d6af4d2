/*
 * Defines the numeric result codes used on the IPC channel. The codes are grouped by thousands:
 * TOTP and user errors in the 1000s, the database in the 2000s, license and license-server errors
 * in the 3000s, and option settings in the 4000s. Many members are aliases that share one value.
 */
namespace lordaLin.Ipc
{
    public enum ErrorCode
    {
        /// <summary>
        /// Zero is success, and it has four names, so a comparison against any of them gives the
        /// same result.
        /// </summary>
        SELTEZA_ERROR_SUCCESS = 0,
        Success = SELTEZA_ERROR_SUCCESS,
        SUCCESS = SELTEZA_ERROR_SUCCESS,
        None = SELTEZA_ERROR_SUCCESS,

        // TOTP
        TOTP_INVALID_USER_ID = 1001,
        TOTP_GENERATE_SECRET_FAILED = 1002,
        TOTP_BUILD_URI_FAILED = 1003,
        TOTP_INVALID_COMMNAD = 1004,
        TOTP_INVALID_CODE = 1005,
        TOTP_SECRET_NOT_FOUND = 1006,
        TOTP_VERIFY_FAILED = 1007,
        TOTP_INTERNAL_ERROR = 1008,
        TOTP_ENABLE_FAILED = 1009,
        TOTP_SAVE_SECRET_FAILED = 1010,
        TOTP_USER_NOT_FOUND = 1011,
        TOTP_USER_ALREADY_EXISTS = 1012,
        TOTP_AUTH_FAILED = 1013,
        OtpFormatFailed = 1014,
        /// <summary>
        /// These aliases share 1011 with TOTP_USER_NOT_FOUND, so a switch can use only one of them
        /// as a case label.
        /// </summary>
        UnregisteredUser = TOTP_USER_NOT_FOUND,
        NOT_EXIST_USER = TOTP_USER_NOT_FOUND,
        MFA_USER_NOT_FOUND = TOTP_USER_NOT_FOUND,
        InvalidOtpCode = TOTP_INVALID_CODE,
        OTP_CODE_ERROR = TOTP_INVALID_CODE,
        OtpVerifyFailed = TOTP_VERIFY_FAILED,
        /// <summary>
        /// OTP_EXPIRED carries 1006, so on the wire it cannot be told apart from
        /// TOTP_SECRET_NOT_FOUND.
        /// </summary>
        OTP_EXPIRED = TOTP_SECRET_NOT_FOUND,
        OTP_GENERATE_FAILED = TOTP_GENERATE_SECRET_FAILED,
        MFA_USER_ALREADY_EXISTS = TOTP_USER_ALREADY_EXISTS,

        DB_OPEN_FAILED = 2001,

        // License related
        LICENSE_INVALID_KEY = 3001,
        LICENSE_NOT_FOUND = 3002,
        LICENSE_SAVE_FAILED = 3003,
        LICENSE_LOAD_FAILED = 3004,
        LICENSE_EXPIRED = 3005,
        LICENSE_INTERNAL_ERROR = 3006,

        LICENSE_INVALID_EMAIL = 3007,
        LICENSE_NOT_ALLOWED = 3008,
        LICENSE_SERVER_CONNECT_FAILED = 3009,
        SERVER_ERROR = 3010,
        SERVER_EMPTY_RESPONSE = 3011,
        SERVER_INVALID_RESPONSE = 3012,
        LICENSE_SERVER_ERROR = 3013,
        LicenseActivationRequired = LICENSE_NOT_ALLOWED,
        MFA_NO_LICENSE = LICENSE_NOT_ALLOWED,
        LicenseNotFound = LICENSE_NOT_FOUND,
        LicenseExpired = LICENSE_EXPIRED,
        EncryptFailed = LICENSE_SAVE_FAILED,
        DecryptFailed = LICENSE_LOAD_FAILED,
        ActivationFailed = LICENSE_INTERNAL_ERROR,
        SERVER_COMM_ERROR = LICENSE_SERVER_CONNECT_FAILED,

        // Option Setting related
        OPTION_SET_FAILED = 4000,
        SettingsLocked = 4001,
    }
}
