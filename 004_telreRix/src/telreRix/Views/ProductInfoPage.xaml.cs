/*
 * Shows the installed product's license and version details on a WPF page. On construction and on
 * every LoadProductInfo call, it reads the license file through CryptoHelper, deserializes it, and
 * fills text blocks and a colored state badge from it and from the ProductInfo singleton. It then
 * starts an IPC query for license features. A version counter lets only the newest query apply its
 * result, which can redraw the page as unlicensed when the machine is managed but MFA is not
 * registered. The register button opens an activation dialog and, when it returns OK, reloads the
 * page and raises LicenseChanged.
 */
using Newtonsoft.Json;
using System;
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using lordaLin;
using lordaLin.ProductInfo;
using lordaLin.Ipc;
using lordaLin.IpcRequestHandler;
using winform = System.Windows.Forms;

namespace telreRix.Views
{
    public partial class ProductInfoPage : UserControl
    {
        /// <summary>
        /// Placeholder text shown wherever a value is missing, empty or cannot be parsed.
        /// </summary>
        private const string EmptyValue = "-";
        /// <summary>
        /// Incremented by every refreshMfaStatus call; each pending call keeps its own number and
        /// drops its result if a newer call has started since.
        /// </summary>
        private int m_refreshVersion;
        /// <summary>
        /// License type from the last SetLicenseInfo call, or 0 when no license is shown;
        /// refreshMfaStatus reuses it after its await, when the license object is no longer at
        /// hand.
        /// </summary>
        private int m_mfaLicenseType;

        public ProductInfoPage()
        {
            InitializeComponent();
            LoadProductInfo();
         }

        /// <summary>
        /// Raised only after a successful activation through the register button, once the page has
        /// already reloaded.
        /// </summary>
        public event EventHandler LicenseChanged;

        private void applyRegistrationVisibility(int mfaLicenseType)
        {
            // The trial button is visible only when ProductLicensePresentation reports that
            // registration is needed for this product type and license type.
            TrialLicenseActionButton.Visibility = ProductLicensePresentation.NeedsRegistration(
                ProductInfo.Instance.ProductType, mfaLicenseType, 0) ? Visibility.Visible : Visibility.Collapsed;
        }

        /// <summary>
        /// async void, so LoadProductInfo returns before the query finishes and nothing outside can
        /// observe failures; every exception is handled in the catch below.
        /// </summary>
        private async void refreshMfaStatus()
        {
            // Example: two quick LoadProductInfo calls take versions 1 and 2; when the first query
            // completes, m_refreshVersion is 2, so its result is ignored.
            int version = ++m_refreshVersion;
            try
            {
                LicenseFeatureStatus status = await new IpcRequestHandler().GetLicenseFeaturesAsync();
                if (version != m_refreshVersion)
                {
                    return;
                }

                // Redraws the page as if no license file existed; this also resets
                // m_mfaLicenseType to 0, which the next step uses.
                if (status.Managed && !status.MfaRegistered)
                {
                    SetLicenseInfo(null);
                }

                applyRegistrationVisibility(m_mfaLicenseType);

                // Clears any activation-required message once the service reports MFA as allowed.
                if (status.MfaAllowed)
                {
                    StatusMessageTextBlock.Text = string.Empty;
                }
            }
            catch (Exception ex)
            {
                // Failures of superseded queries are dropped without logging.
                if (version != m_refreshVersion)
                {
                    return;
                }

                Logger.Error("MFA license query failed. Error={0}", ex.GetType().Name);
            }
        }

        public void LoadProductInfo()
        {
            LicenseInfo license = LoadLicenseInfo();
            SetLicenseInfo(license);
            refreshMfaStatus();
        }

        private LicenseInfo LoadLicenseInfo()
        {
            // Fixed location under the machine-wide application data folder, shared by all users.
            string filePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FenteRix",
                "SELTEZA Access",
                "license.dat");

            // A missing or unreadable file yields null, which the page shows as an unregistered
            // license.
            if (!lordaLin.CryptoHelper.CryptoHelper.TryLoad(filePath, lordaLin.CryptoHelper.CryptoHelper.EncryptEntropyKey, out string json))
            {
                return null;
            }

