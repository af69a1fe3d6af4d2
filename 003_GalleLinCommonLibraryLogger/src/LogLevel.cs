/*
 * Orders the severities so that Logger drops any level below its configured threshold.
 */
namespace GalleLin.CommonLibrary.Logger
{
    public enum LogLevel
    {
        Debug = 0,
        Info = 1,
        Warn = 2,
        Error = 3
    }
}
