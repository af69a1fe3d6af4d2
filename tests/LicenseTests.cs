using System;
using lordaLin.CryptoHelper;
using lordaLin.Ipc;
using lordaLin.Resources;
using Xunit;

namespace Program.Tests
{
    public class LicenseTests
    {
        internal static string Features(string overrides = "") =>
            "{\"ErrorCode\":0,\"schema_version\":1,\"Standalone\":true,\"MfaAllowed\":true,\"RacAllowed\":false," +
            "\"RacRegistered\":true,\"RacVerified\":true,\"RacRemovalPending\":false" + overrides + "}";

        [Fact]
        public void CryptoHelperReadsBackOnlyWithTheSameEntropy()
        {
            using (var dir = new TempDir())
            {
                string path = dir.File("sub/license.dat");
                Assert.True(CryptoHelper.TrySave(path, "{\"a\":1}", CryptoHelper.EncryptEntropyKey));
                Assert.True(CryptoHelper.TryLoad(path, CryptoHelper.EncryptEntropyKey, out string json));
                Assert.Equal("{\"a\":1}", json);
                Assert.False(CryptoHelper.TryLoad(path, new byte[] { 1, 2, 3 }, out json));
                Assert.Equal("", json);
                Assert.False(CryptoHelper.TryLoad(dir.File("missing.dat"), CryptoHelper.EncryptEntropyKey, out json));
            }
        }

        [Fact]
        public void LicenseInputNormalizesEmailAndRoutesKeys()
        {
            Assert.Equal("user@example.com", LicenseInput.NormalizeEmail("\u3000ｕｓｅｒ＠example.com "));
            Assert.True(LicenseInput.HasFullWidth("ABC\uFFE5"));
            Assert.False(LicenseInput.HasFullWidth(null));
            var error = Assert.Throws<ArgumentException>(() => LicenseInput.CreateActivationRequest("a@b.c", "ＡＢＣ-1"));
            Assert.Equal(Strings.LicenseHalfWidthRequired, error.Message);

            var request = Assert.IsType<LicenseActivateRequest>(LicenseInput.CreateActivationRequest("ａ@b.c", " KEY-1 "));
            Assert.Equal(11, request.Command);
            Assert.Equal("KEY-1", request.LicenseKey);
            Assert.Equal("a@b.c", request.Email);
            var addon = Newtonsoft.Json.Linq.JObject.FromObject(LicenseInput.CreateActivationRequest("a@b.c", "RAC-1"));
            Assert.Equal(51, (int)addon["Command"]);
            Assert.Equal("RAC-1", (string)addon["ActivationCode"]);
        }

        [Fact]
        public void LicenseFeatureStatusParseRequiresSuccessAndEveryFlag()
        {
            var status = LicenseFeatureStatus.Parse(Features(",\"Managed\":\"yes\",\"RacLicenseType\":2,\"RacMaxMachines\":\"5\""));
            Assert.True(status.Standalone);
            Assert.True(status.CommonAllowed);
            Assert.False(status.Managed);
            Assert.Equal(2, status.RacLicenseType);
            Assert.Equal(0, status.RacMaxMachines);

            Assert.Throws<FormatException>(() => LicenseFeatureStatus.Parse(Features().Replace("\"ErrorCode\":0", "\"ErrorCode\":3008")));
            Assert.Throws<FormatException>(() => LicenseFeatureStatus.Parse(Features().Replace("\"schema_version\":1", "\"schema_version\":0")));
            Assert.Throws<FormatException>(() => LicenseFeatureStatus.Parse(Features().Replace("\"RacVerified\":true", "\"RacVerified\":1")));
        }

        [Fact]
        public void ProductLicensePresentationShowsTheRacStateInPriorityOrder()
        {
            Assert.Equal(Strings.LicenseNotRegistered, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(
                Features(",\"RacRemovalPending\":true").Replace("\"RacRegistered\":true", "\"RacRegistered\":false"))));
            Assert.Equal(Strings.LicenseRemovalPending, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(
                Features().Replace("\"RacRemovalPending\":false", "\"RacRemovalPending\":true"))));
            Assert.Equal("Inactive", ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(Features(",\"RacStatus\":5"))));
            Assert.Equal(Strings.LicenseStateRevoked, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(Features(",\"RacStatus\":4"))));
            Assert.Equal(Strings.LicenseStateExpired, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(Features(",\"RacStatus\":2"))));
            Assert.Equal(Strings.LicenseVerificationPending, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(
                Features(",\"RacStatus\":2").Replace("\"RacVerified\":true", "\"RacVerified\":false"))));
            Assert.Equal(Strings.LicenseStateActivated, ProductLicensePresentation.FormatRacState(LicenseFeatureStatus.Parse(
                Features().Replace("\"RacAllowed\":false", "\"RacAllowed\":true"))));

            Assert.Equal("-", ProductLicensePresentation.FormatAllowedUsers("MFAID", 10, 0));
            Assert.Equal("10", ProductLicensePresentation.FormatAllowedUsers(null, 10, 0));
            Assert.True(ProductLicensePresentation.NeedsRegistration("Standalone", 1, 0));
            Assert.False(ProductLicensePresentation.NeedsRegistration("standalone", 2, 0));
            Assert.False(ProductLicensePresentation.NeedsRegistration("cloud", 1, 0));
        }

        [Fact]
        public void TrayLicenseMenuPolicyEnablesItemsFromRegistrationAndFeatures()
        {
            var none = TrayLicenseMenuPolicy.Resolve(false, null, true);
            Assert.False(none.HasRegistration || none.MfaEnabled || none.UpdateEnabled || none.SettingsEnabled);
            Assert.True(TrayLicenseMenuPolicy.Resolve(false, null, true, settingsPreview: true).SettingsEnabled);

            var registered = TrayLicenseMenuPolicy.Resolve(true, null, true);
            Assert.True(registered.MfaEnabled && registered.UpdateEnabled && registered.SettingsEnabled);
            Assert.False(TrayLicenseMenuPolicy.Resolve(true, null, false).MfaEnabled);
            var dialog = TrayLicenseMenuPolicy.Resolve(true, null, true, dialogOpen: true);
            Assert.False(dialog.MfaEnabled || dialog.UpdateEnabled || dialog.SettingsEnabled);

            // A RAC registration alone counts, and the features decide MFA and Update.
            var racOnly = TrayLicenseMenuPolicy.Resolve(false, LicenseFeatureStatus.Parse(
                Features().Replace("\"MfaAllowed\":true", "\"MfaAllowed\":false")), true);
            Assert.True(racOnly.HasRegistration);
            Assert.False(racOnly.MfaEnabled);
            Assert.False(racOnly.UpdateEnabled);
        }
    }
}
