/*
 * Integer enums for the agent and cloud protocol: agent lifecycle, configuration, MFA and tray
 * modes, push request states, service state and the error code set. Most of them start at 1, so
 * default(T), which is 0, names no member. For example, an unset AgentMode field holds 0, not
 * Cloud.
 */
namespace GalleLin.Protocol.Nsc
{
    /// <summary>
    /// Has the same members and values as AgentStatus, so an integer cast from one to the other
    /// lands on the member with the same name.
    /// </summary>
    public enum AgentLifecycleStatus
    {
        Active = 1,
        Removed = 2,
        Revoked = 3,
    }

    public enum AgentMode
    {
        Cloud = 1,
    }

    public enum AgentStatus
    {
        Active = 1,
        Removed = 2,
        Revoked = 3,
    }

    public enum ConfigurationMode
    {
        AgentManaged = 1,
        PolicyManaged = 2,
    }

    /// <summary>
    /// Together with ErrorCode, one of only two enums here where 0 is a named member, Success.
    /// </summary>
    public enum ControlApplyResultCode
    {
        Success = 0,
    }

    /// <summary>
    /// Unknown is -1, below every other value. The members are not in numeric order
    /// (PayloadTooLarge 41301 follows 42901), which does not matter because every value is
    /// explicit.
    /// </summary>
    public enum ErrorCode
    {
        Unknown = -1,
        Success = 0,
        InvalidRequest = 40001,
        PasswordPolicy = 40002,
        Unauthorized = 40101,
        TokenExpired = 40102,
        Forbidden = 40301,
        LicenseValidation = 40401,
        ResourceNotFound = 40402,
        EmailAlreadyExists = 40902,
        BootstrapConflict = 40904,
        DeploymentConflict = 40911,
        AgentConflict = 40912,
        PolicyConflict = 40913,
        AgentRemovalRequired = 40914,
        MfaUserLimitExceeded = 40915,
        MfaUserNameConflict = 40916,
        MobileMfaConflict = 40930,
        MobileMfaExpired = 41001,
        MobileMfaRateLimited = 42901,
        PayloadTooLarge = 41301,
        LicenseUnavailable = 42201,
        LicenseOsMismatch = 42202,
        LicenseCapacity = 42203,
        LicenseExpired = 42204,
        LicenseInactive = 42205,
        LicenseProduct = 42206,
        InternalServer = 50001,
        ServiceUnavailable = 50301,
    }

    public enum MfaOperationMode
    {
        Always = 1,
        BypassSchedule = 2,
    }

    public enum MfaScope
    {
        AllLogins = 1,
        MappedLoginsOnly = 2,
    }

    public enum MfaUserStatus
    {
        Active = 1,
        Inactive = 2,
        Deleted = 3,
    }

    public enum PushRequestStatus
    {
        Pending = 1,
        Approved = 2,
        Denied = 3,
        Expired = 4,
        Cancelled = 5,
    }

    public enum ServiceStatus
    {
        Stopped = 1,
        Running = 2,
    }

    public enum TrayRunMode
    {
        Auto = 1,
        AtLogon = 2,
        Disabled = 3,
    }

    public enum TraySettingsAccessMode
    {
        Allowed = 1,
        HiddenAndLocked = 2,
    }
}
