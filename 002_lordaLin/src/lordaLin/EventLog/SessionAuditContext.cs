/*
 * Finds the client IP address of a Windows terminal session through WTSQuerySessionInformation. It
 * returns the address as text, or an empty string when the query fails, the buffer is too short,
 * the family is neither IPv4 nor IPv6, or the address is unspecified or loopback. Once the query
 * succeeds, the buffer is freed in finally on every path.
 */
using System;
using System.Net;
using System.Runtime.InteropServices;

namespace lordaLin.EventLog
{
    /// <summary>
    /// Resolves session-scoped audit context through the Windows session API.
    /// </summary>
    public static class SessionAuditContext
    {
        [DllImport("wtsapi32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool WTSQuerySessionInformation(
            IntPtr server,
            int session,
            int info,
            out IntPtr buffer,
            out int bytes);

        [DllImport("wtsapi32.dll")]
        private static extern void WTSFreeMemory(IntPtr buffer);

        public static string GetRemoteIp(int session)
        {
            if (!WTSQuerySessionInformation(
                IntPtr.Zero,
                session,
                14,  // WTSClientAddress
                out IntPtr buffer,
                out int bytes))
            {
                // Nothing was allocated when the query fails, so there is nothing to free.
                return "";
            }

            try
            {
                // 24 bytes is the 4-byte family field plus the 20-byte address array.
                if (bytes < 24)
                {
                    return "";
                }

                // WTS_CLIENT_ADDRESS layout: DWORD AddressFamily, then BYTE Address[20].
                // IPv4 begins at byte 6 of the buffer. IPv6 begins at byte 4.
                int family = Marshal.ReadInt32(buffer);
                // 2 is AF_INET and 23 is AF_INET6 on Windows.
                if (family != 2 && family != 23)
                {
                    return "";
                }

                byte[] addressBytes = new byte[family == 2 ? 4 : 16];
                Marshal.Copy(
                    IntPtr.Add(buffer, family == 2 ? 6 : 4),
                    addressBytes,
                    0,
                    addressBytes.Length);
                var address = new IPAddress(addressBytes);

                return address.Equals(IPAddress.Any) ||
                    address.Equals(IPAddress.IPv6Any) ||
                    IPAddress.IsLoopback(address)
                    ? ""
                    : address.ToString();
            }
            finally
            {
                WTSFreeMemory(buffer);
            }
        }
    }
}
