/*
 * Runs a window that stays hidden and owns the tray icon, its context menu and the dialogs opened
 * from it. The license file is read by loadLicense, and feature status is queried over IPC by
 * UpdateTrayLicenseMenu. Both feed applyTrayLicenseMenu, which resolves a TrayLicenseMenuPolicy
 * from shared fields and sets each item's visibility and enabled state. Menu actions run their
 * dialogs through ShowModalDialog, which locks the menu while a dialog is open and reloads the
 * license afterwards. A background named pipe listener waits for an "exit" line and shuts the
 * application down on the UI thread, while closing or minimizing the window only hides it to the
 * tray.
 */
using System;
using System.Drawing;
using System.Windows.Forms;
using lordaLin.ProductInfo;
using lordaLin.CryptoHelper;
using lordaLin.Ipc;
using lordaLin.EventLog;
using lordaLin.Resources;
using telreRix.Views;
using System.IO;
using Newtonsoft.Json;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using lordaLin;
using lordaLin.IpcRequestHandler;
using System.Threading;
using System.IO.Pipes;
using System.Globalization;

namespace telreRix
{
    public class MainTrayForm : Form
    {
        NotifyIcon trayIcon;
        ContextMenuStrip trayMenu;
        /// <summary>
        /// Stored after the constructor's setup and read in OnLoad, where true hides the window to
        /// the tray as soon as it loads.
        /// </summary>
        bool _startHidden;
        ToolStripMenuItem m_exitItem;
        ToolStripMenuItem m_registerMfaItem;
        ToolStripMenuItem m_deleteMfaItem;
        ToolStripMenuItem m_updateItem;
        ToolStripMenuItem m_settingsMenu;
        ToolStripMenuItem m_licenseMenuItem;
        ToolStripSeparator m_licenseMenuTopSeparator;
        ToolStripSeparator m_licenseMenuBottomSeparator;
        /// <summary>
        /// Guards OnLoad so this form schedules the startup license notice at most once.
        /// </summary>
        bool m_licenseNoticeScheduled;
        /// <summary>
        /// Null whenever the license file fails to load, parses to null or throws while parsing;
        /// only whether it is non-null reaches the policy.
        /// </summary>
        LicenseInfo? _licenseInfo;
        /// <summary>
        /// Reset to null at the start of every status query, so the menu is first applied with
        /// features unknown and again when the reply arrives.
        /// </summary>
        LicenseFeatureStatus? m_licenseFeatures;
        /// <summary>
        /// Each status query takes the next number and drops its reply if a newer query has
        /// started. Example: two quick menu opens take 1 and 2; if reply 1 arrives after query 2
        /// began, its request 1 no longer equals the counter and is ignored.
        /// </summary>
        int m_licenseMenuRequest;
        /// <summary>
        /// Starts true and falls back to true when the runtime status has no such field; changed
        /// only by UpdateLocalMfaCreationPolicyAsync.
        /// </summary>
        bool m_localMfaCreationAllowed = true;
        /// <summary>
        /// True while ShowModalDialog is running a dialog; passed into the policy and used to
        /// disable the license item.
        /// </summary>
        bool m_trayDialogOpen;
        /// <summary>
        /// Policy in force before the first applyTrayLicenseMenu call. In that call's argument
        /// order it means no license, unknown features, local MFA creation allowed, no dialog open
        /// and no configuration.
        /// </summary>
        TrayLicenseMenuPolicy m_licenseMenuPolicy =
            TrayLicenseMenuPolicy.Resolve(false, null, true, false, false);

        private System.ComponentModel.IContainer components;

