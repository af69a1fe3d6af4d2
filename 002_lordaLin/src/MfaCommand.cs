/// <summary>
/// Integer IPC command codes for MFA registration, verification, deletion, QR requests, status and
/// push flows; they run 1 to 9 and then jump to 14, because LicenseCommand already uses 10 to 13.
/// </summary>
public static class MfaCommand
{
    public const int IPC_COMMAND_REGISTER_MFA = 1;
    public const int IPC_COMMAND_VERIFY_MFA = 2;
    public const int IPC_COMMAND_DELETE_MFA = 3;
    public const int IPC_COMMAND_REQUEST_MFA_QR = 4;
    public const int IPC_COMMAND_GET_LOGIN_MFA_USER = 5;
    public const int IPC_COMMAND_GET_MFA_RUNTIME_STATUS = 6;
    public const int IPC_COMMAND_CANCEL_MFA_REGISTRATION = 7;
    public const int IPC_COMMAND_START_PUSH_MFA = 8;
    public const int IPC_COMMAND_GET_PUSH_MFA_STATUS = 9;
    public const int IPC_COMMAND_CANCEL_PUSH_MFA = 14;
}
