/*
 * Declares log severities in ascending order, and a flags enum that picks file output, console
 * output, both or neither.
 */
namespace lordaLin
{
    public enum LogLevel
    {
        Debug,
        Info,
        Warn,
        Error,
    }

    [System.Flags]
    public enum LogOutput
    {
        None = 0,
        File = 1 << 0,
        Console = 1 << 1,
    }
}
