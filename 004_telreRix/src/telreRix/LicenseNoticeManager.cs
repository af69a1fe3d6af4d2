/*
 * Decides whether to show an expiry notice for a trial or subscription license, and shows it as a
 * modal window. TryShow filters on license type, parses the expiry into a local date, checks the
 * notice period and skips licenses dismissed today. The window's result then either opens the
 * quote page or records a dismissal. Dismissals live in the current user's registry as a license
 * hash plus a date, so they lapse the next day.
 */
using Microsoft.Win32;
using telreRix.Views;
using lordaLin;
using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Windows.Forms;
using System.Windows.Interop;

namespace telreRix
{
    /// <summary>
    /// Mirrors the license JSON by its snake_case property names. String members start empty, so
    /// fields missing from the JSON stay empty rather than null.
    /// </summary>
    public class LicenseInfo
    {
        [Newtonsoft.Json.JsonProperty("status")]
        public int Status { get; set; }

        [Newtonsoft.Json.JsonProperty("license_key")]
        public string LicenseKey { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("license_type")]
        public int LicenseType { get; set; }

        [Newtonsoft.Json.JsonProperty("customer_email")]
        public string Email { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("product_code")]
        public string Product { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("active_users")]
        public int ActiveUsers { get; set; }

        [Newtonsoft.Json.JsonProperty("max_users")]
        public int MaxUsers { get; set; }

        [Newtonsoft.Json.JsonProperty("max_mfaids")]
        public int MaxMfaids { get; set; }

        [Newtonsoft.Json.JsonProperty("max_machines")]
        public int MaxMachines { get; set; }

        [Newtonsoft.Json.JsonProperty("limit_mode")]
        public string LimitMode { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("activated_at")]
        public string ActivatedAt { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("expires_at")]
        public string ExpiresAt { get; set; } = string.Empty;

        [Newtonsoft.Json.JsonProperty("updated_at")]
        public string UpdatedAt { get; set; } = string.Empty;
    }

    internal static class LicenseNoticeManager
    {
        private const int LicenseTypeTrial = 1;
        private const int LicenseTypeSubscription = 2;
        /// <summary>
        /// A trial gets a notice once seven or fewer days remain, including the expiry day itself
        /// at zero.
        /// </summary>
        private const int TrialNoticeDaysBeforeExpiration = 7;
        private const string QuoteUrl = "https://www.gallelin.example/product-selteza-access.html#quote";
        private const string RegistrySubKey = @"Software\FenteRix\SELTEZA Access\LicenseNotice";
        private const string DismissedDateValueName = "DismissedDate";
        private const string LicenseHashValueName = "LicenseHash";
        /// <summary>
        /// Blocks a second notice while the modal window is open, since code can run again during
        /// ShowDialog's message loop. The finally block resets it.
        /// </summary>
        private static bool s_isShowing;

        public static void TryShow(System.Windows.Forms.IWin32Window owner, LicenseInfo licenseInfo)
        {
            if (s_isShowing || licenseInfo == null)
            {
                return;
            }

            if (!IsSupportedLicenseType(licenseInfo.LicenseType))
            {
                return;
            }

            if (!TryGetExpirationInfo(licenseInfo.ExpiresAt, out DateTime expiresLocalDate, out int daysUntilExpiration))
            {
                return;
            }

            // Expired licenses skip the period check and always get a notice unless dismissed
            // today. An expiry today gives 0, which is not expired.
            bool isExpired = daysUntilExpiration < 0;
            if (!isExpired && !IsWithinNoticePeriod(licenseInfo.LicenseType, expiresLocalDate, daysUntilExpiration))
            {
                return;
            }

            var licenseHash = GetLicenseHash(licenseInfo.LicenseKey, licenseInfo.LicenseType);
            if (IsDismissedToday(licenseHash))
            {
                return;
            }

            // Exceptions from building or showing the window, or from acting on its result, are
            // logged by type name only and are not rethrown.
            try
            {
                s_isShowing = true;

                var window = new LicenseNoticeWindow(licenseInfo.LicenseType, isExpired, daysUntilExpiration);
                if (owner != null)
                {
                    var helper = new WindowInteropHelper(window);
                    helper.Owner = owner.Handle;
                }

                window.ShowDialog();
                if (window.Result == LicenseNoticeResult.RequestQuote)
                {
                    OpenQuotePage();
                }
                else if (window.Result == LicenseNoticeResult.HideToday)
                {
                    DismissToday(licenseHash);
                }
            }
            catch (Exception ex)
            {
                Logger.Error("License notice status query failed. error={0}", ex.GetType().Name);
            }
            finally
            {
                s_isShowing = false;
            }
        }