        /// <summary>
        /// The order matters. The UI culture is settled and handed to the event log resources
        /// before InitializeComponent and InitTray build any window or menu. The exit pipe listener
        /// is started before the handle it posts to is forced below.
        /// </summary>
        public MainTrayForm(bool startHidden = false)
        {
            Logger.Info("MainTrayForm constructor started. startHidden={0}", startHidden);

            Thread.CurrentThread.CurrentUICulture = CultureInfo.CurrentUICulture;
            var userCulture = Thread.CurrentThread.CurrentUICulture;

            Logger.Info(
                "MainTrayForm culture detected. culture={0}, language={1}",
                userCulture.Name,
                userCulture.TwoLetterISOLanguageName);

            // Event log messages follow the language of the detected UI culture.
            EventLogResourceRepo.Instance.SetLanguageFromCulture(userCulture);

            Logger.Info("MainTrayForm InitializeComponent started.");
            InitializeComponent();
            Logger.Info("MainTrayForm InitializeComponent completed.");

            // The window begins minimized and off the taskbar, leaving the tray icon as the only
            // visible entry point.
            this.WindowState = FormWindowState.Minimized;
            this.ShowInTaskbar = false;

            Logger.Info("MainTrayForm InitTray started.");
            InitTray();
            Logger.Info("MainTrayForm InitTray completed.");

            Logger.Info("MainTrayForm startExitPipeServer started.");
            startExitPipeServer();
            Logger.Info("MainTrayForm startExitPipeServer completed.");

            _startHidden = startHidden;

            // A handle is forced even though the form may never be shown, because the exit
            // listener's BeginInvoke needs one and ScheduleLicenseNotice does nothing without it.
            if (!this.IsHandleCreated)
            {
                this.CreateHandle();
            }

            Logger.Info("MainTrayForm constructor completed. startHidden={0}", _startHidden);
        }

        /// <summary>
        /// Recomputes the policy from the current license, feature, local MFA, dialog and
        /// configuration state and pushes it into the menu; every change to one of those fields is
        /// followed by a call here.
        /// </summary>
        private void applyTrayLicenseMenu()
        {
            var hasConfiguration = false;
            m_licenseMenuPolicy = TrayLicenseMenuPolicy.Resolve(
                _licenseInfo != null,
                m_licenseFeatures,
                m_localMfaCreationAllowed,
                m_trayDialogOpen,
                hasConfiguration);

            // Removing before adding keeps exactly one OnLicenseActivateClick subscription,
            // however often this method runs.
            m_licenseMenuItem.Click -= OnLicenseActivateClick;
            m_licenseMenuItem.Text = Strings.LicRegisterLicense;
            // The license item and the separator below it appear only while the policy reports no
            // registration; the separator above stays visible.
            m_licenseMenuItem.Visible = !m_licenseMenuPolicy.HasRegistration;
            m_licenseMenuTopSeparator.Visible = true;
            m_licenseMenuBottomSeparator.Visible = !m_licenseMenuPolicy.HasRegistration;
            m_licenseMenuItem.Click += OnLicenseActivateClick;
            // Disabled while a dialog is open, so only one modal flow starts from the menu.
            m_licenseMenuItem.Enabled = !m_trayDialogOpen;
            m_registerMfaItem.Enabled = m_licenseMenuPolicy.MfaEnabled;
            m_deleteMfaItem.Enabled = m_licenseMenuPolicy.MfaEnabled;
            m_updateItem.Enabled = m_licenseMenuPolicy.UpdateEnabled;
            m_settingsMenu.Enabled = m_licenseMenuPolicy.SettingsEnabled;
        }

        /// <summary>
        /// Fire-and-forget. The menu is first applied with features unknown, then again once the
        /// IPC reply comes back. A failed query leaves features null, so the menu keeps the
        /// unknown-feature state, and only the exception type is logged.
        /// </summary>
        private async void UpdateTrayLicenseMenu()
        {
            var request = ++m_licenseMenuRequest;
            m_licenseFeatures = null;
            applyTrayLicenseMenu();

            try
            {
                var handler = new IpcRequestHandler();
                var features = await handler.GetLicenseFeaturesAsync();
                // A reply is applied only if no newer query has started and the form is still
                // alive.
                if (request != m_licenseMenuRequest || IsDisposed || Disposing)
                    return;

                m_licenseFeatures = features;
                applyTrayLicenseMenu();
            }
            catch (Exception ex)
            {
                Logger.Error("Tray license status query failed. error={0}", ex.GetType().Name);
            }
        }

        /// <summary>
        /// Reads the license from the common application data folder and refreshes the menu on
        /// every outcome. A failed load, a null parse result or a parse exception clears
        /// _licenseInfo and returns false; only a parsed license returns true. The notice is
        /// scheduled only on success and when showLicenseNotice is true.
        /// </summary>
        bool loadLicense(bool showLicenseNotice = true)
        {
            var licenseFilePath = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "FenteRix",
                "SELTEZA Access",
                "license.dat");

            Logger.Info(
                "LoadLicense started. path={0}, showLicenseNotice={1}",
                licenseFilePath,
                showLicenseNotice);

