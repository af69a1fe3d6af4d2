/*
 * Code-behind for a settings panel that shows one of five pages at a time, selected by menu items
 * whose Checked handlers call ChangePage. Leaving a page while any of the three editable pages has
 * edits asks the user first, and a No answer re-checks the previous menu item under the
 * m_changingPage guard. Saving gathers values from those three pages into a SetOptionRequest,
 * sends it over IPC and parses the JSON reply, then either accepts or rejects the edits on all
 * three pages. License feature gates are switched by an async query whose outdated results are
 * dropped through a request counter.
 */
using System.Windows.Controls;
using lordaLin;
using lordaLin.Resources;

namespace telreRix.Views
{
    /// <summary>
    /// Interaction logic for SettingsView.xaml
    /// </summary>
    public partial class SettingsView : System.Windows.Controls.UserControl
    {
        /// <summary>
        /// Page identities that are only compared. Each maps to one page element in ChangePage and
        /// one menu item in SelectMenu.
        /// </summary>
        private enum SettingsPage
        {
            General = 0,
            ProductSettings = 1,
            Mfa = 2,
            ProductInfo = 3,
            EventLog = 4,
        }

        /// <summary>
        /// Starts as General, so ChangePage ignores a request for General until another page has
        /// been chosen. The constructor's LoadSettings call supplies the initial load instead.
        /// </summary>
        private SettingsPage m_currentPage = SettingsPage.General;
        /// <summary>
        /// True only while SelectMenu rewrites the menu IsChecked values. ChangePage returns at
        /// once while it is set, so the Checked events that SelectMenu itself raises do not start
        /// another page change or discard prompt.
        /// </summary>
        private bool m_changingPage;
        /// <summary>
        /// Lets ChangePage call EventLogPage.InitializeFilters once, on the first visit to the
        /// event log page. Later visits only reload the logs.
        /// </summary>
        private bool m_eventLogInitialized;
        /// <summary>
        /// Raised only by the Cancel button, and without checking HasPendingChanges. The host of
        /// the view decides what closing means.
        /// </summary>
        public event System.EventHandler CloseRequested;
        /// <summary>
        /// Gates driven by the MFA flag: the MFA page and the product-enabled toggle on the general
        /// page. They are built in the constructor.
        /// </summary>
        private LicenseFeatureGate[] m_mfaGates;
        /// <summary>
        /// Gates driven by the common flag: the self-protection and auto-update toggles on the
        /// product-settings page.
        /// </summary>
        private LicenseFeatureGate[] m_commonGates;
        /// <summary>
        /// Sequence number of the latest refreshLicenseFeatures call. Each call takes the next
        /// value before awaiting and applies its result only if no newer call has started since.
        /// Example: calls A and B get 1 and 2; if A's query finishes after B began, 1 != 2 and A's
        /// result is discarded.
        /// </summary>
        private int m_featureRequest;
        /// <summary>
        /// Last applied results. Both become false after a failed query, because
        /// refreshLicenseFeatures starts from false and keeps it when the query throws.
        /// </summary>
        private bool m_mfaAllowed;
        private bool m_commonAllowed;

        /// <summary>
        /// Copies the cached flags onto every gate without querying anything, so m_mfaAllowed and
        /// m_commonAllowed must be set before it is called.
        /// </summary>
        private void applyLicenseFeatures()
        {
            bool mfaAllowed = m_mfaAllowed;
            bool commonAllowed = m_commonAllowed;
            foreach (var gate in m_mfaGates)
            {
                gate.SetAllowed(mfaAllowed);
            }
            foreach (var gate in m_commonGates)
            {
                gate.SetAllowed(commonAllowed);
            }
        }

