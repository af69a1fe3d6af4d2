/*
 * Exercises sign-in pieces from syneTo and lordaLin: the AuthForm's one-time-code box, the Strings
 * resource properties, TotpAttemptLimiter, BvtUiCulture and ScreenBlockerForm. Private UI members
 * are reached by reflection, so renaming m_textOtpCode or changing how TextBox handles WndProc
 * breaks these tests. The culture test changes process-wide settings, and its finally block resets
 * each of them.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using lordaLin;
using lordaLin.EventLog;
using lordaLin.Resources;
using lordaLin.Security;
using syneTo;
using Xunit;

namespace Program.Tests
{
    public class LoginTests
    {
        /// <summary>
        /// Subclass that exposes ScreenBlockerForm's protected mouse-down handler so a test can
        /// simulate a click on the blocker.
        /// </summary>
        private sealed class ClickableBlocker : ScreenBlockerForm
        {
            public ClickableBlocker(Action activate) : base(activate) { }
            /// <summary>
            /// Simulates a single left click at client point (5, 5).
            /// </summary>
            public void ClickBlocker() => OnMouseDown(new MouseEventArgs(MouseButtons.Left, 1, 5, 5, 0));
        }

        [Fact]
        public void AuthFormOtpBoxKeepsOnlyTypedDigits()
        {
            // syneTo's Program.Main only logs UI-thread exceptions, such as the keyboard hook that cannot be set here.
            ThreadExceptionEventHandler keepRunning = (s, e) => { };
            Application.ThreadException += keepRunning;
            int sessionId = System.Diagnostics.Process.GetCurrentProcess().SessionId;
            // The pipe name and the session context both come from the session of the test
            // process.
            var form = new AuthForm(Globals.GetMFAAuthPipeName(sessionId), new AuthSessionContext { SessionId = sessionId });
            try
            {
                form.Show();
                // Reads the private box by field name; the cast fails if the field is renamed or
                // changes type.
                var otpBox = (TextBox)typeof(AuthForm).GetField("m_textOtpCode", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(form);
                // Each key press reaches the box as the WM_CHAR message that typing sends it.
                var wndProc = typeof(TextBox).GetMethod("WndProc", BindingFlags.NonPublic | BindingFlags.Instance);
                foreach (char key in "a1b2")
                {
                    // Feeding a, 1, b and 2 in turn, the box drops each letter and keeps each
                    // digit, leaving 12.
                    wndProc.Invoke(otpBox, new object[] { Message.Create(otpBox.Handle, 0x0102, (IntPtr)key, IntPtr.Zero) });
                }
                Assert.Equal("12", otpBox.Text);
            }
            finally
            {
                form.Close();
                // Removing the handler keeps the static Application.ThreadException event from
                // carrying it into later tests.
                Application.ThreadException -= keepRunning;
            }
        }

        [Fact]
        public void EveryStringResolvesFromTheEmbeddedResource()
        {
            // Every public static string property must return non-empty text, and the property
            // name is the assertion message, so a failure names the missing resource.
            var properties = typeof(Strings).GetProperties(BindingFlags.Public | BindingFlags.Static).Where(p => p.PropertyType == typeof(string));
            foreach (var property in properties)
            {
                Assert.False(string.IsNullOrEmpty((string)property.GetValue(null)), property.Name);
            }
            // The formatted message must contain all three arguments, so the resource text needs a
            // placeholder for each of them.
            string message = string.Format(Strings.MfaTotpFailureWithAttempts, "bad code", 2, 3);
            Assert.Contains("bad code", message);
            Assert.Contains("2", message);
            Assert.Contains("3", message);
        }

        [Fact]
        public void TotpAttemptLimiterLocksAtTheMaximumAndResets()
        {
            // With a maximum of 3, the first two failures return false and the third returns true
            // as the limiter locks. A fourth failure still returns true while FailedAttempts stays
            // at 3.
            var limiter = new TotpAttemptLimiter(3);
            Assert.False(limiter.RecordFailure());
            Assert.False(limiter.RecordFailure());
            Assert.True(limiter.RecordFailure());
            Assert.True(limiter.RecordFailure());
            Assert.Equal(3, limiter.FailedAttempts);
            limiter.Reset();
            Assert.False(limiter.IsLocked);
        }

        [Fact]
        public void BvtUiCultureAppliesOnlyASupportedLanguage()
        {
            try
            {
                // A value of EN is not applied and leaves Strings.Culture null.
                Environment.SetEnvironmentVariable(BvtUiCulture.EnvironmentVariable, "EN");
                BvtUiCulture.ApplyFromEnvironment();
                Assert.Null(Strings.Culture);

                Environment.SetEnvironmentVariable(BvtUiCulture.EnvironmentVariable, "ja");
                Assert.True(BvtUiCulture.IsEnabled);
                // A supported value sets the resource culture, the default UI culture for new
                // threads and the event-log language together.
                BvtUiCulture.ApplyFromEnvironment();
                Assert.Equal("ja", Strings.Culture.Name);
                Assert.Equal("ja", CultureInfo.DefaultThreadCurrentUICulture.Name);
                Assert.Equal(EventLogLanguage.Ja, EventLogResourceRepo.Instance.Language);
                // Shortcut 1 maps to ko, and shortcut 4 has no language.
                Assert.Equal("ko", BvtUiCulture.LanguageForShortcut(1));
                Assert.Null(BvtUiCulture.LanguageForShortcut(4));
            }
            finally
            {
                // Each process-wide setting the test changed is reset to null or En, so later
                // tests do not inherit ja.
                Environment.SetEnvironmentVariable(BvtUiCulture.EnvironmentVariable, null);
                Strings.Culture = null;
                CultureInfo.DefaultThreadCurrentUICulture = null;
                EventLogResourceRepo.Instance.Language = EventLogLanguage.En;
            }
        }

        [Fact]
        public void ScreenBlockerCoversItsScreenAndClosesOnlyThroughCloseBlocker()
        {
            int activations = 0;
            var blocker = new ClickableBlocker(() => activations++);
            blocker.SetScreen(Screen.PrimaryScreen);
            Assert.Equal(Screen.PrimaryScreen.Bounds, blocker.Bounds);
            Assert.True(blocker.TopMost);
            Assert.False(blocker.ShowInTaskbar);
            blocker.Show();
            // Counting restarts after Show so that only the click's call to the activate callback
            // is measured.
            activations = 0;
            blocker.ClickBlocker();
            Assert.Equal(1, activations);

            // A plain Close leaves the blocker undisposed; only CloseBlocker disposes it.
            blocker.Close();
            Assert.False(blocker.IsDisposed);
            blocker.CloseBlocker();
            Assert.True(blocker.IsDisposed);
        }
    }
}