            // A false result from TryLoad is handled the same way whether the file is missing or
            // could not be read back.
            if (!CryptoHelper.TryLoad(
                    licenseFilePath,
                    CryptoHelper.EncryptEntropyKey,
                    out string json))
            {
                Logger.Warn("LoadLicense failed or license file not found. path={0}", licenseFilePath);
                _licenseInfo = null;
                UpdateTrayLicenseMenu();
                return false;
            }

            try
            {
                var info = JsonConvert.DeserializeObject<LicenseInfo>(json);
                // JSON such as the literal null deserializes without throwing but yields null, so
                // it is caught here rather than in the catch below.
                if (info == null)
                {
                    Logger.Warn("LoadLicense parsed null license info.");
                    _licenseInfo = null;
                    UpdateTrayLicenseMenu();
                    return false;
                }

                _licenseInfo = info;

                Logger.Info(
                    "LoadLicense completed. licenseType={0}, status={1}, expiresAt={2}",
                    _licenseInfo.LicenseType,
                    _licenseInfo.Status,
                    _licenseInfo.ExpiresAt);

                UpdateTrayLicenseMenu();

                if (showLicenseNotice)
                {
                    ScheduleLicenseNotice();
                }

                return true;
            }
            catch (Exception ex)
            {
                Logger.Error("Failed to parse license file. Error={0}", ex.Message);
                _licenseInfo = null;
                UpdateTrayLicenseMenu();
                return false;
            }
        }

        /// <summary>
        /// Uses the icon file when it exists and falls back to a clone of the system application
        /// icon both when the file is absent and when loading it throws. The clone gives the caller
        /// its own Icon instance rather than the shared system one.
        /// </summary>
        static Icon LoadTrayIcon()
        {
            try
            {
                if (File.Exists(Globals.TrayIconPath))
                {
                    return new Icon(Globals.TrayIconPath);
                }
            }
            catch (Exception ex)
            {
                Logger.Warn("Tray icon load failed. using system fallback icon. error={0}", ex.Message);
                return (Icon)SystemIcons.Application.Clone();
            }
            Logger.Warn("Tray icon resource is unavailable. using system fallback icon.");
            return (Icon)SystemIcons.Application.Clone();
        }

        /// <summary>
        /// Passing false marks a dialog as open and re-applies the policy. The Exit item is
        /// switched back on after the policy, so quitting stays possible while a dialog is up.
        /// </summary>
        void SetTrayMenuEnabled(bool enabled, ToolStripMenuItem? exceptItem = null)
        {
            m_trayDialogOpen = !enabled;
            applyTrayLicenseMenu();
            m_exitItem.Enabled = true;
        }

        /// <summary>
        /// Runs a modal dialog with the menu locked. The finally clears the flag before reloading,
        /// so the menu re-applied by loadLicense is unlocked even if the dialog throws. A call made
        /// while a dialog is open, such as a double-click on the icon, only brings that dialog
        /// forward and leaves the unlocking to the call that opened it.
        /// </summary>
        void ShowModalDialog(Action action, ToolStripMenuItem? exceptItem)
        {
            if (m_trayDialogOpen)
            {
                action();
                return;
            }
            SetTrayMenuEnabled(false, exceptItem);

            try
            {
                action();
            }
            finally
            {
                m_trayDialogOpen = false;
                // showLicenseNotice false keeps the license notice from reappearing after every
                // dialog. The reload still refreshes feature status, so changes made in the dialog
                // show in the menu.
                loadLicense(showLicenseNotice: false);
                // Exit is enabled again here, after the reload, matching SetTrayMenuEnabled.
                m_exitItem.Enabled = true;
            }
        }

        /// <summary>
        /// Asks the service for MFA runtime status and updates the local creation flag. A missing
        /// or non-zero ErrorCode returns without change, since a null int? compares unequal to 0. A
        /// reply of {"ErrorCode":0} without the flag sets it back to true. Parse or IPC failures
        /// are logged and leave the flag as it was.
        /// </summary>
        async System.Threading.Tasks.Task UpdateLocalMfaCreationPolicyAsync()
        {
            try
            {
                var handler = new IpcRequestHandler();
                var response = JObject.Parse(await handler.GetMfaRuntimeStatusAsync());
                if (response.Value<int?>("ErrorCode") != 0)
                    return;

                m_localMfaCreationAllowed =
                    response.Value<bool?>("LocalMfaCreationAllowed") ?? true;
                applyTrayLicenseMenu();
            }
            catch (Exception ex)
            {
                Logger.Error("Local MFA creation policy load failed. error={0}", ex.Message);
            }
        }