        /// <summary>
        /// Declared async void, so callers cannot await it and a second call may start while the
        /// first is still waiting; the request counter keeps only the newest result. Query
        /// exceptions are caught and logged here rather than thrown to the caller.
        /// </summary>
        private async void refreshLicenseFeatures()
        {
            // Skips the query while the gate arrays have not been built, because
            // applyLicenseFeatures iterates them.
            if (m_mfaGates == null)
            {
                return;
            }

            // Taken before the await, so the comparison below can tell whether another refresh
            // started while this one was waiting.
            int request = ++m_featureRequest;
            // These values remain if the query throws, and both feature groups are then applied as
            // not allowed.
            bool mfa = false;
            bool common = false;

            try
            {
                lordaLin.IpcRequestHandler.IpcRequestHandler handler = new lordaLin.IpcRequestHandler.IpcRequestHandler();
                lordaLin.Ipc.LicenseFeatureStatus status = await handler.GetLicenseFeaturesAsync();
                mfa = status.MfaAllowed;
                common = status.CommonAllowed;
            }
            catch (System.Exception ex)
            {
                // Logs only the exception's type name, not its message.
                lordaLin.Logger.Error("License feature query failed. Error={0}", ex.GetType().Name);
            }

            // A newer refresh owns the result, so this one returns without touching the flags or
            // the gates.
            if (request != m_featureRequest)
            {
                return;
            }
            m_mfaAllowed = mfa;
            m_commonAllowed = common;
            applyLicenseFeatures();
        }

        public SettingsView()
        {
            // Must come first, because the page fields and the elements found through FindName
            // exist only after the XAML has been loaded.
            this.InitializeComponent();

            // FindName looks each toggle up by name within the given page, so these names must
            // match that page's markup. The MFA gates pass the label "MFA" and the common gates
            // pass null.
            m_mfaGates = new LicenseFeatureGate[]
            {
                LicenseFeatureGate.WrapPage(this.MfaPage, "MFA"),
                LicenseFeatureGate.WrapControl((System.Windows.FrameworkElement)this.GeneralPage.FindName("ProductEnabledToggle"), "MFA")
            };
            m_commonGates = new LicenseFeatureGate[]
            {
                LicenseFeatureGate.WrapControl((System.Windows.FrameworkElement)this.ProductSettingsPage.FindName("SelfProtectionToggle"), null),
                LicenseFeatureGate.WrapControl((System.Windows.FrameworkElement)this.ProductSettingsPage.FindName("AutoUpdateToggle"), null),
            };
            // Both gate arrays are already assigned when these handlers are attached, so any
            // refresh they trigger passes the null guard.
            this.Loaded += (sender, args) => refreshLicenseFeatures();
            this.ProductInfoPage.LicenseChanged += (sender, args) => refreshLicenseFeatures();

            // Load runs before ProductType and ProductVersion are read on the next lines.
            lordaLin.ProductInfo.ProductInfo.Instance.Load();
            // Compared ordinally and ignoring case, so "Standalone" also enables standalone mode.
            // Any other value, including null, passes false.
            this.ProductSettingsPage.SetStandaloneProduct(System.String.Equals(lordaLin.ProductInfo.ProductInfo.Instance.ProductType, "standalone", System.StringComparison.OrdinalIgnoreCase));
            VersionTextBlock.Text = System.String.Format(lordaLin.Resources.Strings.ProductVersionFormat, lordaLin.ProductInfo.ProductInfo.Instance.ProductVersion);
            // Fills the pages from the stored options before the user can edit them.
            LoadSettings();
        }

        private void debugLanguageChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
        {
        }

        /// <summary>
        /// Only the three editable pages count, so the product-info and event-log pages never
        /// trigger the discard prompt.
        /// </summary>
        internal bool HasPendingChanges => this.GeneralPage.HasChanges
            || this.ProductSettingsPage.HasChanges
            || this.MfaPage.HasChanges;

        /// <summary>
        /// Returns true when nothing is pending, or when the user answers Yes, in which case all
        /// three editable pages are reverted first. Any other answer returns false and leaves the
        /// edits in place.
        /// </summary>
        private bool confirmDiscardChanges()
        {
            if (!this.HasPendingChanges)
            {
                return true;
            }

            if (System.Windows.MessageBox.Show(
                    lordaLin.Resources.Strings.SettingsDiscardChangesPrompt,
                    lordaLin.Resources.Strings.SettingsTitle,
                    System.Windows.MessageBoxButton.YesNo,
                    System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
            {
                return false;
            }

            this.RejectChanges();
            return true;
        }

        /// <summary>
        /// Returns without acting while any page field it checks is still null, so ChangePage is
        /// not reached before those pages exist.
        /// </summary>
        private void GeneralMenu_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.GeneralPage == null || this.MfaPage == null || this.ProductInfoPage == null)
            {
                return;
            }

            this.ChangePage(SettingsPage.General);
        }

