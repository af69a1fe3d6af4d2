/*
 * Reads a language code from an environment variable. When it is one of the three listed codes, it
 * applies that culture to the current thread, to threads created later, to resource strings and to
 * event log resources. Shortcut numbers 1 to 3 pick from the same list.
 */
using lordaLin.EventLog;
using lordaLin.Resources;
using System;
using System.Globalization;
using System.Threading;

namespace lordaLin
{
    /// <summary>
    /// UI language override read from an environment variable. The variable
    /// must be set on the process that reads it; absent, ApplyFromEnvironment does nothing.
    /// </summary>
    public static class BvtUiCulture
    {
        public const string EnvironmentVariable = "SELTEZA_BVT_UI_LANGUAGE";
        private static readonly string[] SupportedLanguages = { "ko", "en", "ja" };
        /// <summary>
        /// Returns a copy so callers cannot change the shared array.
        /// </summary>
        public static string[] Languages => (string[])SupportedLanguages.Clone();

        public static bool IsSupported(string language)
        {
            // Matching is exact and case-sensitive: "EN" or "en-US" gives false, as does null.
            return Array.IndexOf(SupportedLanguages, language) >= 0;
        }

        public static bool IsEnabled => IsSupported(
            Environment.GetEnvironmentVariable(EnvironmentVariable));

        public static string LanguageForShortcut(int number)
        {
            // Example: 2 gives "en"; 0 or 4 gives null.
            return number >= 1 && number <= SupportedLanguages.Length ? SupportedLanguages[number - 1] : null;
        }

        public static void ApplyFromEnvironment()
        {
            string language = Environment.GetEnvironmentVariable(EnvironmentVariable);
            if (!IsSupported(language))
            {
                return;
            }

            var culture = CultureInfo.GetCultureInfo(language);
            Thread.CurrentThread.CurrentUICulture = culture;
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            Strings.Culture = culture;
            EventLogResourceRepo.Instance.SetLanguageFromCulture(culture);
        }
    }
}