        /// <summary>
        /// Posts the notice to the message loop instead of showing it directly, so it appears after
        /// the current work finishes. Without a license or a window handle nothing is scheduled.
        /// The lambda reads _licenseInfo when it runs, not when it was queued.
        /// </summary>
        void ScheduleLicenseNotice()
        {
            if (_licenseInfo == null)
            {
                return;
            }

            if (IsHandleCreated)
            {
                BeginInvoke(new Action(() =>
                {
                    LicenseNoticeManager.TryShow(this, _licenseInfo);
                }));
            }
        }

        /// <summary>
        /// Builds and styles the menu, wires each item, loads the license, initializes product info
        /// and the event log database, and creates the tray icon last so it appears with a
        /// populated menu.
        /// </summary>
        void InitTray()
        {
            Logger.Info("InitTray started.");

            trayMenu = new ContextMenuStrip();
            if (trayMenu != null)
            {
                Logger.Info("InitTray ContextMenuStrip created.");
                trayMenu.BackColor = Color.White;
                trayMenu.ForeColor = Color.Black;
                trayMenu.Font = new Font("Segoe UI", 9F);
                trayMenu.ShowImageMargin = false;
                trayMenu.Renderer = new TrayMenuRenderer();
                // Each opening starts a license status query and applies the settings policy
                // without waiting, then awaits the local MFA policy. The menu can therefore appear
                // before the replies arrive and change while it is open.
                trayMenu.Opening += async (s, e) =>
                {
                    UpdateTrayLicenseMenu();
                    ApplySettingsAccessPolicy();
                    await UpdateLocalMfaCreationPolicyAsync();
                };
                m_exitItem = new ToolStripMenuItem(Strings.TrayExit);
                m_registerMfaItem = new ToolStripMenuItem(Strings.TrayMfaRegistration);
                m_deleteMfaItem = new ToolStripMenuItem(Strings.DeleteMfa);
                m_licenseMenuItem = new ToolStripMenuItem(Strings.LicRegisterLicense);
                m_licenseMenuTopSeparator = new ToolStripSeparator();
                m_licenseMenuBottomSeparator = new ToolStripSeparator();
                m_updateItem = new ToolStripMenuItem(Strings.TrayManualUpdate);
                m_settingsMenu = new ToolStripMenuItem(Strings.SettingsTitle);
                Logger.Info("InitTray menu items created.");

                // The icon is hidden before exiting so it does not stay in the notification area.
                m_exitItem.Click += (s, e) =>
                {
                    trayIcon.Visible = false;
                    Application.Exit();
                };

                // The MFA license check runs over IPC before any dialog opens; a denial or failure
                // shows a message and stops here.
                m_registerMfaItem.Click += async (s, e) =>
                {
                    if (!await checkLicensePermissionAsync(common: false))
                        return;
                    ShowModalDialog(() =>
                    {
                        RegisterMfaForm.ShowDialogOnce(this);
                    }, m_registerMfaItem);
                };

                m_deleteMfaItem.Click += async (s, e) =>
                {
                    if (!await checkLicensePermissionAsync(common: false))
                        return;
                    ShowModalDialog(() =>
                    {
                        DeleteMFAForm.ShowDialogOnce("", this);
                    }, m_deleteMfaItem);
                };

                m_updateItem.Click += OnUpdate;

                // Settings is gated only by the settings access policy, not by the license; when
                // access is locked, a balloon explains why.
                m_settingsMenu.Click += (s, e) =>
                {
                    if (!IsSettingsAccessAllowed(showNotice: true))
                        return;
                    ShowModalDialog(() =>
                    {
                        SettingsForm.ShowDialogOnce(this);
                    }, m_settingsMenu);
                };

                // 메뉴 항목 추가
                trayMenu.Items.Add(m_registerMfaItem);
                trayMenu.Items.Add(m_deleteMfaItem);
                trayMenu.Items.Add(m_licenseMenuTopSeparator);
                trayMenu.Items.Add(m_licenseMenuItem);
                trayMenu.Items.Add(m_licenseMenuBottomSeparator);
                trayMenu.Items.Add(m_updateItem);
                trayMenu.Items.Add(m_settingsMenu);
                trayMenu.Items.Add(new ToolStripSeparator());
                trayMenu.Items.Add(m_exitItem);

                Logger.Info("InitTray menu items added. count={0}", trayMenu.Items.Count);

                // Separators lose their margins, and every other item gets 12 pixels of padding
                // left and right and 1 above and below.
                foreach (ToolStripItem item in trayMenu.Items)
                {
                    if (item is ToolStripSeparator)
                    {
                        item.Margin = Padding.Empty;
                    }
                    else
                    {
                        item.Padding = new Padding(12, 1, 12, 1);
                    }
                }

                Logger.Info("InitTray loadLicense started.");
                // The notice is not shown here; OnLoad schedules it once the form has loaded.
                loadLicense(showLicenseNotice: false);
                // Settings visibility is also set once here, before the first menu opening.
                ApplySettingsAccessPolicy();
                Logger.Info("InitTray loadLicense completed.");

                // A failure here is logged and does not stop the tray icon from being created
                // below.
                try
                {
                    Logger.Info("InitTray ProductInfo/EventRepo initialize started.");

                    ProductInfo.Instance.Load();
                    string dbPath = Path.Combine(
                        Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                        "FenteRix",
                        "SELTEZA Access",
                        EventRepo.EventLogDbName);
                    // The event log database lives in the same folder as the license file.
                    EventRepo.Initialize(dbPath);
                    EventRepo.Info(EventLogComponent.Client, EventLogMessageId.ClientAppStarted);

                    Logger.Info("InitTray ProductInfo/EventRepo initialize completed. dbPath={0}", dbPath);
                }
                catch (Exception ex)
                {
                    Logger.Error("InitTray ProductInfo/EventRepo initialize failed. error={0}", ex.Message);
                }
            }
            else
            {
                Logger.Error("InitTray ContextMenuStrip creation failed.");
            }

            Logger.Info("InitTray NotifyIcon creation started.");
            trayIcon = new NotifyIcon();
            if (trayIcon != null)
            {
                Logger.Info("InitTray NotifyIcon created. iconPath={0}", Globals.TrayIconPath);

                trayIcon.Text = "GalleLin SELTEZA Access";
                trayIcon.Icon = LoadTrayIcon();
                Logger.Info("InitTray NotifyIcon icon loaded.");
                trayIcon.ContextMenuStrip = trayMenu;
                trayIcon.Visible = true;

                Logger.Info("InitTray NotifyIcon visible set. visible={0}", trayIcon.Visible);

                // Double-click is the route to the main window and, without a registration, to
                // license activation.
                trayIcon.MouseDoubleClick += trayIconMouseDoubleClick;

                Logger.Info("InitTray NotifyIcon event handlers attached.");
            }
            else
            {
                Logger.Error("InitTray NotifyIcon creation failed.");
            }
            Logger.Info("InitTray completed.");
        }

