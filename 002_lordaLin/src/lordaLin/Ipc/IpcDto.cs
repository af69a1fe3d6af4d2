using Newtonsoft.Json;

namespace lordaLin.Ipc
{
    /// <summary>
    /// Both tray enums start at 1, so zero or default matches no member.
    /// </summary>
    public enum TraySettingsAccessMode
    {
        /// <summary>
        /// 트레이 아이콘에서 설정 메뉴 허용
        /// </summary>
        Allowed = 1,
        ALLOW = Allowed,

        /// <summary>
        /// 트레이 아이콘에서 설정 메뉴 숨기고 비활성 처리
        /// </summary>
        HiddenAndLocked = 2
    }

    public enum TrayRunMode
    {
        Automatic = 1,
        StartOnLogon = 2,
        Disabled = 3,
        LogonUser = Automatic,
        AllLogonUsers = StartOnLogon,
        VISIBLE = Automatic
    }

    /// <summary>
    /// Push attempt states reported by the service; the numbers are those of
    /// GalleLin.Protocol.Nsc.PushRequestStatus.
    /// </summary>
    public enum PushMfaStatus
    {
        Pending = 1,
        Authenticated = 2,
        Expired = 4
    }

    /// <summary>
    /// MFA scope in the runtime status reply; 1 applies MFA to registered users.
    /// </summary>
    public enum MfaScope
    {
        Registered = 1
    }
}
