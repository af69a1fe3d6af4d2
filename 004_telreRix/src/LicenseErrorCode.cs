/// <summary>
/// Numeric result codes for license operations. LicenseActivationService compares against SUCCESS,
/// and LicenseErrorUiHelper uses the codes as dictionary keys. They are static readonly fields
/// rather than constants, so they cannot be used as switch case labels. Every value must stay
/// distinct, because a duplicate key would make that dictionary's static initializer throw.
/// </summary>
public static class LicenseErrorCode
{
    public static readonly int SUCCESS = 0;
    public static readonly int UNAUTHORIZED = 400;
    public static readonly int INVALID_REQUEST = 1000;
    public static readonly int LICENSE_NOT_FOUND_OR_EMAIL_MISMATCH = 2001;
    public static readonly int LICENSE_NOT_ACTIVE = 2002;
    public static readonly int LICENSE_EXPIRED = 2003;
    public static readonly int LICENSE_NOT_ACTIVATED = 2004;
    public static readonly int LICENSE_REVOKED = 2005;
    public static readonly int ACTIVATION_FAILED = 2006;
    public static readonly int VERIFY_FAILED = 2007;
    public static readonly int LICENSE_ALREADY_ACTIVE = 2008;
    public static readonly int INVALID_LICENSE_TYPE = 2009;
    public static readonly int PRODUCT_NOT_FOUND = 2010;
    public static readonly int LICENSE_USER_LIMIT_EXCEEDED = 2011;
    public static readonly int CUSTOMER_REQUIRED = 2012;
    public static readonly int LICENSE_MACHINE_LIMIT_EXCEEDED = 2013;
    public static readonly int INTERNAL_SERVER = 9000;
    public static readonly int DATABASE = 9001;
    public static readonly int AGENT_REMOVAL_REQUIRED = 40914;
    public static readonly int MFA_USER_LIMIT_EXCEEDED = 40915;
    public static readonly int MFA_USER_NAME_CONFLICT = 40916;
}