        private void trayIconMouseDoubleClick(object sender, MouseEventArgs e)
        {
            if (e.Button == MouseButtons.Left)
            {
                OnOpen(sender, e);
            }
        }

        /// <summary>
        /// Without a registration, opening leads to license activation instead. Otherwise the
        /// settings policy decides, and when access is allowed the window is restored, put back on
        /// the taskbar and activated.
        /// </summary>
        void OnOpen(object sender, EventArgs e)
        {
            if (!m_licenseMenuPolicy.HasRegistration)
            {
                OnLicenseActivateClick(sender, e);
                return;
            }
            if (!IsSettingsAccessAllowed(showNotice: true))
                return;
            Show();
            WindowState = FormWindowState.Normal;
            ShowInTaskbar = true;
            Activate();
        }

        /// <summary>
        /// Reads the settings access option on each call. The balloon, with a 3000 ms timeout,
        /// appears only when showNotice is true and the icon exists.
        /// </summary>
        bool IsSettingsAccessAllowed(bool showNotice)
        {
            bool allowed = OptionReader.IsSettingsAccessAllowed();
            if (!allowed && showNotice && trayIcon != null)
            {
                trayIcon.ShowBalloonTip(3000, "GalleLin SELTEZA Access", Strings.SettingsLockedByPolicy,
                    ToolTipIcon.Info);
            }
            return allowed;
        }

        void ApplySettingsAccessPolicy()
        {
            if (m_settingsMenu != null)
            {
                // The Settings item is hidden, not merely disabled, when access is not allowed.
                m_settingsMenu.Visible = IsSettingsAccessAllowed(showNotice: false);
            }
        }

