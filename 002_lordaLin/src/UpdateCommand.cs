/// <summary>
/// Holds IPC command code 20, the update request.
/// </summary>
public static class UpdateCommand
{
    public const int IPC_COMMAND_UPDATE = 20;
}
