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

        /// <summary>
        /// 트레이 아이콘에서 설정 메뉴 숨기고 비활성 처리
        /// </summary>
        HiddenAndLocked = 2
    }

    public enum TrayRunMode
    {
        Automatic = 1,
        StartOnLogon = 2,
        Disabled = 3
    }
}
