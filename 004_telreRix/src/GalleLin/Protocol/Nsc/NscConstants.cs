/*
 * String tokens for the mobile MFA and push-approval protocol: statuses, decisions, error reasons,
 * key and push parameters and signing-purpose labels, plus integer per-message protocol versions.
 * Every class holds only const fields, so their values are compiled into each calling assembly,
 * and changing one means rebuilding those callers.
 */
namespace GalleLin.Protocol.Nsc
{
    public static class Definition
    {
        public const string Version = "1.6.9";
        public const int SchemaVersion = 1;
    }

    /// <summary>
    /// "pending" also appears in MobileDeviceStatus and "confirmed" in MobileRegistrationStatus, so
    /// a bare string does not show which set it belongs to. Compare it against the class that
    /// matches the field being read.
    /// </summary>
    public static class MobileConfirmationStatus
    {
        public const string Pending = "pending";
        public const string Confirmed = "confirmed";
    }

    public static class MobileDecision
    {
        public const string Approve = "approve";
        public const string Deny = "deny";
    }

    public static class MobileDeviceStatus
    {
        public const string Pending = "pending";
        public const string Active = "active";
        public const string Revoked = "revoked";
    }

    /// <summary>
    /// C# string equality is ordinal and case-sensitive by default, so a reason that arrives in
    /// another case, such as "Not_Found", will not equal these lowercase underscore tokens.
    /// </summary>
    public static class MobileErrorReason
    {
        public const string ReauthenticationFailed = "reauthentication_failed";
        public const string ReauthenticationExpired = "reauthentication_expired";
        public const string InvalidRequest = "invalid_request";
        public const string UnsupportedSchema = "unsupported_schema";
        public const string InvalidCredentials = "invalid_credentials";
        public const string InvalidSignature = "invalid_signature";
        public const string ChallengeUsed = "challenge_used";
        public const string TokenExpired = "token_expired";
        public const string DeviceRevoked = "device_revoked";
        public const string PolicyForbidden = "policy_forbidden";
        public const string UserInactive = "user_inactive";
        public const string NotFound = "not_found";
        public const string ConfirmationPending = "confirmation_pending";
        public const string IdempotencyConflict = "idempotency_conflict";
        public const string RequestAlreadyDecided = "request_already_decided";
        public const string EndpointVersionConflict = "endpoint_version_conflict";
        public const string EndpointOwned = "endpoint_owned";
        public const string DeviceLimit = "device_limit";
        public const string EnrollmentExpired = "enrollment_expired";
        public const string ChallengeExpired = "challenge_expired";
        public const string RequestExpired = "request_expired";
        public const string PayloadTooLarge = "payload_too_large";
        public const string RateLimited = "rate_limited";
        public const string InternalError = "internal_error";
        public const string ServiceUnavailable = "service_unavailable";
    }

    /// <summary>
    /// ES256 is the JOSE name for ECDSA over the P-256 curve with SHA-256. It pairs with
    /// MobileKeyCurve.P256 and MobileKeyType.Ec, which are the JWK "crv" and "kty" values for such
    /// a key.
    /// </summary>
    public static class MobileKeyAlgorithm
    {
        public const string Es256 = "ES256";
    }

    public static class MobileKeyCurve
    {
        public const string P256 = "P-256";
    }

    /// <summary>
    /// These short purpose names are separate from the dotted MobileSigningPurpose labels, and the
    /// two sets are not interchangeable strings.
    /// </summary>
    public static class MobileKeyPurpose
    {
        public const string Auth = "auth";
        public const string Decision = "decision";
    }

    public static class MobileKeyType
    {
        public const string Ec = "EC";
    }

    public static class MobilePlatform
    {
        public const string Android = "android";
        public const string Ios = "ios";
    }

    /// <summary>
    /// Unlike the int SchemaVersion in Definition, this schema version is a string, so a comparison
    /// with a number needs an explicit conversion.
    /// </summary>
    public static class MobilePushDataSchemaVersion
    {
        public const string V1 = "1";
    }

    /// <summary>
    /// Two environment tokens; any other value matches neither constant.
    /// </summary>
    public static class MobilePushEnvironment
    {
        public const string Sandbox = "sandbox";
        public const string Production = "production";
    }

    public static class MobilePushEvent
    {
        public const string MfaRequest = "mfa_request";
    }

    /// <summary>
    /// "fcm" is Firebase Cloud Messaging and "apns" is the Apple Push Notification service. They
    /// sit alongside the MobilePlatform values "android" and "ios".
    /// </summary>
    public static class MobilePushProvider
    {
        public const string Fcm = "fcm";
        public const string Apns = "apns";
    }

    public static class MobileRegistrationStatus
    {
        public const string Invited = "invited";
        public const string Claimed = "claimed";
        public const string Confirmed = "confirmed";
        public const string Completed = "completed";
        public const string Expired = "expired";
    }

    /// <summary>
    /// Each label is a full dotted string that ends in a version suffix. Any change to it, even in
    /// the suffix, produces a different string that no longer matches.
    /// </summary>
    public static class MobileSigningPurpose
    {
        public const string Enrollment = "nsc.mobile-mfa.enrollment.v1";
        public const string Session = "nsc.mobile-mfa.session.v1";
        public const string Decision = "nsc.mobile-mfa.decision.v1";
    }

    public static class MobileTokenType
    {
        public const string Bearer = "Bearer";
    }

    /// <summary>
    /// These numbers differ from GalleLin.Protocol.License.ProtocolVersion: AgentRegister is 5 here
    /// and 1 there, while AgentUnregister is 1 in both. Code that sees both namespaces must qualify
    /// the class name.
    /// </summary>
    public static class ProtocolVersion
    {
        public const int AgentRegister = 5;
        public const int AgentHeartbeat = 5;
        public const int AgentControlApplyResult = 1;
        public const int AgentEventLogs = 1;
        public const int AgentMfaSync = 1;
        public const int AgentMfaNameCheck = 1;
        public const int AgentLoginAccountSync = 1;
        public const int AgentUnregister = 1;
        public const int AgentPushRequest = 2;
        public const int AgentPushStatus = 1;
        public const int PushDecision = 1;
        public const int MobileMfa = 1;
        public const int MobileMfaAdmin = 1;
    }

    public static class PushApprovalChannel
    {
        public const string EmailPasskey = "email_passkey";
        public const string MobileApp = "mobile_app";
    }

    /// <summary>
    /// Lowercase snake-case tokens that name kinds of remote access event.
    /// </summary>
    public static class RemoteAccessEventType
    {
        public const string Smb = "smb";
        public const string RemoteExecution = "remote_execution";
        public const string RemoteService = "remote_service";
        public const string RemoteTask = "remote_task";
    }
}
