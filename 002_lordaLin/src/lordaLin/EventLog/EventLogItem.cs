/*
 * Holds one stored event log entry: id, creation time, component, level, message id and parameter
 * string.
 */
namespace lordaLin.EventLog
{
    public sealed class EventLogItem
    {
        public long Id { get; set; }
        public string CreatedAt { get; set; }
        public EventLogComponent Component { get; set; }
        public EventLogLevel Level { get; set; }
        public EventLogMessageId MessageId { get; set; }
        public string Parameters { get; set; }
    }
}