        private static bool IsSupportedLicenseType(int licenseType)
        {
            return licenseType == LicenseTypeTrial || licenseType == LicenseTypeSubscription;
        }

        private static bool IsWithinNoticePeriod(int licenseType, DateTime expiresLocalDate, int daysUntilExpiration)
        {
            switch (licenseType)
            {
                case LicenseTypeTrial:
                    return daysUntilExpiration <= TrialNoticeDaysBeforeExpiration;
                case LicenseTypeSubscription:
                    // A subscription gets a notice from one calendar month before the expiry date.
                    // AddMonths clamps the day, so an expiry on the 31st starts notices on the
                    // 30th when the previous month has 30 days.
                    return DateTime.Today >= expiresLocalDate.AddMonths(-1);
                default:
                    return false;
            }
        }

        private static bool TryGetExpirationInfo(string expiresAt, out DateTime expiresLocalDate, out int daysUntilExpiration)
        {
            expiresLocalDate = DateTime.MinValue;
            daysUntilExpiration = 0;

            if (string.IsNullOrWhiteSpace(expiresAt))
            {
                return false;
            }

            if (!DateTimeOffset.TryParse(expiresAt, out var expires))
            {
                return false;
            }

            // Converts to local time before taking the date. For example, 23:30 at +00:00 becomes
            // 08:30 the next day at +09:00, so the local expiry date moves one day later.
            expiresLocalDate = expires.ToLocalTime().Date;
            // Whole days between the two local dates: an expiry three days after today gives 3,
            // and yesterday gives -1.
            daysUntilExpiration = (expiresLocalDate - DateTime.Today).Days;
            return true;
        }

        private static bool IsDismissedToday(string licenseHash)
        {
            using (var key = Registry.CurrentUser.OpenSubKey(RegistrySubKey))
            {
                if (key == null)
                {
                    return false;
                }

                var dismissedHash = key.GetValue(LicenseHashValueName) as string;
                var dismissedDate = key.GetValue(DismissedDateValueName) as string;
                var today = DateTime.Today.ToString("yyyy-MM-dd");
                // Both the hash and today's date must match, so a different license or a new day
                // shows the notice again. A missing key counts as not dismissed.
                return string.Equals(dismissedHash, licenseHash, StringComparison.OrdinalIgnoreCase) &&
                       string.Equals(dismissedDate, today, StringComparison.Ordinal);
            }
        }

        private static void DismissToday(string licenseHash)
        {
            // Overwrites the single stored pair, so only the most recently dismissed license is
            // remembered.
            using (var key = Registry.CurrentUser.CreateSubKey(RegistrySubKey))
            {
                key.SetValue(LicenseHashValueName, licenseHash, RegistryValueKind.String);
                key.SetValue(DismissedDateValueName, DateTime.Today.ToString("yyyy-MM-dd"), RegistryValueKind.String);
            }
        }

        private static string GetLicenseHash(string licenseKey, int licenseType)
        {
            // Joins type and key as type:key, with a null key treated as empty, so the same key
            // under another type gets its own dismissal. Only this hash, not the key, is written
            // to the registry.
            var licenseIdentity = $"{licenseType}:{(licenseKey ?? string.Empty)}";
            using (var sha256 = SHA256.Create())
            {
                var bytes = sha256.ComputeHash(Encoding.UTF8.GetBytes(licenseIdentity));
                // SHA-256 yields 32 bytes, printed as 64 uppercase hex characters once the dashes
                // are removed.
                return BitConverter.ToString(bytes).Replace("-", string.Empty);
            }
        }

        private static void OpenQuotePage()
        {
            try
            {
                // UseShellExecute passes the address to the shell's default handler. A failure is
                // logged with its message and otherwise ignored.
                Process.Start(new ProcessStartInfo
                {
                    FileName = QuoteUrl,
                    UseShellExecute = true
                });
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to open quote page. error={0}", ex.Message);
            }
        }
    }
}