        /// <summary>
        /// common selects CommonAllowed; otherwise MfaAllowed is checked. True is returned only
        /// when the selected feature is allowed. A denial shows a purchase message, any exception
        /// shows its own message, and both return false. Example: common false with MfaAllowed
        /// false formats "MFA" into LicenseFeaturePurchase.
        /// </summary>
        private async Task<bool> checkLicensePermissionAsync(bool common)
        {
            try
            {
                var handler = new IpcRequestHandler();
                var features = await handler.GetLicenseFeaturesAsync();
                if (common ? features.CommonAllowed : features.MfaAllowed)
                    return true;

                MessageBox.Show(
                    common
                        ? Strings.LicenseCommonPurchase
                        : string.Format(Strings.LicenseFeaturePurchase, "MFA"),
                    Strings.LicenseRegistrationTitle,
                    MessageBoxButtons.OK,
                    MessageBoxIcon.Information);
            }
            catch (Exception ex)
            {
                Logger.Error("License feature query failed. error={0}", ex.GetType().Name);
                MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }

            return false;
        }

        /// <summary>
        /// Requires the common feature and a confirmed dialog before the update request is sent. A
        /// request failure shows its message and returns. The reply is then only checked to be
        /// valid JSON, and unparseable text shows the invalid-format message.
        /// </summary>
        async void OnUpdate(object sender, EventArgs e)
        {
            if (!await checkLicensePermissionAsync(common: true))
                return;

            var dialogResult = ManualUpdateConfirmForm.ShowConfirm(this);
            if (dialogResult != DialogResult.OK)
            {
                return;
            }

            var handler = new IpcRequestHandler();

            string response;
            try
            {
                response = await handler.UpdateAsync();
            }
            catch (Exception ex)
            {
                Logger.Error($"Pipe connection timeout", ex);
                MessageBox.Show(ex.Message, "GalleLin SELTEZA Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
                return;
            }
            try
            {
                JObject.Parse(response);
            }
            catch(Exception)
            {
                MessageBox.Show(Strings.MSGInvalidResponseformat, "GalleLin SELTEZA Access", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }

        /// <summary>
        /// On OK the license is reloaded with the notice, and ShowModalDialog's finally then
        /// reloads it once more without one.
        /// </summary>
        void OnLicenseActivateClick(object sender, EventArgs e)
        {
            ShowModalDialog(() =>
            {
                var dialogResult = LicenseActivateForm.ShowDialogOnce(this);
                if (dialogResult == DialogResult.OK)
                {
                    loadLicense();
                }
            }, m_licenseMenuItem);
        }

        void hideTray()
        {
            Hide();                     // 폼 숨김
            ShowInTaskbar = false;      // 작업표시줄에서 감춤
            trayIcon.Visible = true;   // 트레이 아이콘은 항상 표시
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            if (e.CloseReason == CloseReason.UserClosing)
            {
                // ✅ 사용자가 X 버튼으로 닫으려 하면 종료 취소
                e.Cancel = true;

                // ✅ 트레이로 숨기기
                hideTray();    // 폼 숨김

                // The base call still runs with Cancel set, so FormClosing subscribers see the
                // close as cancelled.
                base.OnFormClosing(e);
                return;
            }

            // Any close not started by the user, such as Application.Exit, records the closed
            // event before the base handling.
            EventRepo.Info(EventLogComponent.Client, EventLogMessageId.ClientAppClosed);
            base.OnFormClosing(e);
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);

            // 최소화 시에도 트레이로 감추기
            if (WindowState == FormWindowState.Minimized)
            {
                hideTray();
            }
        }

        protected override void OnLoad(EventArgs e)
        {
            base.OnLoad(e);

            Logger.Info(
                "MainTrayForm OnLoad started. startHidden={0}, isHandleCreated={1}",
                _startHidden,
                IsHandleCreated);

            // 부팅 시 자동 실행: 트레이에만 숨김
            if (_startHidden)
            {
                Logger.Info("MainTrayForm OnLoad hideTray by startHidden.");
                hideTray();
            }

            // The startup notice is scheduled here rather than during InitTray's license load, so
            // it comes after the form has loaded.
            if (!m_licenseNoticeScheduled)
            {
                m_licenseNoticeScheduled = true;
                Logger.Info("MainTrayForm OnLoad ScheduleLicenseNotice.");
                ScheduleLicenseNotice();
            }

            Logger.Info("MainTrayForm OnLoad completed.");
        }

        /// <summary>
        /// Cancelled only by the exit command; cancelling stops the listener loop, a pending
        /// connection wait and the retry delay.
        /// </summary>
        CancellationTokenSource pipeCts = new CancellationTokenSource();
        public void startExitPipeServer()
        {
            Logger.Info(
                "Exit pipe server task starting. pipeName={0}",
                Globals.ExitPipeName);

            // One pipe instance at a time, recreated after each client. Each connection reads a
            // single line, and only the exact text "exit" acts. A failure, such as the pipe name
            // being in use or a broken read, is logged and the listener starts again after a pause.
            Task.Run(async () =>
            {
                while (!pipeCts.IsCancellationRequested)
                {
                    try
                    {
                        Logger.Info("Exit pipe server waiting connection.");

                        // Asynchronous options let WaitForConnectionAsync honor the token, so
                        // cancelling it ends a pending wait.
                        using (var server = new NamedPipeServerStream(
                            Globals.ExitPipeName,
                            PipeDirection.In,
                            1,
                            PipeTransmissionMode.Message,
                            PipeOptions.Asynchronous))
                        {
                            await server.WaitForConnectionAsync(pipeCts.Token);
                            Logger.Info("Exit pipe server connected.");

                            using (var reader = new StreamReader(server, System.Text.Encoding.UTF8))
                            {
                                var message = await reader.ReadLineAsync();
                                Logger.Info("Exit pipe server command received. command={0}", message);

                                if (message == "exit")
                                {
                                    // The loop runs on a pool thread, so the shutdown is posted to
                                    // the UI thread, where the icon and Application.Exit belong.
                                    this.BeginInvoke(new Action(() =>
                                    {
                                        Logger.Info("Exit command processing started.");
                                        trayIcon.Visible = false;
                                        trayIcon.Dispose();
                                        // Cancellation comes after the icon is disposed. Once the
                                        // token is cancelled, the catch filter no longer matches,
                                        // so a cancelled wait or delay leaves the task instead of
                                        // being retried.
                                        pipeCts.Cancel();
                                        Application.Exit();
                                        Logger.Info("Exit command Application.Exit requested.");
                                    }));
                                }
                            }
                        }
                    }
                    catch (Exception ex) when (!pipeCts.IsCancellationRequested)
                    {
                        Logger.Error("Exit pipe server failed. error={0}", ex.Message);
                        // A one-second pause between attempts keeps a repeating failure from
                        // spinning.
                        await Task.Delay(1000, pipeCts.Token);
                    }
                }
                Logger.Info("Exit pipe server task stopped.");
            });
        }

        /// <summary>
        /// Clean up any resources being used.
        /// </summary>
        /// <param name="disposing">true if managed resources should be disposed; otherwise, false.</param>
        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        #region Windows Form Designer generated code

        /// <summary>
        /// Required method for Designer support - do not modify
        /// the contents of this method with the code editor.
        /// </summary>
        private void InitializeComponent()
        {
            this.SuspendLayout();
            // 
            // Form1
            // 
            this.AutoScaleDimensions = new System.Drawing.SizeF(7F, 12F);
            this.AutoScaleMode = System.Windows.Forms.AutoScaleMode.Font;
            this.ClientSize = new System.Drawing.Size(408, 172);
            this.Name = "Form1";
            this.Text = "SELTEZA Access";
            this.ResumeLayout(false);

        }

        #endregion

        /// <summary>
        /// Draws the tray menu with the colors from TrayMenuColorTable.
        /// </summary>
        public class TrayMenuRenderer : ToolStripProfessionalRenderer
        {
            public TrayMenuRenderer() : base(new TrayMenuColorTable()) { }
        }

        /// <summary>
        /// A light gray highlight of 240,240,240, no item border, and white for the drop-down
        /// background and every image margin stop.
        /// </summary>
        public class TrayMenuColorTable : ProfessionalColorTable
        {
            public override Color MenuItemSelected => Color.FromArgb(240, 240, 240);
            public override Color MenuItemBorder => Color.Transparent;
            public override Color ToolStripDropDownBackground => Color.White;
            public override Color ImageMarginGradientBegin => Color.White;
            public override Color ImageMarginGradientMiddle => Color.White;
            public override Color ImageMarginGradientEnd => Color.White;
        }
    }
}
