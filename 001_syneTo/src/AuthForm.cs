/*
 * Shows a borderless, topmost login window that asks for a user ID and then either a TOTP code or
 * a push approval, and checks them through IPC calls to a background service. Each attempt is
 * recorded as an activity row, and the form closes when verification succeeds, when the service
 * reports a valid login token, when the service is not running, or when an "Exit" command arrives
 * on a named pipe. The constructor builds the controls and starts the pipe listener. OnLoad
 * installs a global keyboard hook and a display-change timer, OnShown asks the service for the
 * session's mapped user and covers the other monitors, and OnFormClosed undoes all of this.
 * m_isVerifying keeps TOTP and push attempts from overlapping, and m_totpAttemptLimiter locks the
 * inputs after repeated TOTP failures.
 */
using Microsoft.Win32;
using Newtonsoft.Json.Linq;
using lordaLin;
using lordaLin.EventLog;
using lordaLin.IpcRequestHandler;
using lordaLin.ProductInfo;
using lordaLin.Resources;
using lordaLin.Ipc;
using lordaLin.Security;
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace syneTo
{
	public class AuthForm : Form
	{

		#region WinAPI

		[DllImport("user32.dll")]
		private static extern short GetAsyncKeyState(int vKey);

		private delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

		[DllImport("user32.dll", SetLastError = true)]
		private static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc lpfn, nint hMod, uint dwThreadId);

		[DllImport("user32.dll", SetLastError = true)]
		[return: MarshalAs(UnmanagedType.Bool)]
		private static extern bool UnhookWindowsHookEx(nint hhk);

		[DllImport("user32.dll")]
		private static extern nint CallNextHookEx(nint hhk, int nCode, nint wParam, nint lParam);

		[DllImport("kernel32.dll", CharSet = CharSet.Auto)]
		private static extern nint GetModuleHandle(string lpModuleName);

		#endregion

		#region const

		private const int VK_LWIN = 0x5B;   // Left Windowsキー
		private const int VK_RWIN = 0x5C;   // Right Windowsキー
		private const int VK_TAB = 0x09;    // Tabキー
		private const int VK_ESCAPE = 0x1B; // Escキー
		private const int VK_CONTROL = 0x11;
		private const int VK_MENU = 0x12;   // Alt

		private const int WH_KEYBOARD_LL = 13; // 低レベルキーボードフック
		private const int WM_KEYDOWN = 0x0100; // キーダウンイベント
		private const int WM_SYSKEYDOWN = 0x0104; // システムキーダウンイベント（Altなど）

		/// <summary>
		/// These are the size of the centred login panel, not of the form; the form itself is
		/// stretched to the primary screen's bounds in RefreshScreenBlockers.
		/// </summary>
		private const int FORM_WIDTH = 360;
		private const int FORM_HEIGHT = 388;

		#endregion
		/// <summary>
		/// Zero means no hook is installed. OnFormClosed unhooks only when this is non-zero, and
		/// HookCallback passes it to CallNextHookEx.
		/// </summary>
		private nint _hookID = IntPtr.Zero;
		/// <summary>
		/// Holds the delegate handed to SetWindowsHookEx so it stays reachable for as long as the
		/// native hook can call it. A delegate marshalled as a function pointer can otherwise be
		/// garbage-collected while still in use.
		/// </summary>
		private LowLevelKeyboardProc _proc;
		private CancellationTokenSource m_pipeCancelTokenSource;
		private Panel m_panelLogin;
		private Label m_labelProductName;
		private Label m_labelTitle;
		private Label m_labelUserId;
		private Label m_labelOtpCode;
		private TextBox m_textUserId;
		private TextBox m_textOtpCode;
		private Panel m_authMethodPanel;
		private RadioButton m_totpAuthMethod;
		private RadioButton m_pushAuthMethod;
		private Button m_buttonLogin;
		private Label m_labelMessage;
		private Task m_pipeServerTask;
		/// <summary>
		/// Set by RunPipeServer on its worker thread for each connection and cleared in that loop's
		/// finally block. StopPipeServer disposes whichever instance is current, alongside
		/// cancelling the token.
		/// </summary>
		private NamedPipeServerStream m_pipeServer;
		private readonly string m_authPipeName;
		private readonly AuthSessionContext m_authContext;
		/// <summary>
		/// Keyed by monitor device name, ignoring case. After a refresh, only non-primary screens
		/// have an entry, because the primary screen is covered by this form itself.
		/// </summary>
		private readonly Dictionary<string, ScreenBlockerForm> m_screenBlockerForms = new Dictionary<string, ScreenBlockerForm>(StringComparer.OrdinalIgnoreCase);
		/// <summary>
		/// Debounces display changes. Each DisplaySettingsChanged call restarts the 200 ms
		/// countdown, so a burst of changes produces a single RefreshScreenBlockers once they
		/// settle.
		/// </summary>
		private System.Windows.Forms.Timer m_displayChangeTimer;
		/// <summary>
		/// Set first thing in OnFormClosed. Refresh, activation, display-change and manual-lookup
		/// code check it so they do not touch controls during teardown.
		/// </summary>
		private bool m_isClosing;
		/// <summary>
		/// Makes sure the "stopped" event is logged only once, even when ExitAuth runs more than
		/// once, for example from a pipe Exit that follows a successful verify.
		/// </summary>
		private bool m_stopEventLogged;
		/// <summary>
		/// Token source for the push polling loop now running, created with a 90 second timeout; it
		/// is null when no push is pending.
		/// </summary>
		private CancellationTokenSource m_pushCancellation;
		/// <summary>
		/// The attempt ID returned by the service for the current push. An empty value means there
		/// is nothing to cancel on the service side.
		/// </summary>
		private string m_pushAttemptId = string.Empty;
		/// <summary>
		/// Decides whether a cancelled push is audited as "canceled" or "timeout", and whether the
		/// expired message is shown.
		/// </summary>
		private bool m_pushCanceledByUser;
		/// <summary>
		/// True when the service reports that user mapping is disabled. The user then types an ID,
		/// and the available methods are looked up when the box loses focus.
		/// </summary>
		private bool m_manualUserMode;
		/// <summary>
		/// Set while a TOTP check or push attempt is in flight. VerifyAsync and StartPushAsync
		/// return early while it is set, so Enter and the button cannot start a second attempt.
		/// </summary>
		private bool m_isVerifying;
		private bool m_loginMfaUserInitialized;
		/// <summary>
		/// Counts TOTP failures only; push results never touch it. Once it is locked, VerifyAsync
		/// and StartPushAsync return immediately and the inputs are disabled.
		/// </summary>
		private readonly TotpAttemptLimiter m_totpAttemptLimiter = new TotpAttemptLimiter(3);
		private System.ComponentModel.IContainer components;

		/// <summary>
		/// Thread ID 0 makes the low-level hook global to the desktop. The module handle of this
		/// process's main module is passed as the hook module.
		/// </summary>
		private nint SetHook(LowLevelKeyboardProc proc)
		{
			using (var curProcess = Process.GetCurrentProcess())
			using (var curModule = curProcess.MainModule)
			{
				return SetWindowsHookEx(WH_KEYBOARD_LL, proc, GetModuleHandle(curModule.ModuleName), 0);
			}
		}

		/// <summary>
		/// Called for each keyboard event while the hook is installed. A negative nCode must be
		/// passed on untouched. Only key-down and system-key-down messages are examined, so key-ups
		/// always pass through. Returning 1 swallows the key; for example, holding Alt and pressing
		/// Tab gives vkCode 0x09 with isAltDown true, so the event is dropped.
		/// </summary>
		private nint HookCallback(int nCode, nint wParam, nint lParam)
		{
			if (0 <= nCode)
			{
				if (wParam == (nint)WM_KEYDOWN || wParam == (nint)WM_SYSKEYDOWN)
				{
					// lParam points to a KBDLLHOOKSTRUCT, whose first field is the virtual-key
					// code, so reading 32 bits at offset 0 gives vkCode.
					int vkCode = Marshal.ReadInt32(lParam);

					// Ctrl, Altが押されているか判定
					bool isCtrlDown = (GetAsyncKeyState(VK_CONTROL) & 0x8000) != 0;
					// GetAsyncKeyState reports the live key state, and bit 0x8000 is set while the
					// key is held, independent of the message being hooked.
					bool isAltDown = (GetAsyncKeyState(VK_MENU) & 0x8000) != 0;

					// Windowキー
					if (vkCode == VK_LWIN || vkCode == VK_RWIN)
					{
						return (nint)1; // Block WindowKey
					}
					// Ctrl+Tab
					if (vkCode == VK_TAB && (isCtrlDown || isAltDown))
					{
						// Tab is swallowed when either Ctrl or Alt is held, so Alt+Tab is blocked
						// here as well.
						return (nint)1; // Block Ctrl+Tab
					}
					// Ctrl+Esc
					if (vkCode == VK_ESCAPE && (isCtrlDown || isAltDown))
					{
						// Escape is likewise swallowed with either Ctrl or Alt held.
						return (nint)1; // Block Ctrl+Esc
					}
					// Alt+F4
					if (vkCode == 0x73 && isAltDown)
					{
						// This catches Alt+F4 desktop-wide; ProcessCmdKey separately swallows it
						// while this form has focus.
						return (nint)1; // Alt+F4を無効化
					}
				}
			}

			// 次のフックチェイン呼び出しを行う
			return CallNextHookEx(_hookID, nCode, wParam, lParam);
		}

		/// <summary>
		/// Any exception, such as the service not being installed or its status being unreadable,
		/// counts as not running. VerifyAsync then closes the form.
		/// </summary>
		private bool isServiceRunning()
		{
			try
			{
				using (var sc = new System.ServiceProcess.ServiceController("seltezaAccessSvc"))
				{
					return sc.Status == System.ServiceProcess.ServiceControllerStatus.Running;
				}
			}
			catch
			{
				return false;
			}
		}

		#region Constructor
		public AuthForm(string authPipeName, AuthSessionContext authContext)
		{
			m_authPipeName = authPipeName;
			// A null context is replaced with a default one, so createAuthAudit and the event log
			// calls can read its members without null checks.
			m_authContext = authContext ?? new AuthSessionContext();
			InitializeComponent();
			InitUi();
			StartPipeServer();
		}

		/// <summary>
		/// Builds every control by hand on a fixed-size panel that CenterLoginPanel keeps centred.
		/// It then opens the event log database under CommonApplicationData\Company\Product. Any
		/// failure there is swallowed so the login UI still appears.
		/// </summary>
		private void InitUi()
		{
			this.Text = Strings.MFATitleLogin;
			FormBorderStyle = FormBorderStyle.None;
			WindowState = FormWindowState.Normal;
			StartPosition = FormStartPosition.Manual;
			TopMost = true;
			ShowInTaskbar = false;
			BackColor = Color.White;
			Font = new Font("Segoe UI", 9f);
			MaximizeBox = false;
			MinimizeBox = false;
			// With no border and no control box there is no close button; closing goes through
			// ExitAuth or the form being closed from outside.
			ControlBox = false;

			m_panelLogin = new Panel();
			m_panelLogin.Width = FORM_WIDTH;
			m_panelLogin.Height = FORM_HEIGHT;
			m_panelLogin.BackColor = Color.FromArgb(247, 249, 252);
			m_panelLogin.BorderStyle = BorderStyle.FixedSingle;

			m_labelProductName = new Label();
			m_labelProductName.Text = "SELTEZA Access";
			m_labelProductName.Font = new Font("Segoe UI", 10f, FontStyle.Bold);
			m_labelProductName.ForeColor = Color.FromArgb(71, 85, 105);
			m_labelProductName.TextAlign = ContentAlignment.MiddleCenter;
			m_labelProductName.SetBounds(0, 35, FORM_WIDTH, 24);

			m_labelTitle = new Label();
			m_labelTitle.Text = Strings.MFATitleLogin;
			m_labelTitle.Font = new Font("Segoe UI", 16.0f, FontStyle.Bold);
			m_labelTitle.ForeColor = Color.FromArgb(15, 23, 42);
			m_labelTitle.TextAlign = ContentAlignment.MiddleCenter;
			m_labelTitle.SetBounds(0, 65, FORM_WIDTH, 32);

			m_labelUserId = new Label();
			m_labelUserId.Text = Strings.UserId;
			m_labelUserId.ForeColor = Color.FromArgb(71, 85, 105);
			m_labelUserId.SetBounds(35, 122, 280, 20);

			m_textUserId = new TextBox();
			m_textUserId.Font = new Font("Segoe UI", 11.0f);
			m_textUserId.SetBounds(35, 145, 280, 26);
			// In manual mode, editing the ID hides the method choice and falls back to TOTP until
			// Leave queries the service again. The early return skips read-only mapped IDs and the
			// text set while m_manualUserMode is still false.
			m_textUserId.TextChanged += (s, e) =>
			{
				if (!m_manualUserMode || m_textUserId.ReadOnly)
				{
					return;
				}
				m_authMethodPanel.Visible = false;
				selectAuthMethod(false);
				m_buttonLogin.Enabled = true;
			};
			// Leaving the ID box asks the service which methods the typed user supports.
			m_textUserId.Leave += async (s, e) => await RefreshManualAuthMethodsAsync();

			m_authMethodPanel = new Panel();
			m_authMethodPanel.SetBounds(35, 180, 280, 30);
			m_authMethodPanel.Visible = false;

			// The two buttons sit side by side at x 0 and x 140, each 140 wide, filling the
			// 280-wide panel.
			m_totpAuthMethod = createAuthMethodButton("TOTP", 0);
			m_pushAuthMethod = createAuthMethodButton("PUSH", 140);
			m_totpAuthMethod.Checked = true;
			// CheckedChanged fires on both the button being unchecked and the one being checked.
			// Acting only on the checked one runs OnAuthMethodChangedAsync once per switch.
			m_totpAuthMethod.CheckedChanged += async (s, e) =>
			{
				if (m_totpAuthMethod.Checked)
				{
					await OnAuthMethodChangedAsync();
				}
			};
			m_pushAuthMethod.CheckedChanged += async (s, e) =>
			{
				if (m_pushAuthMethod.Checked)
				{
					await OnAuthMethodChangedAsync();
				}
			};
			m_authMethodPanel.Controls.Add(m_totpAuthMethod);
			m_authMethodPanel.Controls.Add(m_pushAuthMethod);

			m_labelOtpCode = new Label();
			m_labelOtpCode.Text = Strings.MFAOtpCode;
			m_labelOtpCode.ForeColor = Color.FromArgb(71, 85, 105);
			m_labelOtpCode.SetBounds(35, 214, 280, 20);

			m_textOtpCode = new TextBox();
			m_textOtpCode.Font = new Font("Segoe UI", 11.0f);
			m_textOtpCode.SetBounds(35, 238, 280, 26);
			m_textOtpCode.KeyPress += m_textOtpCode_KeyPress;

			m_buttonLogin = new Button();
			m_buttonLogin.Text = Strings.MFALogin;
			m_buttonLogin.Font = new Font("Segoe UI", 9.0f, FontStyle.Bold);
			m_buttonLogin.ForeColor = Color.White;
			m_buttonLogin.BackColor = Color.FromArgb(0, 120, 215);
			m_buttonLogin.FlatStyle = FlatStyle.Flat;
			m_buttonLogin.FlatAppearance.BorderSize = 0;
			m_buttonLogin.SetBounds(35, 278, 280, 40);
			// The same button starts a push or submits the TOTP code, depending on the selected
			// method.
			m_buttonLogin.Click += async (s, e) =>
			{
				if (isPushSelected())
				{
					await StartPushAsync();
				}
				else
				{
					await VerifyAsync();
				}
			};

			m_labelMessage = new Label();
			m_labelMessage.Font = new Font("Segoe UI", 10f);
			m_labelMessage.ForeColor = Color.FromArgb(220, 38, 38);
			m_labelMessage.TextAlign = ContentAlignment.MiddleCenter;
			m_labelMessage.AutoEllipsis = true;
			m_labelMessage.SetBounds(35, 330, 280, 42);

			m_panelLogin.Controls.Add(m_labelProductName);
			m_panelLogin.Controls.Add(m_labelTitle);
			m_panelLogin.Controls.Add(m_labelUserId);
			m_panelLogin.Controls.Add(m_textUserId);
			m_panelLogin.Controls.Add(m_authMethodPanel);
			m_panelLogin.Controls.Add(m_labelOtpCode);
			m_panelLogin.Controls.Add(m_textOtpCode);
			m_panelLogin.Controls.Add(m_buttonLogin);
			m_panelLogin.Controls.Add(m_labelMessage);

			Controls.Add(m_panelLogin);
			CenterLoginPanel();

			try
			{
				lordaLin.ProductInfo.ProductInfo.Instance.Load();
				EventRepo.Initialize(System.IO.Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), lordaLin.ProductInfo.ProductInfo.Instance.Company, lordaLin.ProductInfo.ProductInfo.Instance.Product, EventRepo.EventLogDbName));
				EventRepo.Info(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Started);
			}
			catch
			{
			}
		}

		/// <summary>
		/// Stretches this form over the primary screen and gives each other screen a
		/// ScreenBlockerForm, which receives ActivateAuthForm as its callback. For example, with
		/// DISPLAY1 primary and DISPLAY2 attached, one blocker is made for DISPLAY2. If DISPLAY2 is
		/// later removed, or becomes primary, its blocker is closed and dropped. Exceptions are
		/// logged, not thrown.
		/// </summary>
		private void RefreshScreenBlockers()
		{
			if (m_isClosing || IsDisposed)
			{
				return;
			}

			try
			{
				var screens = Screen.AllScreens;
				var primaryScreen = Screen.PrimaryScreen;
				Logger.Info($"RefreshScreenBlockers started. screenCount={screens.Length}, primary={primaryScreen?.DeviceName ?? "<null>"}");

				foreach (var screen in screens)
				{
					Logger.Info($"Screen detected. device={screen.DeviceName}, primary={screen.Primary}, bounds={screen.Bounds.X},{screen.Bounds.Y},{screen.Bounds.Width},{screen.Bounds.Height}, workingArea={screen.WorkingArea.X},{screen.WorkingArea.Y},{screen.WorkingArea.Width},{screen.WorkingArea.Height}");
				}

				// When Windows reports no primary screen, the first screen is used instead.
				if (primaryScreen == null && screens.Length > 0)
				{
					primaryScreen = screens[0];
				}

				if (primaryScreen == null)
				{
					Logger.Error("RefreshScreenBlockers failed. No screen detected.");
					return;
				}

				var activeDeviceNames = new HashSet<string>(screens.Select(screen => screen.DeviceName), StringComparer.OrdinalIgnoreCase);

				foreach (var screen in screens)
				{
					if (string.Equals(screen.DeviceName, primaryScreen.DeviceName, StringComparison.OrdinalIgnoreCase))
					{
						continue;
					}

					// A blocker that still exists is only moved to the screen's new bounds; a
					// missing or disposed one is replaced and shown.
					if (!m_screenBlockerForms.TryGetValue(screen.DeviceName, out ScreenBlockerForm blockerForm) || blockerForm.IsDisposed)
					{
						blockerForm = new ScreenBlockerForm(ActivateAuthForm);
						blockerForm.SetScreen(screen);
						m_screenBlockerForms[screen.DeviceName] = blockerForm;
						blockerForm.Show();
						Logger.Info($"Screen blocker created. device={screen.DeviceName}, handle={blockerForm.Handle}, bounds={blockerForm.Bounds}");
						continue;
					}

					blockerForm.SetScreen(screen);
				}

				// ToList snapshots the keys because entries are removed inside the loop. The
				// filter also drops a blocker whose device has become the primary screen.
				foreach (var deviceName in m_screenBlockerForms.Keys.Where(deviceName => !activeDeviceNames.Contains(deviceName) || string.Equals(deviceName, primaryScreen.DeviceName, StringComparison.OrdinalIgnoreCase)).ToList())
				{
					var blockerForm = m_screenBlockerForms[deviceName];
					m_screenBlockerForms.Remove(deviceName);
					if (!blockerForm.IsDisposed)
					{
						blockerForm.CloseBlocker();
					}
				}

				// Full Bounds rather than WorkingArea, so the taskbar area is covered too.
				Bounds = primaryScreen.Bounds;
				CenterLoginPanel();
				ActivateAuthForm();

				Logger.Info($"RefreshScreenBlockers completed. authHandle={Handle}, visible={Visible}, bounds={Bounds}, blockerCount={m_screenBlockerForms.Count}");
			}
			catch (Exception ex)
			{
				Logger.Error("RefreshScreenBlockers failed.", ex);
			}
		}

		/// <summary>
		/// Can be called from blocker forms, the timer or other threads, so it re-posts itself to
		/// the UI thread. Toggling TopMost off and on re-applies the topmost placement before
		/// activating, and focus goes to the user ID box.
		/// </summary>
		private void ActivateAuthForm()
		{
			if (m_isClosing || IsDisposed)
			{
				return;
			}

			if (InvokeRequired)
			{
				BeginInvoke(new Action(ActivateAuthForm));
				return;
			}

			// Before the window is shown or its handle exists there is nothing to raise, so the
			// call is a no-op.
			if (!Visible || !IsHandleCreated)
			{
				return;
			}

			TopMost = false;
			TopMost = true;
			Activate();
			BringToFront();

			if (m_textUserId != null && !m_textUserId.IsDisposed)
			{
				m_textUserId.Focus();
			}
		}

		/// <summary>
		/// SystemEvents may raise this off the UI thread, so it is marshalled first. Restarting the
		/// timer means three changes within 200 ms lead to one refresh, 200 ms after the last of
		/// them.
		/// </summary>
		private void DisplaySettingsChanged(object sender, EventArgs e)
		{
			if (m_isClosing || IsDisposed)
			{
				return;
			}

			if (InvokeRequired)
			{
				BeginInvoke(new Action<object, EventArgs>(DisplaySettingsChanged), sender, e);
				return;
			}

			m_displayChangeTimer.Stop();
			m_displayChangeTimer.Start();
		}

		/// <summary>
		/// Iterates over a snapshot because closing a blocker must not disturb the dictionary
		/// enumeration.
		/// </summary>
		private void CloseScreenBlockers()
		{
			foreach (var blockerForm in m_screenBlockerForms.Values.ToList())
			{
				if (!blockerForm.IsDisposed)
				{
					blockerForm.CloseBlocker();
				}
			}

			m_screenBlockerForms.Clear();
		}

		/// <summary>
		/// The null check covers resizes raised by InitializeComponent before InitUi creates the
		/// panel. Example: a 1920x1080 client with the 360x388 panel gives Left 780 and Top 346.
		/// </summary>
		private void CenterLoginPanel()
		{
			if (m_panelLogin == null)
			{
				return;
			}

			m_panelLogin.Left = (ClientSize.Width - m_panelLogin.Width) / 2;
			m_panelLogin.Top = (ClientSize.Height - m_panelLogin.Height) / 2;
		}

		protected override void OnResize(EventArgs e)
		{
			base.OnResize(e);
			CenterLoginPanel();
		}

		/// <summary>
		/// The listener runs on a thread-pool task so that its blocking waits do not freeze the UI.
		/// </summary>
		private void StartPipeServer()
		{
			m_pipeCancelTokenSource = new CancellationTokenSource();
			m_pipeServerTask = Task.Run(() => RunPipeServer(m_pipeCancelTokenSource.Token));
		}

		private void StopPipeServer()
		{
			try
			{
				if (m_pipeCancelTokenSource != null)
				{
					m_pipeCancelTokenSource.Cancel();
					m_pipeCancelTokenSource.Dispose();
					m_pipeCancelTokenSource = null;
				}
				if (m_pipeServer != null)
				{
					m_pipeServer.Dispose();
					m_pipeServer = null;
				}
			}
			catch
			{
				// ignore
			}
		}

		/// <summary>
		/// Serves one client at a time: inbound only, message mode, at most one instance. Only the
		/// first read of up to 4096 bytes is decoded as UTF-8 and handled. After an error that is
		/// not a cancellation, it logs and waits one second, or until cancelled, before creating a
		/// new pipe.
		/// </summary>
		private void RunPipeServer(CancellationToken token)
		{
			while (!token.IsCancellationRequested)
			{
				try
				{
					// The using block disposes the pipe after each request, so the next loop pass
					// creates a fresh instance for the next client.
					using (var pipe = m_pipeServer = new NamedPipeServerStream(m_authPipeName, PipeDirection.In, 1, PipeTransmissionMode.Message, PipeOptions.Asynchronous))
					{
						m_pipeServer.WaitForConnection();

						var buffer = new byte[4096];
						var readLength = m_pipeServer.Read(buffer, 0, buffer.Length);
						if (0 < readLength)
						{
							var request = Encoding.UTF8.GetString(buffer, 0, readLength);
							HandlePipeRequest(request);
						}
					}
				}
				catch (Exception ex)
				{
					if (token.IsCancellationRequested)
						break;
					Logger.Error("Auth pipe server failed.", ex);
					token.WaitHandle.WaitOne(1000);
				}
				finally
				{
					m_pipeServer = null;
				}
			}
		}

		/// <summary>
		/// Expects a JSON object with a "Command" string; only "Exit" has an effect. Malformed JSON
		/// and any other command return false.
		/// </summary>
		private bool HandlePipeRequest(string request)
		{
			try
			{
				var data = JObject.Parse(request);
				var command = data.Value<string>($"Command");

				if ("Exit" == command)
				{
					ExitAuth();
					return true;
				}
				return false;
			}
			catch
			{
				return false;
			}
		}

		/// <summary>
		/// Reached from the pipe thread, verification, push and login-token paths, so it marshals
		/// to the UI thread. Close triggers OnFormClosed, which performs the teardown.
		/// </summary>
		private void ExitAuth()
		{
			if (IsDisposed)
			{
				return;
			}

			if (InvokeRequired)
			{
				BeginInvoke(new Action(ExitAuth));
				return;
			}

			if (!m_stopEventLogged)
			{
				m_stopEventLogged = true;
				EventRepo.Info(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Stopped);
			}

			Close();
		}
		#endregion
		/// <summary>
		/// Set just before ExitAuth when TOTP, push or the service's login token succeeds. It stays
		/// null when the form closes for any other reason.
		/// </summary>
		public string? VerifiedUserId { get; private set; }
		/// <summary>
		/// Typed characters other than digits are rejected, while control keys such as Backspace
		/// and Enter still pass through.
		/// </summary>
		private void m_textOtpCode_KeyPress(object sender, KeyPressEventArgs e)
		{
			if (char.IsControl(e.KeyChar))
			{
				// 制御文字（Enter, Escape, Backspaceなど）はブロックしない
			}
			else if (!char.IsDigit(e.KeyChar))
			{
				// 数字以外はブロック
				e.Handled = true;
			}
		}

		/// <summary>
		/// Swallows Alt+F4 and Escape within the form. Enter anywhere in the form does what the
		/// login button does, choosing push or TOTP from the current selection.
		/// </summary>
		protected override bool ProcessCmdKey(ref Message msg, Keys keyData)
		{
			if (keyData == (Keys.F4 | Keys.Alt))
			{
				// Alt+F4をブロック
				return true;
			}
			else if (keyData == Keys.Escape)
			{
				// ESC抑止
				return true;
			}
			else if (keyData == Keys.Return)
			{
				if (isPushSelected())
				{
					StartPushAsync();
				}
				else
				{
					VerifyAsync();
				}
				return true;
			}

			return base.ProcessCmdKey(ref msg, keyData);
		}

		/// <summary>
		/// Each call makes a fresh record with a new GUID AttemptId and an empty Result. The remote
		/// IP is looked up from the session ID, and the session key is the client ID.
		/// </summary>
		private ActivityRecord createAuthAudit(string user, string method)
		{
			return new ActivityRecord
			{
				Kind = "mfa",
				MfaUser = user,
				LoginUser = m_authContext.SessionUser,
				Method = method,
				RemoteIp = SessionAuditContext.GetRemoteIp(m_authContext.SessionId),
				SessionKey = m_authContext.ClientId,
				AttemptId = Guid.NewGuid().ToString("D"),
			};
		}

		/// <summary>
		/// Writes a record at most once: after Result is set, later calls return early, so a later
		/// catch path cannot overwrite an outcome already recorded. The timestamp is UTC ISO-8601
		/// with milliseconds under the invariant culture, and a non-zero write result is only
		/// logged.
		/// </summary>
		private static void writeAuthAudit(ActivityRecord audit, string result, int error)
		{
			if (!string.IsNullOrEmpty(audit.Result))
			{
				return;
			}

			audit.Result = result;
			audit.ErrorCode = error;
			audit.OccurredAt = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss.fffZ", System.Globalization.CultureInfo.InvariantCulture);
			var rv = ActivityRepo.Write(audit);
			if (rv != 0)
			{
				Logger.Error($"MFA audit insert failed: {rv}");
			}
		}

		/// <summary>
		/// Ignored while locked. It closes the form if the service is down, and ignores repeats
		/// while a check is already running. An empty ID is rejected before any audit is written.
		/// Otherwise the service checks the code, the result is audited, and failures update the
		/// message and possibly the lockout. Success resets the limiter, withdraws any pending
		/// push, and closes the form.
		/// </summary>
		private async Task VerifyAsync()
		{
			if (m_totpAttemptLimiter.IsLocked)
			{
				return;
			}

			if (!isServiceRunning())
			{
				// service停止中は認証画面を終了する
				ExitAuth();
				return;
			}

			if (m_isVerifying)
			{
				return;
			}

			m_labelMessage.ForeColor = Color.FromArgb(220, 38, 38);
			m_labelMessage.Text = string.Empty;

			var userId = m_textUserId.Text.Trim();
			var otp = m_textOtpCode.Text.Trim();
			var audit = createAuthAudit(userId, "");
			try
			{
				if (string.IsNullOrWhiteSpace(userId))
				{
					m_labelMessage.Text = Strings.MSGInvalidUserId;
					m_textUserId.Focus();
					return;
				}
				m_isVerifying = true;
				m_buttonLogin.Enabled = false;
				var verifyResult = await VerifyMfaAsync(userId, otp);
				// The method comes from the service's response, because the audit record is
				// created before the method is known.
				audit.Method = verifyResult.Method;
				writeAuthAudit(audit, verifyResult.Success ? "success" : "failure", (int)verifyResult.ErrorCode);
				if (!verifyResult.Success)
				{
					// Only an invalid or failed OTP counts toward the lockout. Other errors, such
					// as an unregistered user or a format failure, show their message without
					// consuming an attempt.
					if (isTotpVerificationFailure(verifyResult.ErrorCode))
					{
						var locked = m_totpAttemptLimiter.RecordFailure();
						m_labelMessage.Text = locked
							? string.Format(Strings.MfaTotpLockedAfterFailures, m_totpAttemptLimiter.FailedAttempts, m_totpAttemptLimiter.MaxAttempts)
							: string.Format(Strings.MfaTotpFailureWithAttempts, verifyResult.Message, m_totpAttemptLimiter.FailedAttempts, m_totpAttemptLimiter.MaxAttempts);
						if (locked)
						{
							lockAuthenticationUi();
						}
					}
					else
					{
						m_labelMessage.Text = verifyResult.Message;
					}
					m_textOtpCode.Clear();
					if (!m_totpAttemptLimiter.IsLocked)
					{
						m_textOtpCode.Focus();
					}
				}
				else
				{
					m_totpAttemptLimiter.Reset();
					VerifiedUserId = userId;
					// Withdraws any push that is still pending, so the service does not keep an
					// open attempt after TOTP has succeeded.
					await CancelPushAsync();
					ExitAuth();
				}
			}
			catch (TimeoutException)
			{
				// VerifyMfaAsync rethrows IPC timeouts unlogged so they land here and are audited
				// as "timeout".
				writeAuthAudit(audit, "timeout", 1460);
				EventRepo.Error(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Failed, m_authContext.SessionId.ToString(), m_authContext.SessionUser, userId, m_authContext.ClientId, "timeout");
				m_labelMessage.Text = Strings.PipeConnectionTimeout;
				m_textOtpCode.Clear();
				m_textOtpCode.Focus();
			}
			catch (Exception ex)
			{
				EventRepo.Error(EventLogComponent.Auth, EventLogMessageId.AUTH_MFA_UI_Failed, m_authContext.SessionId.ToString(), m_authContext.SessionUser, userId, m_authContext.ClientId, ex.GetType().Name);
				writeAuthAudit(audit, "error", 31);

				m_labelMessage.Text = Strings.MSGOtpVerifyFailed;
				m_textOtpCode.Clear();
				m_textOtpCode.Focus();
			}
			finally
			{
				m_isVerifying = false;
				if (!IsDisposed && m_buttonLogin != null)
				{
					// The button is re-enabled unless the limiter has locked. IsDisposed guards
					// the success path, where ExitAuth may already have closed the form.
					m_buttonLogin.Enabled = !m_totpAttemptLimiter.IsLocked;
				}
			}
		}

		/// <summary>
		/// Appearance.Button makes the radio buttons look like toggles. Because both share
		/// m_authMethodPanel, checking one unchecks the other.
		/// </summary>
		private RadioButton createAuthMethodButton(string text, int left)
		{
			var button = new RadioButton
			{
				Appearance = Appearance.Button,
				Text = text,
				TextAlign = ContentAlignment.MiddleCenter,
				Font = new Font("Segoe UI", 9.0f, FontStyle.Bold),
				ForeColor = Color.FromArgb(51, 65, 85),
				BackColor = Color.White,
				FlatStyle = FlatStyle.Flat,
				FlatAppearance =
				{
					BorderColor = Color.FromArgb(203, 213, 225),
					CheckedBackColor = Color.FromArgb(219, 234, 254),
					MouseOverBackColor = Color.FromArgb(239, 246, 255)
				}
			};
			button.SetBounds(left, 0, 140, 30);
			return button;
		}

		private bool isPushSelected()
		{
			return m_pushAuthMethod != null && m_pushAuthMethod.Checked;
		}

		/// <summary>
		/// Setting Checked raises CheckedChanged only when the value changes, so this triggers
		/// OnAuthMethodChangedAsync only if the selection actually flips.
		/// </summary>
		private void selectAuthMethod(bool push)
		{
			m_totpAuthMethod.Checked = !push;
			m_pushAuthMethod.Checked = push;
		}

		/// <summary>
		/// Hides the OTP fields for push and relabels the button. Switching back to TOTP cancels
		/// any running push with canceledByUser set, so it is audited as "canceled" and no expiry
		/// message is shown.
		/// </summary>
		private async Task OnAuthMethodChangedAsync()
		{
			var push = isPushSelected();
			m_labelOtpCode.Visible = !push;
			m_textOtpCode.Visible = !push;
			m_buttonLogin.Text = push ? Strings.PushAuthenticationStart : Strings.MFALogin;
			m_labelMessage.Text = string.Empty;
			if (!push)
			{
				await CancelPushAsync(true);
			}
		}

		private static bool isTotpVerificationFailure(lordaLin.Ipc.ErrorCode errorCode)
		{
			return errorCode == lordaLin.Ipc.ErrorCode.InvalidOtpCode || errorCode == lordaLin.Ipc.ErrorCode.OtpVerifyFailed;
		}

		/// <summary>
		/// Nothing in this class re-enables the two text boxes, so they stay disabled for the rest
		/// of this form's life.
		/// </summary>
		private void lockAuthenticationUi()
		{
			m_textUserId.Enabled = false;
			m_textOtpCode.Enabled = false;
			m_totpAuthMethod.Enabled = false;
			m_pushAuthMethod.Enabled = false;
			m_buttonLogin.Enabled = false;
		}

		/// <summary>
		/// Takes and clears the fields before acting, so a repeated call finds nothing to do.
		/// Cancel makes the polling loop's Task.Delay throw, which StartPushAsync's catch then
		/// audits. The service is told to drop the attempt when an ID is known, and a failure there
		/// is only logged. m_pushCanceledByUser is true only if the user asked and something was
		/// actually running.
		/// </summary>
		private async Task CancelPushAsync(bool canceledByUser = false)
		{
			var cancellation = m_pushCancellation;
			m_pushCancellation = null;
			m_pushCanceledByUser = canceledByUser && cancellation != null;
			cancellation?.Cancel();
			var attemptId = m_pushAttemptId;
			m_pushAttemptId = string.Empty;
			if (!string.IsNullOrEmpty(attemptId))
			{
				try
				{
					await new IpcRequestHandler().CancelPushMfaAsync(attemptId);
				}
				catch (Exception ex)
				{
					Logger.Error("CancelPushMfaAsync failed.", ex);
				}
			}
			cancellation?.Dispose();
		}

		/// <summary>
		/// Clears any earlier push, asks the service to start one, and polls its status every
		/// second until a final status arrives or 90 seconds pass. Pending keeps polling.
		/// Authenticated audits success and closes. Any other status shows the rejection, audited
		/// as "timeout" for Expired and "failure" otherwise, with the status as error code.
		/// </summary>
		private async Task StartPushAsync()
		{
			if (m_isVerifying || m_totpAttemptLimiter.IsLocked)
			{
				return;
			}
			var userId = m_textUserId.Text.Trim();
			if (string.IsNullOrWhiteSpace(userId))
			{
				m_labelMessage.Text = Strings.MSGInvalidUserId;
				m_textUserId.Focus();
				return;
			}
			await CancelPushAsync();
			m_pushCanceledByUser = false;
			m_isVerifying = true;
			m_buttonLogin.Enabled = false;
			var audit = createAuthAudit(userId, "push");
			try
			{
				var response = JObject.Parse(await new IpcRequestHandler().StartPushMfaAsync(userId));
				// A missing ErrorCode reads as null, which never equals Success, so it is treated
				// as a failed start.
				if (response.Value<int?>("ErrorCode") != (int)lordaLin.Ipc.ErrorCode.Success)
				{
					throw new InvalidOperationException("Push MFA start failed.");
				}
				m_pushAttemptId = response.Value<string>("AttemptId") ?? string.Empty;
				if (string.IsNullOrEmpty(m_pushAttemptId))
				{
					throw new InvalidOperationException("Push MFA attempt is missing.");
				}
				// When the 90 second timeout fires, the next Task.Delay throws
				// OperationCanceledException, which is audited as "timeout" with the expired
				// message.
				m_pushCancellation = new CancellationTokenSource(TimeSpan.FromSeconds(90));
				var pushToken = m_pushCancellation.Token;
				m_labelMessage.ForeColor = Color.FromArgb(37, 99, 235);
				m_labelMessage.Text = Strings.PushAuthenticationLinkSent;
				while (!pushToken.IsCancellationRequested)
				{
					await Task.Delay(1000, pushToken);
					var statusResponse = JObject.Parse(await new IpcRequestHandler().GetPushMfaStatusAsync(m_pushAttemptId));
					// If the push was cancelled or timed out while the status call was in flight,
					// its answer is discarded instead of being acted on.
					pushToken.ThrowIfCancellationRequested();
					if (statusResponse.Value<int?>("ErrorCode") != (int)lordaLin.Ipc.ErrorCode.Success)
					{
						throw new InvalidOperationException("Push MFA status failed.");
					}
					// A missing Status is read as 0.
					var status = statusResponse.Value<int?>("Status") ?? 0;
					if (status == (int)PushMfaStatus.Pending)
					{
						continue;
					}
					if (status == (int)PushMfaStatus.Authenticated)
					{
						writeAuthAudit(audit, "success", 0);
						VerifiedUserId = userId;
						// Cleared before ExitAuth so that OnFormClosed does not ask the service to
						// cancel an attempt that has already succeeded.
						m_pushAttemptId = string.Empty;
						ExitAuth();
					}
					else
					{
						m_labelMessage.ForeColor = Color.FromArgb(220, 38, 38);
						m_labelMessage.Text = Strings.PushAuthenticationRejected;
						writeAuthAudit(audit, status == (int)PushMfaStatus.Expired ? "timeout" : "failure", status);
					}
					return;
				}
			}
			catch (OperationCanceledException)
			{
				// The flag tells a user switch to TOTP apart from the 90 second expiry.
				writeAuthAudit(audit, m_pushCanceledByUser ? "canceled" : "timeout", 0);
				if (!m_pushCanceledByUser)
				{
					m_labelMessage.ForeColor = Color.FromArgb(220, 38, 38);
					m_labelMessage.Text = Strings.PushAuthenticationExpired;
				}
			}
			catch (Exception ex)
			{
				Logger.Error("Push MFA failed.", ex);
				writeAuthAudit(audit, "error", 31);
				m_labelMessage.ForeColor = Color.FromArgb(220, 38, 38);
				m_labelMessage.Text = Strings.PushAuthenticationUnavailable;
			}
			finally
			{
				m_isVerifying = false;
				if (!IsDisposed)
				{
					m_buttonLogin.Enabled = true;
				}
			}
		}

		/// <summary>
		/// Runs once, with the flag set before any await. An empty user asks the service for the
		/// user mapped to this session. If mapping is off, manual entry is enabled and a token hint
		/// may be shown. If it is on and a user is returned, the ID is filled in read-only and the
		/// supported methods are applied. A valid login token then closes the form as verified
		/// without further input.
		/// </summary>
		private async Task InitializeLoginMfaUserAsync()
		{
			if (m_loginMfaUserInitialized)
			{
				return;
			}
			m_loginMfaUserInitialized = true;

			try
			{
				var responseJson = await new IpcRequestHandler().GetLoginMfaUserAsync("");
				var response = JObject.Parse(responseJson);
				var mappingEnabled = response.Value<bool?>("MappingEnabled") ?? false;
				if (!mappingEnabled)
				{
					m_manualUserMode = true;
					bool loginTokenEnabled = false;
					var runtimeJson = await new IpcRequestHandler().GetMfaRuntimeStatusAsync();
					var runtime = JObject.Parse(runtimeJson);
					// The hint is shown only when the runtime query succeeds and the scope,
					// treated as Registered when absent, is Registered.
					if (runtime.Value<int?>("ErrorCode") == (int)lordaLin.Ipc.ErrorCode.Success &&
						(runtime.Value<int?>("MfaScope") ?? (int)MfaScope.Registered) == (int)MfaScope.Registered)
					{
						loginTokenEnabled = runtime.Value<bool?>("LoginTokenEnabled") ?? false;
					}
					if (loginTokenEnabled)
					{
						m_labelMessage.ForeColor = Color.FromArgb(37, 99, 235);
						m_labelMessage.Text = Strings.MFARegisteredUserTokenHint;
					}
					return;
				}

				m_manualUserMode = false;
				var loginMappedUser = response.Value<int>("ErrorCode") == (int)lordaLin.Ipc.ErrorCode.Success;
				var userId = response.Value<string>("UserId") ?? string.Empty;
				var tokenValid = response.Value<bool?>("TokenValid") ?? false;
				// When the service omits these flags, TOTP is assumed to be available and push is
				// not.
				var supportsTotp = response.Value<bool?>("SupportsTotp") ?? true;
				var supportsPush = response.Value<bool?>("SupportsPush") ?? false;
				if (loginMappedUser && !string.IsNullOrWhiteSpace(userId))
				{
					m_textUserId.Text = userId;
					m_textUserId.ReadOnly = true;
					// When no method is supported, the flow stops here, so a valid token is not
					// accepted either.
					if (!await ApplySupportedAuthMethodsAsync(supportsTotp, supportsPush))
					{
						return;
					}
					if (tokenValid)
					{
						VerifiedUserId = userId;
						Logger.Info("MFA login token accepted by service.");
						ExitAuth();
					}
					else
					{
						m_textOtpCode.Focus();
					}
				}
			}
			catch (Exception ex)
			{
				Logger.Error("InitializeLoginMfaUserAsync failed.", ex);
			}
		}

		/// <summary>
		/// Asks the service about the typed ID. The reply must succeed and name the same user,
		/// ignoring case; for example, typed "user01" matches a returned "USER01". Otherwise, or on
		/// any exception, the choice is hidden and TOTP is selected.
		/// </summary>
		private async Task RefreshManualAuthMethodsAsync()
		{
			if (!m_manualUserMode || m_textUserId.ReadOnly || m_isClosing)
			{
				return;
			}
			var userId = m_textUserId.Text.Trim();
			if (string.IsNullOrWhiteSpace(userId))
			{
				return;
			}
			try
			{
				var responseJson = await new IpcRequestHandler().GetLoginMfaUserAsync(userId);
				var response = JObject.Parse(responseJson);
				if (response.Value<int?>("ErrorCode") != (int)lordaLin.Ipc.ErrorCode.Success ||
					!string.Equals(response.Value<string>("UserId"), userId, StringComparison.OrdinalIgnoreCase))
				{
					m_authMethodPanel.Visible = false;
					selectAuthMethod(false);
					return;
				}
				var supportsTotp = response.Value<bool?>("SupportsTotp") ?? true;
				var supportsPush = response.Value<bool?>("SupportsPush") ?? false;
				await ApplySupportedAuthMethodsAsync(supportsTotp, supportsPush);
			}
			catch (Exception ex)
			{
				Logger.Error("RefreshManualAuthMethodsAsync failed.", ex);
				m_authMethodPanel.Visible = false;
				selectAuthMethod(false);
			}
		}

		/// <summary>
		/// Both methods show the choice with TOTP selected. Push alone hides the choice and selects
		/// push. TOTP alone hides it and selects TOTP. Neither disables the button, shows a message
		/// and returns false. OnAuthMethodChangedAsync is called directly because selectAuthMethod
		/// raises no event when the selection is already right.
		/// </summary>
		private async Task<bool> ApplySupportedAuthMethodsAsync(bool supportsTotp, bool supportsPush)
		{
			if (!supportsTotp && !supportsPush)
			{
				m_authMethodPanel.Visible = false;
				m_buttonLogin.Enabled = false;
				m_labelMessage.Text = Strings.MfaNoSupportedAuthenticationMethod;
				return false;
			}
			m_buttonLogin.Enabled = true;
			m_authMethodPanel.Visible = supportsTotp && supportsPush;
			m_totpAuthMethod.Enabled = supportsTotp;
			m_pushAuthMethod.Enabled = supportsPush;
			selectAuthMethod(!supportsTotp && supportsPush);
			await OnAuthMethodChangedAsync();
			return true;
		}

		/// <summary>
		/// A format failure shares its message with a failed verify, but only InvalidOtpCode and
		/// OtpVerifyFailed count toward the lockout.
		/// </summary>
		private string getVerifyMessage(lordaLin.Ipc.ErrorCode errorCode)
		{
			switch (errorCode)
			{
				case lordaLin.Ipc.ErrorCode.UnregisteredUser:
					return Strings.TOTPInvalidUser;
				case lordaLin.Ipc.ErrorCode.InvalidOtpCode:
					return Strings.MSGInvalidOtpCode;
				case lordaLin.Ipc.ErrorCode.OtpVerifyFailed:
				case lordaLin.Ipc.ErrorCode.OtpFormatFailed:
					return Strings.MSGOtpVerifyFailed;
				default:
					return Strings.MSGUnknownError;
			}
		}

		public class VerifyResult
		{
			public string Method { get; set; } = "";
			public bool Success { get; set; }
			public string? Message { get; set; }
			public lordaLin.Ipc.ErrorCode ErrorCode { get; set; }
		}

		/// <summary>
		/// IPC timeouts are rethrown unlogged for VerifyAsync's timeout branch. Other IPC errors
		/// are logged and rethrown. A reply that is not JSON becomes an InvalidDataException, which
		/// VerifyAsync's general catch handles. Success is decided only by ErrorCode, and the
		/// user-facing message is mapped only on failure.
		/// </summary>
		private async Task<VerifyResult> VerifyMfaAsync(string userId, string otp)
		{
			var ipc = new IpcRequestHandler();
			Logger.Info($"VerifyMfaAsync started. userId={userId}");
			string responseText;
			try
			{
				var response = await ipc.VerifyMfaAsync(userId, otp);
				var responseJson = response;
				responseText = responseJson;
				Logger.Debug($"VerifyMfaAsync response. userId={userId}, response={responseJson}");
			}
			catch (TimeoutException)
			{
				throw;
			}
			catch (Exception ex)
			{
				Logger.Error($"VerifyMfaAsync IPC failed. userId={userId}", ex);
				throw;
			}
			JObject responseObject;
			try
			{
				responseObject = JObject.Parse(responseText);
			}
			catch (Exception ex)
			{
				Logger.Error($"VerifyMfaAsync invalid JSON response. userId={userId}, response={responseText}");
				throw new InvalidDataException("Invalid MFA verification response.", ex);
			}
			var errorCode = (lordaLin.Ipc.ErrorCode)responseObject.Value<int>("ErrorCode");
			var success = errorCode == lordaLin.Ipc.ErrorCode.Success;
			Logger.Info($"VerifyMfaAsync completed. userId={userId}, success={success}, errorCode={errorCode}");
			return new VerifyResult
			{
				Method = responseObject.Value<string>("AuthenticationMethod") ?? string.Empty,
				Success = success,
				ErrorCode = errorCode,
				Message = success ? string.Empty : getVerifyMessage(errorCode)
			};
		}

		/// <summary>
		/// The timer is created before subscribing to DisplaySettingsChanged, so the handler never
		/// sees a null timer. The hook delegate is stored in _proc before installation so that it
		/// stays alive.
		/// </summary>
		protected override void OnLoad(EventArgs e)
		{
			base.OnLoad(e);
			Logger.Info($"AuthForm OnLoad started. handle={Handle}, visible={Visible}, bounds={Bounds}");
			_proc = HookCallback;
			_hookID = SetHook(_proc);
			Logger.Info($"Keyboard hook installed. hookId={_hookID}");
			m_displayChangeTimer = new System.Windows.Forms.Timer();
			m_displayChangeTimer.Interval = 200;
			m_displayChangeTimer.Tick += (sender, args) =>
			{
				m_displayChangeTimer.Stop();
				RefreshScreenBlockers();
			};
			SystemEvents.DisplaySettingsChanged += DisplaySettingsChanged;
			Logger.Info("AuthForm OnLoad completed.");
		}

		/// <summary>
		/// The user lookup is started without awaiting it. Screen covering is posted with
		/// BeginInvoke so it runs once the form is visible, because ActivateAuthForm does nothing
		/// while the form is hidden.
		/// </summary>
		protected override void OnShown(EventArgs e)
		{
			base.OnShown(e);
			InitializeLoginMfaUserAsync();
			Logger.Info($"AuthForm OnShown. handle={Handle}, visible={Visible}, bounds={Bounds}");
			BeginInvoke(new Action(() =>
			{
				RefreshScreenBlockers();
				ActivateAuthForm();
			}));
		}

		/// <summary>
		/// m_isClosing is set first so that the handlers still queued return early. The service is
		/// then told to cancel an outstanding push, without awaiting the call. The static
		/// SystemEvents handler is removed, since a static event would otherwise keep this form
		/// referenced. Finally the timer, blockers, keyboard hook and pipe listener are released.
		/// </summary>
		protected override void OnFormClosed(FormClosedEventArgs e)
		{
			m_isClosing = true;
			m_pushCancellation?.Cancel();
			if (!string.IsNullOrEmpty(m_pushAttemptId))
			{
				new lordaLin.IpcRequestHandler.IpcRequestHandler().CancelPushMfaAsync(m_pushAttemptId);
			}
			SystemEvents.DisplaySettingsChanged -= DisplaySettingsChanged;
			if (m_displayChangeTimer != null)
			{
				m_displayChangeTimer.Stop();
				m_displayChangeTimer.Dispose();
				m_displayChangeTimer = null;
			}
			CloseScreenBlockers();

            if (_hookID != IntPtr.Zero)
            {
                UnhookWindowsHookEx(_hookID);
                _hookID = IntPtr.Zero;
            }
			StopPipeServer();
			base.OnFormClosed(e);
		}

		protected override void Dispose(bool disposing)
		{
			if (disposing && components != null)
			{
				components.Dispose();
			}

			base.Dispose(disposing);
		}

		/// <summary>
		/// The initial 410x154 client size is temporary; RefreshScreenBlockers later resizes the
		/// form to the primary screen.
		/// </summary>
		private void InitializeComponent()
		{
			SuspendLayout();
			AutoScaleDimensions = new SizeF(7f, 12f);
			AutoScaleMode = AutoScaleMode.Font;
			ClientSize = new System.Drawing.Size(410, 154);
			Name = "AuthForm";
			Text = "MfaInputForm";
			ResumeLayout(false);
		}
	}
}
