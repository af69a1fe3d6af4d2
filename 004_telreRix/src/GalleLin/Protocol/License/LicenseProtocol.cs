/*
 * Numeric codes and version constants for the license protocol: an AgentErrorCode set, a
 * cloud-side ErrorCode set and per-message ProtocolVersion numbers.
 */
namespace GalleLin.Protocol.License
{
    /// <summary>
    /// Every member has an explicit value, so reordering or inserting members leaves the integers
    /// unchanged. Casting an integer that matches no member gives an unnamed value, not an
    /// exception.
    /// </summary>
    public enum AgentErrorCode
    {
        Success = 0,
        Unauthorized = 400,
        InvalidRequest = 1000,
        LicenseNotFoundOrEmailMismatch = 2001,
        LicenseNotActive = 2002,
        LicenseExpired = 2003,
        LicenseNotActivated = 2004,
        LicenseRevoked = 2005,
        ActivationFailed = 2006,
        VerifyFailed = 2007,
        LicenseAlreadyActive = 2008,
        InvalidLicenseType = 2009,
        ProductNotFound = 2010,
        LicenseUserLimitExceeded = 2011,
        CustomerRequired = 2012,
        LicenseMachineLimitExceeded = 2013,
        InternalServer = 9000,
        Database = 9001,
    }

    /// <summary>
    /// Same name and values as GalleLin.Protocol.Nsc.Definition. With both namespaces imported, the
    /// name must be qualified.
    /// </summary>
    public static class Definition
    {
        public const string Version = "1.6.9";
        public const int SchemaVersion = 1;
    }

    /// <summary>
    /// Shares its name with GalleLin.Protocol.Nsc.ErrorCode, which reuses several of these
    /// integers, such as 40001, 40101 and 50001. Code that imports both namespaces must qualify the
    /// type.
    /// </summary>
    public enum ErrorCode
    {
        Success = 0,
        CloudInvalidRequest = 40001,
        CloudUnauthorized = 40101,
        CloudLicenseInvalid = 40401,
        CloudIdempotencyConflict = 40901,
        CloudRateLimited = 42901,
        CloudInternalServer = 50001,
        CloudServiceUnavailable = 50301,
    }

    /// <summary>
    /// Also clashes by name with GalleLin.Protocol.Nsc.ProtocolVersion, where AgentRegister is 5
    /// rather than 1, so the namespace decides which number a caller gets.
    /// </summary>
    public static class ProtocolVersion
    {
        public const int AgentRegister = 1;
        public const int AgentVerify = 1;
        public const int AgentUsersUpdate = 1;
        public const int AgentUsersDelete = 1;
        public const int AgentUnregister = 1;
        public const int CloudLookup = 1;
        public const int CloudActivate = 1;
        public const int CloudCustomerLicenses = 1;
        public const int CloudLicenseSnapshot = 1;
        public const int CloudRecoveryCode = 1;
        public const int CloudUsage = 2;
        public const int CloudMfaid = 3;
    }
}
