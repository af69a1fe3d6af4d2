/*
 * Tests the telreRix tray against the product folder under CommonApplicationData: the tray menu
 * without a license, OptionReader saving, loading and settings access, and MfaRepo paging and
 * search over a prepared database. It also covers LicenseActivationService's one-request rule and
 * result codes. WithProductFile wraps each file-based test by saving the current file, removing
 * it, running the test on its path and then restoring it. The activation test uses no file but
 * depends on in-progress state that each request clears when it ends.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows.Forms;
using lordaLin.Resources;
using lordaLin.Ipc;
using telreRix;
using telreRix.Views;
using Xunit;

namespace Program.Tests
{
    /// <summary>
    /// OptionReader and MfaRepo fix their files under CommonApplicationData/FenteRix/SELTEZA Access;
    /// these tests put back whatever was there before.
    /// </summary>
    public class TrayTests
    {
        /// <summary>
        /// The fixed folder the product classes read, so tests work on that path rather than on a
        /// temp folder.
        /// </summary>
        private static readonly string ProductFolder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenteRix", "SELTEZA Access");

        internal static void WithProductFile(string name, Action<string> test)
        {
            Directory.CreateDirectory(ProductFolder);
            string path = Path.Combine(ProductFolder, name);
            // Keeps the current bytes, or null when there is no file, so the file can be put back
            // afterwards; File.Delete does nothing when the file is missing.
            byte[] saved = File.Exists(path) ? File.ReadAllBytes(path) : null;
            File.Delete(path);
            try
            {
                test(path);
            }
            finally
            {
                // A test may leave a directory at the file's path, which must be removed before
                // the file can be restored.
                if (Directory.Exists(path))
                {
                    Directory.Delete(path);
                }
                // Also removes any file whose name starts with the tested name, so files the test
                // created beside it do not remain.
                foreach (var file in Directory.GetFiles(ProductFolder, name + "*"))
                {
                    File.Delete(file);
                }
                if (saved != null)
                {
                    File.WriteAllBytes(path, saved);
                }
            }
        }

        [Fact]
        public void TrayWithoutLicenseOffersRegistrationAndDisablesTheLicensedEntries()
        {
            // With license.dat removed, the tray starts unlicensed.
            WithProductFile("license.dat", path =>
            {
                var tray = new MainTrayForm();
                // Local helper that reads private fields by name; renaming a field breaks the
                // lookup.
                T Field<T>(string name) => (T)typeof(MainTrayForm).GetField(name, BindingFlags.NonPublic | BindingFlags.Instance).GetValue(tray);
                try
                {
                    // The license item offers registration, while the MFA register, MFA delete and
                    // update items are disabled.
                    Assert.True(Field<ToolStripItem>("m_licenseMenuItem").Available);
                    Assert.Equal(Strings.LicRegisterLicense, Field<ToolStripItem>("m_licenseMenuItem").Text);
                    Assert.False(Field<ToolStripItem>("m_registerMfaItem").Enabled);
                    Assert.False(Field<ToolStripItem>("m_deleteMfaItem").Enabled);
                    Assert.False(Field<ToolStripItem>("m_updateItem").Enabled);
                }
                finally
                {
                    // The NotifyIcon is disposed explicitly, since a tray icon stays visible until
                    // its NotifyIcon is disposed.
                    Field<NotifyIcon>("trayIcon").Dispose();
                    tray.Dispose();
                }
            });
        }

        [Fact]
        public void OptionReaderSavesOptionsAndDecidesSettingsAccess()
        {
            WithProductFile("option.dat", path =>
            {
                // Without a file, TryLoad fails but still returns defaults with ProductEnabled
                // true, and settings access is refused.
                Assert.False(OptionReader.TryLoad(out OptionInfo option));
                Assert.True(option.ProductEnabled);
                Assert.False(OptionReader.IsSettingsAccessAllowed());

                // After a save with tray mode Disabled and the default settings mode, settings
                // access is allowed; saving HiddenAndLocked turns it off again.
                Assert.True(OptionReader.TrySave(new OptionInfo { AutoUpdateEnabled = false, TrayMode = TrayRunMode.Disabled }));
                Assert.True(OptionReader.TryLoad(out option));
                Assert.False(option.AutoUpdateEnabled);
                Assert.Equal(TrayRunMode.Disabled, option.TrayMode);
                Assert.True(OptionReader.IsSettingsAccessAllowed());

                Assert.True(OptionReader.TrySave(new OptionInfo { TraySettingsMode = TraySettingsAccessMode.HiddenAndLocked }));
                Assert.False(OptionReader.IsSettingsAccessAllowed());

                // A file that cannot be written is a failed save, not a silent success.
                File.Delete(path);
                Directory.CreateDirectory(path);
                Assert.False(OptionReader.TrySave(new OptionInfo()));
                Directory.Delete(path);

                // Plain text not in the saved format fails to load and leaves TraySettingsMode at
                // ALLOW.
                File.WriteAllText(path, "not protected");
                Assert.False(OptionReader.TryLoad(out option));
                Assert.Equal(TraySettingsAccessMode.ALLOW, option.TraySettingsMode);
            });
        }

        [Fact]
        public void MfaRepoPagesFiltersAndSearchesUsers()
        {
            WithProductFile(MfaRepo.MfaDbName, path =>
            {
                // Builds the two tables MfaRepo reads, directly in its database file.
                var db = new SqliteDB(path);
                Assert.True(db.ExecuteNonQuery(
                    "CREATE TABLE UserMfa (UserId TEXT PRIMARY KEY, Enabled INTEGER, CreatedAt TEXT);" +
                    "CREATE TABLE MfaUserAuthMethod (UserId TEXT, SupportsTotp INTEGER, SupportsPush INTEGER);"));
                // Five users are created: odd numbers are userN and even ones AdminN. Only user1
                // is disabled, and creation times rise by one day with the number.
                for (int i = 1; i <= 5; i++)
                {
                    Assert.True(db.ExecuteNonQuery("INSERT INTO UserMfa VALUES (@id, @enabled, @created);", new Dictionary<string, object>
                    {
                        ["@id"] = (i % 2 == 0 ? "Admin" : "user") + i,
                        ["@enabled"] = i == 1 ? 0 : 1,
                        ["@created"] = "2026-01-0" + i + "T00:00:00Z",
                    }));
                }
                // Only user5 gets an auth-method row; users without one read back as supporting
                // TOTP and not push.
                Assert.True(db.ExecuteNonQuery("INSERT INTO MfaUserAuthMethod VALUES ('user5', 0, 1);"));

                var repo = new MfaRepo();
                // Before Initialize, the repo returns no users.
                Assert.Empty(repo.GetUsers("", 1, 10));
                repo.Initialize();

                // Pages are newest first: page 1 of size 2 is user5 and Admin4, and page 3 holds
                // the remaining user1. Page 0 with size 0 returns all five.
                Assert.Equal(new[] { "user5", "Admin4" }, repo.GetUsers("", 1, 2).Select(u => u.UserId));
                Assert.Equal(new[] { "user1" }, repo.GetUsers(null, 3, 2).Select(u => u.UserId));
                Assert.Equal(5, repo.GetUsers("", 0, 0).Count);
                // The filter user matches user5, user3 and user1, so page 2 of size 2 is user1.
                // CountUsers gives 3 for that filter and 5 with null.
                Assert.Equal(new[] { "user1" }, repo.GetUsers("user", 2, 2).Select(u => u.UserId));
                Assert.Equal(3, repo.CountUsers("user"));
                Assert.Equal(5, repo.CountUsers(null));

                var user5 = repo.GetUsers("user5", 1, 10).Single();
                Assert.False(user5.SupportsTotp);
                Assert.True(user5.SupportsPush);
                // Search ignores case, so USER1 finds user1.
                var user1 = repo.SearchUsers("USER1").Single();
                Assert.False(user1.Enabled);
                Assert.True(user1.SupportsTotp);
                Assert.False(user1.SupportsPush);
                // CreatedAt comes back as the stored time, parsed by DateTime.Parse and shown as
                // yyyy-MM-dd HH:mm:ss.
                Assert.Equal(DateTime.Parse("2026-01-01T00:00:00Z").ToString("yyyy-MM-dd HH:mm:ss"), user1.CreatedAt);
                // SearchUsers returns Admin2 before Admin4, the reverse of GetUsers' newest-first
                // order.
                Assert.Equal(new[] { "Admin2", "Admin4" }, repo.SearchUsers("admin").Select(u => u.UserId));
            });
        }

        [Fact]
        public async Task LicenseActivationRunsOneRequestAtATimeAndReadsBothCodes()
        {
            // The first request waits on this source, so the activation stays in progress until
            // the source is completed.
            var pending = new TaskCompletionSource<string>();
            int requests = 0;
            Func<string, string, Task<string>> send = (email, key) => { requests++; return pending.Task; };

            var first = LicenseActivationService.ActivateAsync("a@b.c", "KEY", send);
            Assert.True(LicenseActivationService.IsInProgress);
            // A second call made during the first returns AlreadyInProgress at once, without
            // calling send again.
            var second = await LicenseActivationService.ActivateAsync("a@b.c", "KEY", send);
            Assert.True(second.AlreadyInProgress);
            Assert.False(second.Succeeded);
            Assert.Equal(1, requests);

            // ErrorCode 0 completes the first call as a success and clears the in-progress flag.
            pending.SetResult("{\"ErrorCode\":0}");
            var done = await first;
            Assert.True(done.Succeeded);
            Assert.False(LicenseActivationService.IsInProgress);

            // Both codes in the reply are read: ErrorCode into ErrorCode and ServerErrorCode into
            // LicenseErrorCode.
            var refused = await LicenseActivationService.ActivateAsync("a@b.c", "KEY",
                (email, key) => Task.FromResult("{\"ErrorCode\":3006,\"ServerErrorCode\":2006}"));
            Assert.False(refused.Succeeded);
            Assert.Equal(ErrorCode.ActivationFailed, refused.ErrorCode);
            Assert.Equal(LicenseErrorCode.ACTIVATION_FAILED, refused.ServerErrorCode);

            // A reply with no ErrorCode throws FormatException, and the in-progress flag is still
            // cleared afterwards.
            await Assert.ThrowsAsync<FormatException>(() => LicenseActivationService.ActivateAsync("a@b.c", "KEY",
                (email, key) => Task.FromResult("{\"ServerErrorCode\":0}")));
            Assert.False(LicenseActivationService.IsInProgress);
        }
    }
}
