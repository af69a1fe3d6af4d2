/*
 * Shared protocol values: a version string and schema number, plus fixed numeric codes for
 * authentication method, license type, license status, OS type and OS family, none of which starts
 * at zero.
 */
namespace GalleLin.Protocol.Common
{
    public static class Definition
    {
        public const string Version = "1.6.9";
        public const int SchemaVersion = 1;
    }

    public enum AuthenticationMethod
    {
        Totp = 1,
        Push = 2
    }

    public enum LicenseType
    {
        Trial = 1,
        Subscription = 2
    }

    public enum OsType
    {
        Client = 1,
        Server = 2
    }

    public enum LicenseStatus
    {
        Issued = 1,
        Active = 2,
        Expired = 3,
        Revoked = 4,
        Inactive = 5
    }

    public enum OsFamily
    {
        Windows = 1,
        Linux = 2,
    }
}
