/*
 * Loads localized text for event log messages, components, levels, options and states from a byte
 * file in the res folder beside the application. It XOR-decodes the file with a fixed key and
 * parses the JSON into five tables keyed by integer id. One lazily created instance holds these
 * tables and the current Language. Lookups find nothing until Initialize succeeds, and the
 * overloads without an out parameter then fall back to the enum name. Message text fills {0}, {1}
 * and so on from a parameter string made by MakeParams and split by SplitParams.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace lordaLin.EventLog
{
    /// <summary>
    /// One resource entry: numeric id, key, and Korean, English and Japanese text, each "" when
    /// absent from the JSON.
    /// </summary>
    public class EventLogResourceText
    {
        public int Id { get; set; }
        public string Key { get; set; } = "";
        public string Ko { get; set; } = "";
        public string En { get; set; } = "";
        public string Ja { get; set; } = "";
    }

    public sealed class EventLogResourceRepo
    {
        /// <summary>
        /// Lazy&lt;T&gt; in its default mode creates the single instance once, even with concurrent
        /// first access.
        /// </summary>
        private static readonly Lazy<EventLogResourceRepo> _instance = new Lazy<EventLogResourceRepo>(() => new EventLogResourceRepo());
        public static EventLogResourceRepo Instance => _instance.Value;

        /// <summary>
        /// Read by GetLanguageText on every lookup; defaults to English until changed.
        /// </summary>
        public EventLogLanguage Language { get; set; } = EventLogLanguage.En;

        public void SetLanguageFromCulture(CultureInfo culture)
        {
            // Only the two-letter code counts, so "ko" and "ko-KR" both select Korean; every other
            // culture selects English.
            switch (culture.TwoLetterISOLanguageName)
            {
                case "ko":
                    Language = EventLogLanguage.Ko;
                    break;
                case "ja":
                    Language = EventLogLanguage.Ja;
                    break;
                default:
                    Language = EventLogLanguage.En;
                    break;
            }
        }

        /// <summary>
        /// Filled by LoadSection on each Initialize, which clears a section's table before
        /// refilling it.
        /// </summary>
        private readonly Dictionary<int, EventLogResourceText> _messages = new Dictionary<int, EventLogResourceText>();
        private readonly Dictionary<int, EventLogResourceText> _components = new Dictionary<int, EventLogResourceText>();
        private readonly Dictionary<int, EventLogResourceText> _levels = new Dictionary<int, EventLogResourceText>();
        private readonly Dictionary<int, EventLogResourceText> _options = new Dictionary<int, EventLogResourceText>();
        private readonly Dictionary<int, EventLogResourceText> _states = new Dictionary<int, EventLogResourceText>();
        private static readonly byte[] XorKey = System.Text.Encoding.UTF8.GetBytes("이벤트로그키");
        private EventLogResourceRepo() { }
        /// <summary>
        /// Byte i is XORed with key byte i modulo the key length, so the key repeats: byte n, where
        /// n is the key length, uses key byte 0 again. Applying Xor twice restores the input, so
        /// the one method both encodes and decodes.
        /// </summary>
        public static byte[] Xor(byte[] data)
        {
            byte[] output = new byte[data.Length];
            for (int i = 0; i < data.Length; i++)
            {
                output[i] = (byte)(data[i] ^ XorKey[i % XorKey.Length]);
            }
            return output;
        }

        /// <summary>
        /// Returns false when the file is missing or any read, decode or parse step throws. If the
        /// text is not valid JSON, Parse fails before any table is cleared, so tables from an
        /// earlier load stay.
        /// </summary>
        public bool Initialize()
        {
            string path = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "res", "eventLog.resources.dat");
            try
            {
                if (!File.Exists(path)) return false;
                byte[] enc = File.ReadAllBytes(path);
                byte[] plain = Xor(enc);
                string json = System.Text.Encoding.UTF8.GetString(plain);

                JObject root = JObject.Parse(json);
                LoadSection(root, "messages", _messages);
                LoadSection(root, "components", _components);
                LoadSection(root, "levels", _levels);
                LoadSection(root, "options", _options);
                LoadSection(root, "states", _states);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// A missing or non-object section leaves the table empty. Entries with non-integer keys or
        /// non-object values are skipped, and missing language fields become "".
        /// </summary>
        private void LoadSection(JObject root, string sectionName, Dictionary<int, EventLogResourceText> target)
        {
            target.Clear();
            if (!(root[sectionName] is JObject section)) return;

            foreach (var prop in section)
            {
                if (int.TryParse(prop.Key, out int id))
                {
                    if (prop.Value is JObject obj)
                    {
                        target[id] = new EventLogResourceText
                        {
                            Id = id,
                            Key = obj.Value<string>("key") ?? "",
                            Ko = obj.Value<string>("ko") ?? "",
                            En = obj.Value<string>("en") ?? "",
                            Ja = obj.Value<string>("ja") ?? ""
                        };
                    }
                }
            }
        }

        /// <summary>
        /// On a miss, text stays "" and the result is false, so callers can choose their own
        /// fallback.
        /// </summary>
        private bool GetResourceText(Dictionary<int, EventLogResourceText> resources, int id, out string text)
        {
            text = "";
            if (!resources.TryGetValue(id, out EventLogResourceText res)) return false;
            text = GetLanguageText(res);
            return true;
        }

        public string GetMessageText(EventLogMessageId messageId, string paramsText)
        {
            // On a miss, returns the enum name.
            return GetMessageText((int)messageId, SplitParams(paramsText), out string text) ? text : messageId.ToString();
        }

        public bool GetMessageText(EventLogMessageId messageId, string paramsText, out string text)
        {
            int id = (int)messageId;
            return GetMessageText(id, SplitParams(paramsText), out text);
        }

        /// <summary>
        /// Blank arguments become "". "option:N" and "state:N", matched case-insensitively with an
        /// integer N, become that table's text, or "" if N has no entry. For example, "state:2"
        /// becomes the state 2 text. "option:x" or plain text is returned unchanged.
        /// </summary>
        private string ResolveMessageArg(string arg)
        {
            if (string.IsNullOrWhiteSpace(arg))
                return "";

            if (arg.StartsWith("option:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(arg.Substring("option:".Length), out int optionValue))
            {
                GetOptionText((EventLogOption)optionValue, out string optionText);
                return optionText;
            }

            if (arg.StartsWith("state:", StringComparison.OrdinalIgnoreCase)
                && int.TryParse(arg.Substring("state:".Length), out int stateValue))
            {
                GetStateText((EventLogState)stateValue, out string stateText);
                return stateText;
            }

            return arg;
        }

        /// <summary>
        /// Placeholders are replaced in index order on the growing text. A value that itself
        /// contains a later marker such as {1} is replaced in the next pass. Extra arguments are
        /// ignored, and markers with no argument remain literal.
        /// </summary>
        public bool GetMessageText(int messageId, string[] args, out string text)
        {
            text = "";
            if (!_messages.TryGetValue(messageId, out EventLogResourceText res)) return false;

            text = GetLanguageText(res);
            for (int i = 0; i < args.Length; i++)
                text = text.Replace("{" + i + "}", ResolveMessageArg(args[i]));
            return true;
        }

        public string GetComponentText(EventLogComponent component)
        {
            return GetComponentText(component, out string text) ? text : component.ToString();
        }

        public bool GetComponentText(EventLogComponent component, out string text)
        {
            return GetResourceText(_components, (int)component, out text);
        }

        public string GetLevelText(EventLogLevel level)
        {
            return GetLevelText(level, out string text) ? text : level.ToString();
        }

        public bool GetLevelText(EventLogLevel level, out string text)
        {
            return GetResourceText(_levels, (int)level, out text);
        }

        public bool GetOptionText(EventLogOption option, out string text)
        {
            return GetResourceText(_options, (int)option, out text);
        }

        public bool GetStateText(EventLogState state, out string text)
        {
            return GetResourceText(_states, (int)state, out text);
        }

        /// <summary>
        /// Korean is returned even when empty. Japanese falls back to English when empty, and every
        /// other language uses English.
        /// </summary>
        private string GetLanguageText(EventLogResourceText res)
        {
            if (Language == EventLogLanguage.Ko) return res.Ko;
            if (Language == EventLogLanguage.Ja && !string.IsNullOrEmpty(res.Ja)) return res.Ja;
            return res.En;
        }

        /// <summary>
        /// Null or empty input gives "[]"; otherwise a compact JSON array, e.g. ("a","b") gives
        /// ["a","b"].
        /// </summary>
        public static string MakeParams(params string[] args)
        {
            if (args == null || args.Length == 0)
                return "[]";

            return JArray.FromObject(args).ToString(Newtonsoft.Json.Formatting.None);
        }

        /// <summary>
        /// Empty input gives an empty array. Text starting with "[" after leading whitespace is
        /// parsed as JSON: strings are unwrapped, and other tokens become compact JSON, so 5 gives
        /// "5" and null gives "null". Invalid JSON returns the whole text as one argument, and any
        /// other text is split on '|'.
        /// </summary>
        public static string[] SplitParams(string paramsText)
        {
            if (string.IsNullOrEmpty(paramsText))
                return new string[0];

            if (paramsText.TrimStart().StartsWith("[", StringComparison.Ordinal))
            {
                try
                {
                    JArray arr = JArray.Parse(paramsText);
                    string[] result = new string[arr.Count];
                    for (int i = 0; i < arr.Count; i++)
                    {
                        result[i] = arr[i].Type == Newtonsoft.Json.Linq.JTokenType.String
                            ? (arr[i].Value<string>() ?? "")
                            : arr[i].ToString(Newtonsoft.Json.Formatting.None);
                    }
                    return result;
                }
                catch
                {
                    return new[] { paramsText };
                }
            }

            // Legacy fallback; JSON is now the canonical format.
            return paramsText.Split('|');
        }
    }
}