            try
            {
                return JsonConvert.DeserializeObject<LicenseInfo>(json);
            }
            catch (Exception ex)
            {
                // Unparseable content is logged and then treated like a missing file.
                Logger.Error("Failed to parse license file. Error={0}", ex.Message);
                return null;
            }
        }

        private void SetLicenseInfo(LicenseInfo licenseInfo)
        {
            // Stored first so that the applyRegistrationVisibility call at the end of this method,
            // and a later refreshMfaStatus, both see the current type.
            m_mfaLicenseType = licenseInfo?.LicenseType ?? 0;
            // Reloaded on every call so the product type, versions, agent and policy reflect their
            // current values.
            ProductInfo.Instance.Load();
            ProductInfo product = ProductInfo.Instance;

            // Used only to choose the no-license message; the check at the end of this method can
            // clear that message again.
            bool showLicenseRow =
                string.Equals(product.ProductType, "cloud", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(product.ProductType, "onpremise", StringComparison.OrdinalIgnoreCase);

            // Visibility is reset on every call; the license key, activation time, updater, agent
            // and policy rows stay collapsed even though their text is still filled in below.
            LicenseKeyLabelTextBlock.Visibility = Visibility.Collapsed;
            LicenseKeyTextBlock.Visibility = Visibility.Collapsed;
            ActivatedAtLabelTextBlock.Visibility = Visibility.Collapsed;
            ActivatedAtTextBlock.Visibility = Visibility.Collapsed;
            MaxMachinesTextBlock.Visibility = Visibility.Visible;
            MaxMachinesLabelTextBlock.Visibility = Visibility.Collapsed;
            ProductTypeLabelTextBlock.Visibility = Visibility.Visible;
            ProductTypeTextBlock.Visibility = Visibility.Visible;
            UpdaterVersionLabelTextBlock.Visibility = Visibility.Collapsed;
            UpdaterVersionTextBlock.Visibility = Visibility.Collapsed;
            AgentIdLabelTextBlock.Visibility = Visibility.Collapsed;
            AgentIdTextBlock.Visibility = Visibility.Collapsed;
            PolicyLabelTextBlock.Visibility = Visibility.Collapsed;
            PolicyTextBlock.Visibility = Visibility.Collapsed;

            if (licenseInfo == null)
            {
                StatusMessageTextBlock.Text = showLicenseRow
                    ? string.Empty
                    : lordaLin.Resources.Strings.MSGlicenseActivationRequired;
                LicenseKeyTextBlock.Text = EmptyValue;
                StateTextBlock.Text = lordaLin.Resources.Strings.LicenseNotRegistered;
                ProductTextBlock.Text = "GalleLin SELTEZA Access";
                LicenseTypeTextBlock.Text = EmptyValue;
                LicenseUsersTextBlock.Text = EmptyValue;
                MaxMachinesTextBlock.Text = EmptyValue;
                ActivatedAtTextBlock.Text = EmptyValue;
                ExpiresAtTextBlock.Text = EmptyValue;
                // Hidden here, but the applyRegistrationVisibility call after this branch
                // recomputes it.
                TrialLicenseActionButton.Visibility = Visibility.Collapsed;
                SetStateBadge(null);
            }
            else
            {
                // The raw status number is cast without checks; values outside 0 to 4 fall through
                // to the gray badge and the unknown-state text.
                LicenseState licenseState = (LicenseState)licenseInfo.Status;

                StatusMessageTextBlock.Text = string.Empty;
                LicenseKeyTextBlock.Text = string.IsNullOrWhiteSpace(licenseInfo.LicenseKey)
                    ? EmptyValue
                    : MaskLicenseKey(licenseInfo.LicenseKey);
                SetStateBadge(licenseState);
                ProductTextBlock.Text = GetProductDisplayText(licenseInfo.Product);
                LicenseTypeTextBlock.Text = GetLicenseTypeText(licenseInfo.LicenseType);
                LicenseUsersTextBlock.Text = ProductLicensePresentation.FormatAllowedUsers(
                    licenseInfo.LimitMode,
                    licenseInfo.MaxUsers,
                    licenseInfo.MaxMfaids);
                MaxMachinesTextBlock.Text = ProductLicensePresentation.FormatLimit(licenseInfo.MaxMachines);
                ActivatedAtTextBlock.Text = ParseUtcDateTime(licenseInfo.ActivatedAt);
                ExpiresAtTextBlock.Text = ParseUtcDateTime(licenseInfo.ExpiresAt);
            }

            ProductVersionTextBlock.Text = string.IsNullOrWhiteSpace(product.ProductVersion)
                ? "N/A"
                : "v" + product.ProductVersion;
            ProductTypeTextBlock.Text = GetProductTypeText(product.ProductType);
            UpdaterVersionTextBlock.Text = string.IsNullOrWhiteSpace(product.UpdaterVersion)
                ? EmptyValue
                : "v" + product.UpdaterVersion;
            // An agent id of zero or less is treated as absent.
            AgentIdTextBlock.Text = product.AgentId > 0
                ? product.AgentId.ToString()
                : EmptyValue;
            // Examples: name "Default" with revision 3 gives "Default (revision 3)"; no name with
            // revision 3 gives "revision 3"; a name with revision 0 gives only the name; neither
            // gives the placeholder.
            PolicyTextBlock.Text = string.IsNullOrWhiteSpace(product.PolicyName)
                ? (product.PolicyRevision > 0 ? $"revision {product.PolicyRevision}" : EmptyValue)
                : (product.PolicyRevision > 0
                    ? $"{product.PolicyName} (revision {product.PolicyRevision})"
                    : product.PolicyName);

            applyRegistrationVisibility(m_mfaLicenseType);

            // The net effect is that a status message survives only for the standalone type; in
            // practice the activation-required text appears only for standalone with no license.
            if (!string.Equals(product.ProductType, "standalone", StringComparison.OrdinalIgnoreCase))
            {
                StatusMessageTextBlock.Text = string.Empty;
            }
        }

        private void RegisterLicenseButton_Click(object sender, RoutedEventArgs e)
        {
            // Product types that cannot register locally ignore the click.
            if (!ProductLicensePresentation.CanRegisterLocally(ProductInfo.Instance.ProductType))
            {
                return;
            }

            // Only an OK result counts as activation; the dialog is owned by the hosting form when
            // one can be found.
            bool activated = LicenseActivateForm.ShowDialogOnce(GetOwnerWindow()) == winform.DialogResult.OK;
            if (activated)
            {
                LoadProductInfo();
                LicenseChanged?.Invoke(this, EventArgs.Empty);
            }
        }

        private winform.IWin32Window GetOwnerWindow()
        {
            // Returns null when the control is not attached to a window, or when no WinForms
            // control contains that window handle.
            var hwndSource = PresentationSource.FromVisual(this) as System.Windows.Interop.HwndSource;
            if (hwndSource == null)
            {
                return null;
            }

            return winform.Control.FromChildHandle(hwndSource.Handle)?.FindForm();
        }

        private void SetStateBadge(LicenseState? state)
        {
            if (state == null)
            {
                StateTextBlock.Text = lordaLin.Resources.Strings.LicenseNotRegistered;
                SetStateBadgeColors("#F3F4F6", "#374151");
                return;
            }

            StateTextBlock.Text = GetLicenseStateText(state.Value);
            // Green marks Activated, red marks Expired and Revoked, blue marks Issued, and gray
            // marks None and any unknown value.
            switch (state.Value)
            {
                case LicenseState.Activated: SetStateBadgeColors("#DCFCE7", "#166534"); break;
                case LicenseState.Expired: SetStateBadgeColors("#FEE2E2", "#991B1B"); break;
                case LicenseState.Revoked: SetStateBadgeColors("#FEE2E2", "#991B1B"); break;
                case LicenseState.Issued: SetStateBadgeColors("#DBEAFE", "#1E40AF"); break;
                default: SetStateBadgeColors("#F3F4F6", "#374151"); break;
            }
        }

        private void SetStateBadgeColors(string backgroundColor, string foregroundColor)
        {
            StateBadgeBorder.Background = ToBrush(backgroundColor);
            StateTextBlock.Foreground = ToBrush(foregroundColor);
        }

        private static Brush ToBrush(string color)
        {
            // ColorConverter parses hex strings such as "#DCFCE7" into a Color.
            return new SolidColorBrush((Color)ColorConverter.ConvertFromString(color));
        }

        private static string GetLicenseStateText(LicenseState state)
        {
            switch (state)
            {
                case LicenseState.Issued: return lordaLin.Resources.Strings.LicenseStateIssued;
                case LicenseState.Activated: return lordaLin.Resources.Strings.LicenseStateActivated;
                case LicenseState.Expired: return lordaLin.Resources.Strings.LicenseStateExpired;
                case LicenseState.Revoked: return lordaLin.Resources.Strings.LicenseStateRevoked;
                default: return lordaLin.Resources.Strings.LicenseStateUnknown;
            }
        }

        private static string MaskLicenseKey(string licenseKey)
        {
            if (string.IsNullOrWhiteSpace(licenseKey))
            {
                return EmptyValue;
            }

            string key = licenseKey.Trim();
            // Keys of 8 or fewer characters after trimming are fully hidden.
            if (key.Length <= 8)
            {
                return "****";
            }

            // Example: "ABCD-EFGH-IJKL-MNOP" gives prefix "ABCD-EFGH-IJ" and suffix "MNOP", so the
            // result is "ABCD-EFGH-IJ-****-****-MNOP". For keys of 9 to 12 characters, the prefix
            // is the whole key and the suffix repeats its last 4 characters.
            string prefix = key.Substring(0, Math.Min(12, key.Length));
            string suffix = key.Substring(key.Length - 4);
            return prefix + "-****-****-" + suffix;
        }

        private static string GetLicenseTypeText(int licenseType)
        {
            // 1 means trial and 2 means subscription; 0 and every other value give the unknown
            // text.
            switch (licenseType)
            {
                case 1: return lordaLin.Resources.Strings.LicenseTypeTrial;
                case 2: return lordaLin.Resources.Strings.LicenseTypeSubscription;
                default: return lordaLin.Resources.Strings.LicenseTypeUnknown;
            }
        }

        private static string GetProductDisplayText(string productCode)
        {
            if (string.IsNullOrWhiteSpace(productCode))
            {
                return EmptyValue;
            }

            string normalizedProduct = productCode.Trim();
            // Trimmed only for the comparison; other codes are returned exactly as stored.
            if (string.Equals(normalizedProduct, "SELTEZA-ACCESS", StringComparison.OrdinalIgnoreCase))
            {
                return "GalleLin SELTEZA Access";
            }

            return productCode;
        }

        private static string GetProductTypeText(string productType)
        {
            // Matching ignores case; null or unrecognized types give the placeholder.
            if (string.Equals(productType, "cloud", StringComparison.OrdinalIgnoreCase))
            {
                return lordaLin.Resources.Strings.ProductTypeCloud;
            }

            if (string.Equals(productType, "onpremise", StringComparison.OrdinalIgnoreCase))
            {
                return lordaLin.Resources.Strings.ProductTypeOnPremise;
            }

            if (string.Equals(productType, "standalone", StringComparison.OrdinalIgnoreCase))
            {
                return lordaLin.Resources.Strings.ProductTypeStandalone;
            }

            return EmptyValue;
        }

        private static string ParseUtcDateTime(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
            {
                return EmptyValue;
            }

            // A null provider means current-culture parsing; text without an offset is read as UTC
            // and kept in UTC, then converted to local time for display.
            if (DateTime.TryParse(
                    value,
                    null,
                    DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal,
                    out DateTime parsed))
            {
                return parsed.ToLocalTime().ToString("yyyy-MM-dd HH:mm");
            }

            return EmptyValue;
        }

        /// <summary>
        /// Numbers match the integer Status field in the license file.
        /// </summary>
        private enum LicenseState
        {
            None = 0,
            Issued = 1,
            Activated = 2,
            Expired = 3,
            Revoked = 4,
        }
    }
}
