/// <summary>
/// Holds IPC command code 30, the request that sets an option.
/// </summary>
public static class OptionCommand
{
    public const int IPC_COMMAND_SET_OPTION = 30;
}
