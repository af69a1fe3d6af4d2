/*
 * Receives blocked remote-access notifications over a named pipe that is specific to the logon
 * session. Each connection carries one message, capped at 64 KiB. The message is validated, passed
 * to a callback and answered with a JSON reply. The same namespace also parses license-status
 * replies from the service and normalizes license input before building activation requests. It
 * reads bounded message-mode pipe replies, and turns license state into display strings and
 * tray-menu enablement flags. The receiver's worker loop and Dispose share the current pipe and
 * the disposed flag under one lock.
 */
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using lordaLin.EventLog;
using lordaLin.Resources;
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Pipes;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace lordaLin.Ipc
{
    public sealed class BlockNotificationReceiver : IDisposable
    {
        /// <summary>
        /// Parse accepts only notifications whose "type" equals this string exactly.
        /// </summary>
        private const string NotificationType = "remote_access_blocked";
        /// <summary>
        /// The same 64 KiB cap is applied twice: to the bytes read from the pipe, and to the UTF-8
        /// byte count of the decoded text in Parse.
        /// </summary>
        private const int MaximumBytes = 65536;
        /// <summary>
        /// This window starts once a client has connected, not while the loop waits for one. It
        /// covers the read, the callback and the reply write.
        /// </summary>
        private const int OperationTimeoutMs = 3000;
        private const uint Success = 0;
        /// <summary>
        /// Every rejected notification gets this code, whatever the reason, and the reply carries
        /// it in ErrorCode.
        /// </summary>
        private const uint InvalidPayload = 13;

        /// <summary>
        /// The callback is awaited inside the timed window before the reply is sent. If it runs
        /// past the timeout, the pipe is disposed under it, the reply write fails, and the loop
        /// logs the error and retries.
        /// </summary>
        private readonly Func<ActivityRecord, Task> m_accept;
        private readonly string m_pipeName;
        private readonly CancellationTokenSource m_stop = new CancellationTokenSource();
        /// <summary>
        /// Guards m_worker, m_pipe and m_disposed against the race between Start, Dispose and the
        /// worker loop.
        /// </summary>
        private readonly object m_gate = new object();
        /// <summary>
        /// Holds the server stream the loop is currently serving, so that Dispose can close it. It
        /// is null between iterations.
        /// </summary>
        private NamedPipeServerStream m_pipe;
        private Task m_worker;
        private bool m_disposed;

        /// <summary>
        /// The session id suffix gives each logon session its own pipe, e.g.
        /// "SeltezaAccess.BlockNotification.2" for session 2.
        /// </summary>
        public BlockNotificationReceiver(Func<ActivityRecord, Task> accept)
            : this(
                BlockNotificationContract.PipePrefix +
                    Process.GetCurrentProcess().SessionId.ToString(CultureInfo.InvariantCulture),
                accept)
        {
        }
        private BlockNotificationReceiver(string pipeName, Func<ActivityRecord, Task> accept)
        {
            m_pipeName = pipeName;
            // A null callback is rejected here, so receiveLoop can invoke m_accept without
            // checking it.
            m_accept = accept ?? throw new ArgumentNullException(nameof(accept));
        }

        /// <summary>
        /// Calling Start more than once does nothing. Calling it after Dispose also does nothing.
        /// At most one worker task is ever created.
        /// </summary>
        public void Start()
        {
            lock (m_gate)
            {
                if (!m_disposed && m_worker == null)
                {
                    m_worker = Task.Run(receiveLoop);
                }
            }
        }

        /// <summary>
        /// The checks run from cheapest to costliest, and the first failure returns InvalidPayload
        /// with eventId set to "" and record set to null. For example, schema_version 1, type
        /// "remote_access_blocked", event_id "e1" and a record with Id 5, Kind "smb" and Result
        /// "blocked" pass every check. Only then are the out values set, so a rejected message is
        /// answered with an empty event_id.
        /// </summary>
        public static uint Parse(string message, out string eventId, out ActivityRecord record)
        {
            eventId = "";
            record = null;
            try
            {
                // The size is measured in UTF-8 bytes, the same unit as the pipe-read cap. A
                // string of 30,000 three-byte characters therefore counts as 90,000 and is
                // rejected.
                if (message == null ||
                    Encoding.UTF8.GetByteCount(message) > MaximumBytes)
                {
                    return InvalidPayload;
                }

                JObject obj;
                // DateParseHandling.None keeps ISO-looking strings as String tokens. Without it,
                // Json.NET would turn OccurredAt into a Date token, and the String type check
                // further down would reject it.
                using (var reader = new JsonTextReader(
                    new StringReader(message)) { DateParseHandling = DateParseHandling.None })
                {
                    obj = JObject.Load(reader);
                }
                // schema_version must be a JSON integer greater than zero, and record must be an
                // object. A failed conversion here falls into the exception filter and is reported
                // as InvalidPayload.
                if (obj["schema_version"]?.Type != JTokenType.Integer ||
                    (long)obj["schema_version"] <= 0 || (string)obj["type"] !=
                        NotificationType ||
                    obj["record"]?.Type != JTokenType.Object)
                {
                    return InvalidPayload;
                }
                string id = (string)obj["event_id"];
                const int maximumIdBytes = 128;
                // event_id must be non-empty and at most 128 UTF-8 bytes long, because it is
                // echoed back in the reply.
                if (string.IsNullOrEmpty(id) || Encoding.UTF8.GetByteCount(id) > maximumIdBytes)
                {
                    return InvalidPayload;
                }
                // Id and OccurredAt are checked for their JSON types before the object is
                // converted. This way a wrongly typed value is rejected here rather than coerced
                // by ToObject.
                if (obj["record"]?["OccurredAt"]?.Type != JTokenType.String ||
                    obj["record"]?["Id"]?.Type != JTokenType.Integer)
                {
                    return InvalidPayload;
                }

                // Only blocked remote-access events are accepted on this channel.
                ActivityRecord item = obj["record"].ToObject<ActivityRecord>();
                // The match is ordinal and case-sensitive: "SMB" or "Blocked" fail. Records marked
                // IsSample and records with a non-positive Id are rejected as well.
                if (item == null || item.Id <= 0 || item.IsSample ||
                    item.Result != "blocked" ||
                    (item.Kind != "smb" &&
                     item.Kind != "remote_execution" &&
                     item.Kind != "remote_task" &&
                     item.Kind != "remote_service"))
                {
                    return InvalidPayload;
                }
                // The parsed value is discarded; this only proves OccurredAt is a timestamp.
                // AssumeUniversal treats a value without an offset as UTC.
                if (!DateTimeOffset.TryParse(item.OccurredAt,
                        CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal,
                        out _))
                {
                    return InvalidPayload;
                }
                foreach (string field in new[]
                {
                    item.Actor, item.ActorDevice, item.Target, item.TargetDevice
                })
                {
                    // Lengths are counted in UTF-16 characters and the limit is exclusive: 1023
                    // passes, 1024 fails. A null field counts as 0.
                    if ((field?.Length ?? 0) >= 1024)
                    {
                        return InvalidPayload;
                    }
                }
                // CommandLineState must be between 0 and 3. States 0 and 3 require an empty
                // command line. States 1 and 2 allow up to 2047 characters.
                if ((item.TargetCommandLine?.Length ?? 0) >= 2048 ||
                    item.CommandLineState < 0 || item.CommandLineState > 3 ||
                    ((item.CommandLineState == 0 || item.CommandLineState == 3) &&
                     !string.IsNullOrEmpty(item.TargetCommandLine)))
                {
                    return InvalidPayload;
                }
                eventId = id;
                record = item;
                return Success;
            }
            catch (Exception ex) when (ex is JsonException ||
                ex is ArgumentException || ex is FormatException ||
                ex is OverflowException || ex is InvalidCastException)
            {
                // The filter limits this mapping to parsing and conversion errors. Any other
                // exception propagates to the caller.
                return InvalidPayload;
            }
        }

        /// <summary>
        /// Each pass builds a fresh single-instance pipe, serves exactly one client and disposes
        /// the pipe. A failure logs, waits one second and starts over. lastError suppresses
        /// repeated identical log entries.
        /// </summary>
        private async Task receiveLoop()
        {
            string lastError = null;
            while (!m_stop.IsCancellationRequested)
            {
                PipeSecurity security;
                try
                {
                    security = new PipeSecurity();
                    // The DACL is protected and starts with no inherited rules. Only LocalSystem
                    // and the account running this process can open the pipe.
                    security.SetAccessRuleProtection(true, false);
                    security.AddAccessRule(new PipeAccessRule(
                        new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null),
                        PipeAccessRights.FullControl, AccessControlType.Allow));
                    using (var current = WindowsIdentity.GetCurrent())
                    {
                        security.AddAccessRule(new PipeAccessRule(current.User,
                            PipeAccessRights.FullControl, AccessControlType.Allow));
                    }
                    // maxNumberOfServerInstances is 1 and the mode is message mode, so only one
                    // client is served at a time, and IsMessageComplete marks where a notification
                    // ends.
                    using (var pipe = new NamedPipeServerStream(m_pipeName,
                        PipeDirection.InOut, 1, PipeTransmissionMode.Message,
                        PipeOptions.Asynchronous, 8192, 8192, security))
                    {
                        // Checking m_disposed and publishing the pipe under the lock Dispose uses
                        // closes the race. Either Dispose sees this pipe and closes it, or this
                        // check sees the flag and the loop exits.
                        lock (m_gate)
                        {
                            if (m_disposed)
                            {
                                break;
                            }
                            m_pipe = pipe;
                        }
                        await pipe.WaitForConnectionAsync(m_stop.Token)
                            .ConfigureAwait(false);
                        // The timeout is linked to m_stop, and firing it disposes the pipe. Reads
                        // and writes that ignore the token still end promptly on either the
                        // timeout or a stop.
                        using (var timeout = CancellationTokenSource.CreateLinkedTokenSource(
                            m_stop.Token))
                        using (var cancel = timeout.Token.Register(
                            () => pipe.Dispose()))
                        {
                            timeout.CancelAfter(OperationTimeoutMs);
                            var buffer = new byte[8192];
                            using (var bytes = new MemoryStream())
                            {
                                do
                                {
                                    int count = await pipe.ReadAsync(
                                        buffer, 0, buffer.Length, timeout.Token)
                                        .ConfigureAwait(false);
                                    // A zero-byte read means the client closed before the message
                                    // was complete.
                                    if (count == 0)
                                    {
                                        throw new EndOfStreamException();
                                    }
                                    // The cap is checked before bytes are appended: a total of
                                    // exactly 65536 is allowed, and 65537 throws.
                                    if (bytes.Length + count > MaximumBytes)
                                    {
                                        throw new InvalidDataException(
                                            "Notification exceeds size limit.");
                                    }
                                    bytes.Write(buffer, 0, count);
                                } while (!pipe.IsMessageComplete);
                                ActivityRecord record;
                                string eventId;
                                // The strict decoder throws on invalid UTF-8. That throw happens
                                // outside Parse, so no reply is sent, and the loop logs the
                                // failure and retries.
                                uint error = Parse(
                                    new UTF8Encoding(false, true).GetString(bytes.ToArray()),
                                    out eventId, out record);
                                if (error == Success)
                                {
                                    await m_accept(record).ConfigureAwait(false);
                                }
                                // A reply is written for valid and invalid payloads alike. On
                                // failure it carries ErrorCode 13 and an empty event_id.
                                var replyObject = new JObject();
                                replyObject["ErrorCode"] = error;
                                replyObject["event_id"] = eventId;
                                var reply = Encoding.UTF8.GetBytes(
                                    replyObject.ToString(Formatting.None));
                                await pipe.WriteAsync(reply, 0, reply.Length, timeout.Token)
                                    .ConfigureAwait(false);
                                // The throw comes after the reply so that a rejected payload still
                                // goes through the logging and one-second delay path.
                                if (error != Success)
                                {
                                    throw new InvalidDataException(
                                        "Invalid block notification payload.");
                                }
                            }
                        }
                        // Clearing lastError after a successful exchange means that a later
                        // recurrence of the earlier error is logged again.
                        lastError = null;
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions raised after a stop request are the normal shutdown path, not
                    // failures to report.
                    if (m_stop.IsCancellationRequested)
                    {
                        break;
                    }
                    // The error is keyed by exception type and HResult. Consecutive identical
                    // failures are therefore logged once, without the message text.
                    string error = ex.GetType().Name + ":" + ex.HResult;
                    if (error != lastError)
                    {
                        Logger.Error(
                            "Block notification receive failed. error={0}", error);
                        lastError = error;
                    }
                    try
                    {
                        // The one-second backoff keeps the loop from spinning on a persistent
                        // failure. A stop request during the wait ends the loop.
                        await Task.Delay(1000, m_stop.Token).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException)
                    {
                        break;
                    }
                }
                finally
                {
                    lock (m_gate)
                    {
                        // Cleared on every pass, so Dispose never reaches a stream from an earlier
                        // iteration.
                        m_pipe = null;
                    }
                }
            }
        }

        /// <summary>
        /// Dispose is idempotent. Cancelling m_stop ends a pending connection wait, and the pipe is
        /// disposed outside the lock to break an in-progress read or write. It does not wait for
        /// the worker task to finish.
        /// </summary>
        public void Dispose()
        {
            NamedPipeServerStream pipe;
            lock (m_gate)
            {
                if (m_disposed)
                {
                    return;
                }
                m_disposed = true;
                m_stop.Cancel();
                pipe = m_pipe;
            }
            pipe?.Dispose();
        }
    }

    public sealed class LicenseFeatureStatus
    {
        public bool Standalone { get; private set; }
        public bool Managed { get; private set; }
        public bool MfaRegistered { get; private set; }
        public bool MfaAllowed { get; private set; }
        public bool RacAllowed { get; private set; }
        /// <summary>
        /// True when either the MFA or the RAC feature is licensed. The tray menu uses it to decide
        /// whether the update item is enabled.
        /// </summary>
        public bool CommonAllowed => MfaAllowed || RacAllowed;
        public bool RacRegistered { get; private set; }
        public bool RacVerified { get; private set; }
        public bool RacRemovalPending { get; private set; }
        public string RacExpiresAt { get; private set; }
        public int RacStatus { get; private set; }
        public int RacLicenseType { get; private set; }
        public int RacMaxMachines { get; private set; }

        // Returns the value only when it is a positive integer; otherwise 0.
        private static int readPositiveMetadata(JToken value)
        {
            int number;
            // int.TryParse on the token text returns 0 for integers beyond the int range as well
            // as for zero, negative and non-integer values.
            return value?.Type == JTokenType.Integer &&
                int.TryParse(value.ToString(), out number) && number > 0
                ? number : 0;
        }

        /// <summary>
        /// A malformed JSON string makes JObject.Parse throw. A reply with a non-zero or
        /// non-integer ErrorCode, an invalid schema_version or any of the six required flags not a
        /// boolean throws FormatException. Managed and MfaRegistered are optional and read as false
        /// unless they are present as booleans.
        /// </summary>
        public static LicenseFeatureStatus Parse(string response)
        {
            var obj = JObject.Parse(response);
            if (obj["ErrorCode"]?.Type != JTokenType.Integer || obj.Value<int>("ErrorCode") != 0 ||
                obj["schema_version"]?.Type != JTokenType.Integer ||
                obj.Value<long>("schema_version") <= 0)
            {
                throw new FormatException(Strings.MSGInvalidResponseformat);
            }
            foreach (string name in new[]
            {
                "Standalone", "MfaAllowed", "RacAllowed", "RacRegistered", "RacVerified",
                "RacRemovalPending"
            })
            {
                if (obj[name]?.Type != JTokenType.Boolean)
                {
                    throw new FormatException(Strings.MSGInvalidResponseformat);
                }
            }
            var status = new LicenseFeatureStatus
            {
                Managed = obj["Managed"]?.Type == JTokenType.Boolean && obj.Value<bool>("Managed"),
                MfaRegistered = obj["MfaRegistered"]?.Type ==
                    JTokenType.Boolean && obj.Value<bool>("MfaRegistered"),
                Standalone = obj.Value<bool>("Standalone"),
                MfaAllowed = obj.Value<bool>("MfaAllowed"),
                RacAllowed = obj.Value<bool>("RacAllowed"),
                RacRegistered = obj.Value<bool>("RacRegistered"),
                RacVerified = obj.Value<bool>("RacVerified"),
                RacRemovalPending = obj.Value<bool>("RacRemovalPending"),
                RacExpiresAt = obj.Value<string>("RacExpiresAt"),
                RacStatus = obj.Value<int>("RacStatus"),
                RacLicenseType = readPositiveMetadata(obj["RacLicenseType"]),
                RacMaxMachines = readPositiveMetadata(obj["RacMaxMachines"])
            };
            return status;
        }
    }

    public static class LicenseInput
    {
        public static string NormalizeEmail(string value)
        {
            // 全角ASCIIと全角空白を半角化する。他の文字は変更しない。
            var chars = (value ?? string.Empty).ToCharArray();
            for (int i = 0; i < chars.Length; i++)
            {
                // Full-width ASCII characters are shifted back by 0xFEE0. For example, U+FF20
                // minus 0xFEE0 gives U+0040 '@'. The result is trimmed after conversion, so a
                // converted ideographic space at either end is removed.
                if (chars[i] >= '\uFF01' && chars[i] <= '\uFF5E')
                {
                    chars[i] = (char)(chars[i] - 0xFEE0);
                }
                else if (chars[i] == '\u3000')
                {
                    chars[i] = ' ';
                }
            }
            return new string(chars).Trim();
        }

        public static bool HasFullWidth(string value)
        {
            string text = value ?? string.Empty;
            for (int i = 0; i < text.Length; i++)
            {
                char c = text[i];
                // This range is wider than the one NormalizeEmail converts. It adds U+FF5F–U+FF60
                // and the full-width signs U+FFE0–U+FFE6, so some characters are detected here
                // without ever being converted.
                if (c == '\u3000' ||
                    (c >= '\uFF01' && c <= '\uFF60') ||
                    (c >= '\uFFE0' && c <= '\uFFE6'))
                {
                    return true;
                }
            }
            return false;
        }

        public static object CreateActivationRequest(string email, string key)
        {
            // Do not corrupt a license-key secret by converting only its
            // visually similar alphanumeric and dash characters.
            if (HasFullWidth(key))
            {
                throw new ArgumentException(Strings.LicenseHalfWidthRequired);
            }
            // The full-width check runs on the untrimmed key, so even a leading or trailing
            // ideographic space causes rejection.
            key = (key ?? string.Empty).Trim();
            email = NormalizeEmail(email);
            // The prefix test is ordinal and case-sensitive and runs after trimming. A key such as
            // "RAC-…" becomes an add-on activation with Command 51, and any other key goes through
            // LicenseActivateRequest with Command 11.
            if (key.StartsWith("RAC-", System.StringComparison.Ordinal))
            {
                return new
                {
                    Command = 51,
                    SchemaVersion = 1,
                    Addon = "RAC",
                    Email = email,
                    ActivationCode = key
                };
            }
            return new LicenseActivateRequest
            {
                Command = 11,
                Email = email,
                LicenseKey = key
            };
        }
    }

    public static class PipeMessageReader
    {
        public const int MaximumMessageBytes = 1024 * 1024;

        public static async Task<string> ReadAsync(PipeStream pipe,
            int maximumBytes = MaximumMessageBytes)
        {
            // Callers may lower the limit but never raise it above 1 MiB.
            if (maximumBytes <= 0 || maximumBytes > MaximumMessageBytes)
            {
                throw new ArgumentOutOfRangeException(nameof(maximumBytes));
            }
            var buffer = new byte[8192];
            using (var message = new MemoryStream())
            {
                // A message-mode pipe may be delivered in more than one read.
                // Accumulate it before parsing, bounded to prevent memory abuse.
                do
                {
                    // No cancellation token or timeout is used here. The read waits until data
                    // arrives or the server closes the pipe.
                    int count =
                        await pipe.ReadAsync(buffer, 0, buffer.Length).ConfigureAwait(false);
                    if (count == 0)
                    {
                        throw new EndOfStreamException();
                    }
                    // An oversized reply is reported as an IOException carrying the
                    // invalid-response-format message.
                    if (message.Length + count > maximumBytes)
                    {
                        throw new IOException(Strings.MSGInvalidResponseformat);
                    }
                    message.Write(buffer, 0, count);
                } while (!pipe.IsMessageComplete);
                // The strict decoder throws on malformed UTF-8 instead of substituting replacement
                // characters.
                return new UTF8Encoding(false, true).GetString(message.ToArray());
            }
        }
    }

    public static class ProductLicensePresentation
    {
        public const int SubscriptionLicenseType = 2;

        public static string FormatRacState(LicenseFeatureStatus status)
        {
            // The checks run in precedence order: not registered, then removal pending, then not
            // allowed, then activated. For example, a registered status with RacAllowed false,
            // RacStatus 0 and RacVerified true yields the expired text.
            if (!status.RacRegistered)
            {
                return Strings.LicenseNotRegistered;
            }
            if (status.RacRemovalPending)
            {
                return Strings.LicenseRemovalPending;
            }
            if (!status.RacAllowed)
            {
                // Status codes 3, 4 and 5 map to explicit states. Any other code falls back on
                // RacVerified to choose between expired and verification pending. The inactive
                // text is looked up by resource name using Strings.Culture.
                return status.RacStatus == 3
                    ? Strings.LicenseStateExpired
                    : status.RacStatus == 4
                        ? Strings.LicenseStateRevoked
                        : status.RacStatus == 5
                            ? Strings.ResourceManager.GetString("LicenseStateInactive", Strings.Culture)
                            : status.RacVerified
                                ? Strings.LicenseStateExpired
                                : Strings.LicenseVerificationPending;
            }
            return Strings.LicenseStateActivated;
        }

        public static string FormatLimit(int value)
        {
            // A value of zero or less means no limit is set and is displayed as "-".
            return value <= 0 ? "-" : value.ToString(System.Globalization.CultureInfo.CurrentCulture);
        }

        public static string FormatAllowedUsers(string limitMode, int maxUsers,
            int maxMfaids)
        {
            // The limit mode is compared case-insensitively. For example, ("MFAID", 10, 3)
            // displays "3", and any other mode displays maxUsers.
            return FormatLimit(string.Equals(
                limitMode, "mfaid", StringComparison.OrdinalIgnoreCase)
                ? maxMfaids : maxUsers);
        }

        public static bool CanRegisterLocally(string productType)
        {
            return string.Equals(productType, "standalone", StringComparison.OrdinalIgnoreCase);
        }

        public static bool NeedsRegistration(
            string productType, int mfaLicenseType, int racLicenseType)
        {
            return CanRegisterLocally(productType) &&
                NeedsRegistration(mfaLicenseType, racLicenseType);
        }

        public static bool NeedsRegistration(int mfaLicenseType, int racLicenseType)
        {
            // Registration is needed for every MFA license type except the subscription type, 2.
            return mfaLicenseType != SubscriptionLicenseType;
        }
}

    public sealed class TrayLicenseMenuPolicy
    {
        public bool HasRegistration { get; private set; }
        public bool MfaEnabled { get; private set; }
        public bool UpdateEnabled { get; private set; }
        public bool SettingsEnabled { get; private set; }

        public static TrayLicenseMenuPolicy Resolve(bool hasMfaRegistration,
            LicenseFeatureStatus status, bool localMfaCreationAllowed, bool dialogOpen = false,
            bool settingsPreview = false)
        {
            // When status is null, the RAC side counts as unregistered. The feature flags below
            // then fall back to hasMfaRegistration alone.
            bool hasRegistration = hasMfaRegistration || (status?.RacRegistered ?? false);
            // An open dialog disables every item. Settings can also be enabled for a preview
            // without any registration.
            return new TrayLicenseMenuPolicy
            {
                HasRegistration = hasRegistration,
                MfaEnabled = hasRegistration && !dialogOpen && localMfaCreationAllowed &&
                    (status?.MfaAllowed ?? hasMfaRegistration),
                UpdateEnabled = hasRegistration && !dialogOpen &&
                    (status?.CommonAllowed ?? hasMfaRegistration),
                SettingsEnabled = (hasRegistration || settingsPreview) && !dialogOpen
            };
        }
    }
}
