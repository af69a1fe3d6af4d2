/*
 * Sends an email and license key through a request function and reads ErrorCode and the optional
 * ServerErrorCode from the JSON reply into a LicenseActivationResult. A shared flag, exposed by
 * IsInProgress, lets only one activation run at a time.
 */
using Newtonsoft.Json.Linq;
using lordaLin.Ipc;
using lordaLin.IpcRequestHandler;
using System;
using System.Threading;
using System.Threading.Tasks;

namespace telreRix
{
    internal sealed class LicenseActivationResult
    {
        public bool AlreadyInProgress { get; set; }

        public ErrorCode ErrorCode { get; set; }

        public int ServerErrorCode { get; set; }

        /// <summary>
        /// True only when no other activation blocked this one and both codes report success. For
        /// example, ErrorCode.None with server code 2003 counts as a failure.
        /// </summary>
        public bool Succeeded =>
            !AlreadyInProgress &&
            ErrorCode == ErrorCode.None &&
            ServerErrorCode == LicenseErrorCode.SUCCESS;
    }

    internal static class LicenseActivationService
    {
        private static int s_inProgress;

        internal static bool IsInProgress => Volatile.Read(ref s_inProgress) != 0;

        public static Task<LicenseActivationResult> ActivateAsync(string email, string licenseKey)
        {
            return ActivateAsync(
                email,
                licenseKey,
                (address, key) => new IpcRequestHandler().ActivateLicenseAsync(address, key));
        }

        internal static async Task<LicenseActivationResult> ActivateAsync(
            string email,
            string licenseKey,
            Func<string, string, Task<string>> sendRequest)
        {
            // Atomically flips the flag from 0 to 1. A caller that loses the race gets
            // AlreadyInProgress, sends nothing and leaves the flag untouched.
            if (Interlocked.CompareExchange(ref s_inProgress, 1, 0) != 0)
            {
                return new LicenseActivationResult { AlreadyInProgress = true };
            }

            try
            {
                var response = JObject.Parse(await sendRequest(email, licenseKey));
                if (!response.ContainsKey("ErrorCode"))
                {
                    throw new FormatException("License activation response does not contain ErrorCode.");
                }

                // A reply without ServerErrorCode counts as server success, so Succeeded then
                // depends on ErrorCode alone.
                return new LicenseActivationResult
                {
                    ErrorCode = (ErrorCode)response.Value<int>("ErrorCode"),
                    ServerErrorCode = response.ContainsKey("ServerErrorCode")
                        ? response.Value<int>("ServerErrorCode")
                        : LicenseErrorCode.SUCCESS
                };
            }
            finally
            {
                // Runs even when the request or JSON parsing throws, so a failed attempt never
                // leaves activation locked. The exception still reaches the caller.
                Interlocked.Exchange(ref s_inProgress, 0);
            }
        }
    }
}