        private void ProductSettingsMenu_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.ProductSettingsPage == null)
            {
                return;
            }

            this.ChangePage(SettingsPage.ProductSettings);
        }

        private void MfaMenu_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.GeneralPage == null || this.MfaPage == null || this.ProductInfoPage == null)
            {
                return;
            }

            // ChangePage may not switch (discard declined, or the m_changingPage guard), so the
            // MFA page is refreshed only if it is now current. Example: declining the prompt while
            // on General leaves m_currentPage at General and skips Refresh.
            this.ChangePage(SettingsPage.Mfa);
            if (m_currentPage == SettingsPage.Mfa)
            {
                this.MfaPage.Refresh();
            }
        }

        private void ProductInfoMenu_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.GeneralPage == null || this.MfaPage == null || this.ProductInfoPage == null || this.EventLogPage == null)
            {
                return;
            }

            this.ChangePage(SettingsPage.ProductInfo);
        }

        private void EventLogMenu_Checked(object sender, System.Windows.RoutedEventArgs e)
        {
            if (this.GeneralPage == null || this.MfaPage == null || this.ProductInfoPage == null || this.EventLogPage == null)
            {
                return;
            }

            this.ChangePage(SettingsPage.EventLog);
        }

        /// <summary>
        /// The steps run in this order: the discard check before any state change, then the license
        /// refresh started without awaiting, then m_currentPage and the visibilities switched, and
        /// finally the new page loaded.
        /// </summary>
        private void ChangePage(SettingsPage targetPage)
        {
            // Ignores changes caused by SelectMenu and requests for the page already current.
            if (m_changingPage || targetPage == m_currentPage)
            {
                return;
            }

            // When the user keeps the edits, the previous menu item is re-checked so the menu
            // matches the visible page. The Checked event that this raises is swallowed by
            // m_changingPage.
            if (!this.confirmDiscardChanges())
            {
                this.SelectMenu(m_currentPage);
                return;
            }

            // Not awaited: the gate update lands once the query completes, and it is dropped if
            // another refresh starts first.
            this.refreshLicenseFeatures();

            m_currentPage = targetPage;
            // Exactly one of the five pages ends up Visible and the rest collapse.
            this.GeneralPage.Visibility = targetPage == SettingsPage.General
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            this.ProductSettingsPage.Visibility = targetPage == SettingsPage.ProductSettings
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            this.MfaPage.Visibility = targetPage == SettingsPage.Mfa
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            this.ProductInfoPage.Visibility = targetPage == SettingsPage.ProductInfo
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;
            this.EventLogPage.Visibility = targetPage == SettingsPage.EventLog
                ? System.Windows.Visibility.Visible
                : System.Windows.Visibility.Collapsed;

            // Both pages reload stored options each time either is shown. Any edits were already
            // discarded or absent at this point, so nothing unsaved is overwritten.
            if (targetPage == SettingsPage.General || targetPage == SettingsPage.ProductSettings)
            {
                this.LoadSettings();
                return;
            }

            if (targetPage == SettingsPage.ProductInfo)
            {
                this.ProductInfoPage.LoadProductInfo();
                return;
            }

            if (targetPage == SettingsPage.EventLog)
            {
                if (!m_eventLogInitialized)
                {
                    this.EventLogPage.InitializeFilters();
                    m_eventLogInitialized = true;
                }
                this.EventLogPage.LoadEventLogs();
            }
        }

        /// <summary>
        /// Sets every menu item's IsChecked, true only for page. The flag around the assignments
        /// makes the resulting Checked events return early from ChangePage.
        /// </summary>
        private void SelectMenu(SettingsPage page)
        {
            m_changingPage = true;
            this.ProductSettingsMenu.IsChecked = page == SettingsPage.ProductSettings;
            this.GeneralMenu.IsChecked = page == SettingsPage.General;
            this.MfaMenu.IsChecked = page == SettingsPage.Mfa;
            this.ProductInfoMenu.IsChecked = page == SettingsPage.ProductInfo;
            this.EventLogMenu.IsChecked = page == SettingsPage.EventLog;
            m_changingPage = false;
        }

        /// <summary>
        /// When TryLoad fails, the pages keep their current state. On success the MFA page's
        /// enabled flag follows ProductEnabled, the same pairing SaveButton_Click applies after a
        /// successful save.
        /// </summary>
        private void LoadSettings()
        {
            if (OptionReader.TryLoad(out OptionInfo info))
            {
                this.MfaPage.MfaEnabled = info.ProductEnabled;
                this.GeneralPage.SetOriginalState(info.ProductEnabled);
                this.ProductSettingsPage.SetOriginalState(
                    info.AutoUpdateEnabled,
                    info.SelfProtectionEnabled,
                    info.TrayMode);
            }

            lordaLin.Logger.Info(
                $@"LoadSettings. ProductEnabled={info.ProductEnabled}, AutoUpdateEnabled={info.AutoUpdateEnabled}, SelfProtectionEnabled={info.SelfProtectionEnabled}, TrayRunMode={info.TrayMode}");
        }

        private void CancelButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.CloseRequested?.Invoke(this, System.EventArgs.Empty);
        }

        /// <summary>
        /// Reverts the three editable pages together. It is used when the user discards edits and
        /// after every failed save.
        /// </summary>
        private void RejectChanges()
        {
            this.GeneralPage.RejectChanges();
            this.ProductSettingsPage.RejectChanges();
            this.MfaPage.RejectChanges();
        }

        /// <summary>
        /// Every early return passes through finally, so the language selector is re-enabled on all
        /// paths. A request is sent only when something changed and the user accepts any
        /// self-protection warning. Only a zero server code together with a Success local code
        /// leads to AcceptChanges.
        /// </summary>
        private async void SaveButton_Click(object sender, System.Windows.RoutedEventArgs e)
        {
            this.DebugLanguageSelector.IsEnabled = false;
            try
            {
                bool productEnabled = this.GeneralPage.ProductEnabled;
                bool autoUpdateEnabled = this.ProductSettingsPage.AutoUpdateEnabled;
                bool selfProtectionEnabled = this.ProductSettingsPage.SelfProtectionEnabled;
                lordaLin.Ipc.TrayRunMode mfaRunMode = this.ProductSettingsPage.TrayMode;
                lordaLin.Logger.Info(
                    $@"SaveButton_Click. ProductEnabled={productEnabled}, AutoUpdateEnabled={autoUpdateEnabled}, SelfProtectionEnabled={selfProtectionEnabled}, TrayRunMode={mfaRunMode}");

                // Warns only when self-protection is being turned off while the stored options
                // have it on; no warning appears if TryLoad fails. Answering No returns without
                // sending and without reverting, so the edits stay pending.
                if (!selfProtectionEnabled && OptionReader.TryLoad(out OptionInfo originalOption) && originalOption.SelfProtectionEnabled)
                {
                    if (System.Windows.MessageBox.Show(
                            lordaLin.Resources.Strings.SettingsSelfProtectionDisableWarning,
                            lordaLin.Resources.Strings.SettingsSelfProtectionEnabled,
                            System.Windows.MessageBoxButton.YesNo,
                            System.Windows.MessageBoxImage.Warning) != System.Windows.MessageBoxResult.Yes)
                    {
                        return;
                    }
                }

                // Computed once and reused for the product-disabled warning, the no-change check
                // and the request itself.
                System.Collections.Generic.List<MfaUserEnabledChange> mfaChanges = this.MfaPage.GetEnabledChanges();
                // Informational only: the save continues after the user dismisses it.
                if (!productEnabled && mfaChanges.Count > 0)
                {
                    System.Windows.MessageBox.Show(
                        lordaLin.Resources.Strings.SettingsMfaProductDisabledWarning,
                        lordaLin.Resources.Strings.SettingsGeneral,
                        System.Windows.MessageBoxButton.OK,
                        System.Windows.MessageBoxImage.Warning);
                }

                // No IPC call is made when nothing changed. The user is told, and the pending
                // state is left alone.
                if (!this.GeneralPage.HasChanges && !this.ProductSettingsPage.HasChanges && mfaChanges.Count == 0)
                {
                    System.Windows.MessageBox.Show(lordaLin.Resources.Strings.SettingsNoChanges, lordaLin.Resources.Strings.SettingsGeneral, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    return;
                }
                var request = new SetOptionRequest()
                {
                    ProductEnabled = productEnabled,
                    AutoUpdateEnabled = autoUpdateEnabled,
                    SelfProtectionEnabled = selfProtectionEnabled,
                    TrayRunMode = mfaRunMode,
                    MfaUsers = mfaChanges
                };
                lordaLin.IpcRequestHandler.IpcRequestHandler ipcRequestHandler = new lordaLin.IpcRequestHandler.IpcRequestHandler();
                string received;
                // Any exception from the IPC call reverts all edits and shows the exception's own
                // message.
                try
                {
                    received = await ipcRequestHandler.SetOptionAsync(request);
                }
                catch (System.Exception ex)
                {
                    lordaLin.Logger.Error("Pipe connection timeout", ex);
                    this.RejectChanges();
                    System.Windows.MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Warning);
                    return;
                }

                Newtonsoft.Json.Linq.JObject response;
                // A reply that is not a JSON object is handled like one that lacks ErrorCode:
                // edits are reverted and the invalid-format message is shown.
                try
                {
                    response = Newtonsoft.Json.Linq.JObject.Parse(received);
                }
                catch (System.Exception)
                {
                    this.RejectChanges();
                    System.Windows.MessageBox.Show(lordaLin.Resources.Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                if (!response.ContainsKey("ErrorCode"))
                {
                    // error
                    this.RejectChanges();
                    System.Windows.MessageBox.Show(lordaLin.Resources.Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    return;
                }

                // The integer is cast without validation. A value with no named member fails the
                // Success and SettingsLocked tests and falls through to the license helper or the
                // unknown-error message.
                lordaLin.Ipc.ErrorCode eCode = (lordaLin.Ipc.ErrorCode)response.Value<int>("ErrorCode");
                // A reply without ServerErrorCode counts as success. The server code is checked
                // before the local code, so ErrorCode 0 with a non-zero ServerErrorCode still
                // reverts and shows the server error.
                int serverErrorCode = response.ContainsKey("ServerErrorCode") ? response.Value<int>("ServerErrorCode") : LicenseErrorCode.SUCCESS;
                if (serverErrorCode != LicenseErrorCode.SUCCESS)
                {
                    this.RejectChanges();
                    LicenseErrorUiHelper.ShowServerError(serverErrorCode, lordaLin.Resources.Strings.SettingsGeneral, lordaLin.Resources.Strings.MSGUnknownError);
                    return;
                }

                if (eCode != lordaLin.Ipc.ErrorCode.Success)
                {
                    // error
                    this.RejectChanges();
                    // A policy lock is shown as information. Other codes go to the local license
                    // error helper, and if it does not handle them, to a generic unknown-error
                    // message.
                    if (eCode == lordaLin.Ipc.ErrorCode.SettingsLocked)
                    {
                        System.Windows.MessageBox.Show(lordaLin.Resources.Strings.SettingsLockedByPolicy, "GalleLin SELTEZA Access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                    }
                    else if (!LicenseErrorUiHelper.TryShowLocalLicenseError(eCode, lordaLin.Resources.Strings.SettingsGeneral, lordaLin.Resources.Strings.MSGUnknownError))
                    {
                        System.Windows.MessageBox.Show(lordaLin.Resources.Strings.MSGUnknownError, "GalleLin SELTEZA Access", System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Error);
                    }
                    return;
                }

                System.Windows.MessageBox.Show(lordaLin.Resources.Strings.SettingsSaveSuccess, lordaLin.Resources.Strings.SettingsGeneral, System.Windows.MessageBoxButton.OK, System.Windows.MessageBoxImage.Information);
                // The MFA page's enabled state takes the saved product flag before the three pages
                // accept their changes.
                this.MfaPage.MfaEnabled = this.GeneralPage.ProductEnabled;
                this.GeneralPage.AcceptChanges();
                this.ProductSettingsPage.AcceptChanges();
                this.MfaPage.AcceptChanges();
            }
            finally
            {
                this.DebugLanguageSelector.IsEnabled = true;
            }
        }
    }
}
