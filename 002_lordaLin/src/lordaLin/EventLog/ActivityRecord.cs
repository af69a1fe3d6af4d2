/*
 * Holds one remote-access activity event as a mutable record: the event source, kind, result, the
 * users, devices and share involved, and status codes. Every string defaults to empty, so a
 * freshly created record never holds null strings. The block-notification parser fills instances
 * from a JSON object by matching property names.
 */
using System;
using System.Globalization;

namespace lordaLin.EventLog
{
    public sealed class ActivityRecord
    {
        public long Id { get; set; }
        public string Source { get; set; } = "";
        /// <summary>
        /// This timestamp is taken when the object is constructed, in UTC with milliseconds. The
        /// block-notification parser requires a string OccurredAt in the JSON, so for records it
        /// accepts, this default is always replaced by the sender's value.
        /// </summary>
        public string OccurredAt { get; set; } =
            DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ",
                CultureInfo.InvariantCulture);
        public string Kind { get; set; } = "";
        public string RemoteIp { get; set; } = "";
        public string MfaUser { get; set; } = "";
        public string LoginUser { get; set; } = "";
        public string Method { get; set; } = "";
        public string Result { get; set; } = "";
        public long ErrorCode { get; set; }
        public string SessionKey { get; set; } = "";
        public string AttemptId { get; set; } = "";
        public string Actor { get; set; } = "";
        public string ActorDevice { get; set; } = "";
        public string Share { get; set; } = "";
        public string Target { get; set; } = "";
        public string TargetDevice { get; set; } = "";
        public string TargetCommandLine { get; set; } = "";
        public long ActorStatus { get; set; }
        public long TargetStatus { get; set; }
        public long CommandLineState { get; set; }
        public bool IsSample { get; set; }
    }
}
