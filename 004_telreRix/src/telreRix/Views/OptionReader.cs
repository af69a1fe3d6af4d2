/*
 * Loads and saves a small set of product and tray options as JSON, encrypted through CryptoHelper
 * into a fixed file under the machine-wide common application data folder. OptionInfo holds the
 * values and their defaults. TryLoad and TrySave build the same path, and IsSettingsAccessAllowed
 * reads the settings-access mode through TryLoad. Every failed load returns a fresh OptionInfo
 * with defaults, so callers can use the out value whatever the result.
 */
using System;
using System.IO;
using Newtonsoft.Json;
using lordaLin;
using lordaLin.CryptoHelper;
using lordaLin.Ipc;

namespace telreRix.Views
{
    public sealed class OptionInfo
    {
        public bool ProductEnabled { get; set; } = true;
        public bool AutoUpdateEnabled { get; set; } = true;
        public bool SelfProtectionEnabled { get; set; } = true;

        /// <summary>
        /// The JSON keys differ from the property names, so the stored file uses "TrayRunMode" and
        /// "TraySettingsAccessMode".
        /// </summary>
        [JsonProperty("TrayRunMode")]
        public TrayRunMode TrayMode { get; set; } = TrayRunMode.VISIBLE;

        [JsonProperty("TraySettingsAccessMode")]
        public TraySettingsAccessMode TraySettingsMode { get; set; } = TraySettingsAccessMode.ALLOW;
    }

    public static class OptionReader
    {
        private static readonly string optionFileName = "option.dat";

        public static bool TryLoad(out OptionInfo option)
        {
            option = new OptionInfo();
            try
            {
                string optionFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenteRix", "SELTEZA Access");
                string optionFilePath = Path.Combine(optionFolderPath, optionFileName);
                if (!File.Exists(optionFilePath))
                {
                    return false;
                }

                if (!CryptoHelper.TryLoad(optionFilePath, CryptoHelper.EncryptEntropyKey, out string json))
                {
                    return false;
                }

                // An empty decrypted payload still counts as a successful load and keeps the
                // defaults, and a JSON null literal also falls back to defaults.
                if (!string.IsNullOrEmpty(json))
                {
                    option = JsonConvert.DeserializeObject<OptionInfo>(json) ?? new OptionInfo();
                }

                return true;
            }
            catch
            {
                option = new OptionInfo();
                return false;
            }
        }

        public static bool TrySave(OptionInfo option)
        {
            try
            {
                string optionFolderPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "FenteRix", "SELTEZA Access");
                // The folder is created when absent, so a first save works; TryLoad never creates
                // it.
                Directory.CreateDirectory(optionFolderPath);

                string optionFilePath = Path.Combine(optionFolderPath, optionFileName);
                string json = JsonConvert.SerializeObject(option, Formatting.Indented);
                return CryptoHelper.TrySave(optionFilePath, json, CryptoHelper.EncryptEntropyKey);
            }
            catch (Exception ex)
            {
                Logger.Error("Option save failed. Error={0}", ex.Message);
                return false;
            }
        }
        public static bool IsSettingsAccessAllowed()
        {
            // A missing or unreadable file gives false here, even though a default OptionInfo
            // would allow access.
            return TryLoad(out OptionInfo option) && option.TraySettingsMode == TraySettingsAccessMode.ALLOW;
        }
    }
}
