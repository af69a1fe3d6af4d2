/// <summary>
/// Integer IPC command codes 10 to 13 for license information, activation and cleanup requests.
/// </summary>
public static class LicenseCommand
{
    public const int IPC_COMMAND_GET_LICENSE_INFO = 10;
    public const int IPC_COMMAND_ACTIVATE_LICENSE = 11;
    public const int IPC_COMMAND_DELETE_LICENSE_USERS = 12;
    public const int IPC_COMMAND_UNREGISTER_LICENSE_AGENT = 13;
}
