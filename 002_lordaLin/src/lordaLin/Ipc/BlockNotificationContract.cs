/*
 * Fixes the pipe name prefix, message tag and schema version, plus limits of 100 queued items,
 * 65,536 bytes per payload, a 3,000 ms I/O timeout and a 1,000 ms retry delay.
 */
namespace lordaLin.Ipc
{
    // Pipe contract for remote access block notifications.
    public static class BlockNotificationContract
    {
        public const string PipePrefix = "SeltezaAccess.BlockNotification.";
        public const string MessageType = "remote_access_blocked";
        public const int SchemaVersion = 1;
        public const int QueueCapacity = 100;
        public const int MaxPayloadBytes = 64 * 1024;
        public const int IoTimeoutMs = 3000;
        public const int RetryDelayMs = 1000;
    }
}
