using BepInEx;
using Newtonsoft.Json;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;

namespace BingBongAI
{
    /// Localised strings for BingBongAI. English and any other bundled
    /// tongues are embedded resources; further translations are read from
    /// <code>.json files in the Lang folder beside this dll. Missing keys
    /// fall back to English, then to the key name itself. Plurals use one
    /// string with the forms separated by |.
    internal static class Lang
    {
        public const string Auto = "auto";

        /// What missing keys fall back to.
        private const string Fallback = "en";

        private static Dictionary<string, Dictionary<string, string>> s_tables;

        /// Every tongue with a table, English first and the rest in ordinal
        /// order.
        public static IReadOnlyList<string> Available
        {
            get
            {
                var codes = Tables.Keys.ToList();
                // Fallback sorts before every other code. The rest are in ordinal order.
                codes.Sort((a, b) => a == Fallback ? -1 : b == Fallback ? 1 : string.CompareOrdinal(a, b));
                return codes;
            }
        }

        /// Plugin.Language.Value, unless that is "auto" or names a tongue
        /// with no table; then the game's own tongue, or English when that
        /// has no table either.
        public static string Current
        {
            get
            {
                string pinned = Plugin.Language.Value.Trim().ToLowerInvariant();
                // A pinned code with no table is treated like "auto", so a typo in the config
                // never blanks the text.
                if (pinned != Auto && Tables.ContainsKey(pinned))
                {
                    return pinned;
                }
                string game = FromGame();
                return Tables.ContainsKey(game) ? game : Fallback;
            }
        }

        /// Whether the config defers to the game's own tongue.
        public static bool IsAuto => Plugin.Language.Value.Trim().ToLowerInvariant() == Auto;

        /// A tongue's name in itself, taken from the "_language" line of its
        /// own table; the code when there is none.
        public static string NativeName(string code) =>
            Tables.TryGetValue(code, out Dictionary<string, string> t) && t.TryGetValue("_language", out string n) ? n : code;

        /// A translated line, with each {name} replaced by its value.
        public static string Get(string key, params (string, object)[] args) => Format(Lookup(key), args);

        /// A count beside its noun. From a thousand up the count is shortened
        /// and takes the last form; strings with three forms below that pick
        /// one, few or many by the last digits, the rest one or other.
        public static string Count(long n, string key)
        {
            string[] forms = Get(key).Split('|');
            int form;
            if (n >= 1000)
            {
                // From a thousand up Short prints a shortened number such as "1.5", which only the
                // last form fits, so the index is 2 and is clamped below for two-form strings.
                form = 2;
            }
            else if (forms.Length < 3)
            {
                form = n == 1 ? 0 : 1;
            }
            else
            {
                long lastDigit = n % 10;
                long lastTwo = n % 100;
                // Picks one, few or many by the last digits: 21 gives 0, 23 gives 1, 12 to 14 give
                // 2, and 11 gives 2 because lastTwo is 11.
                form = lastDigit == 1 && lastTwo != 11 ? 0
                    : lastDigit >= 2 && lastDigit <= 4 && (lastTwo < 12 || lastTwo > 14) ? 1
                    : 2;
            }
            // Min keeps the index inside the array when a string has fewer forms than the rule
            // picked, for example one form with no | gives index 0.
            return Short(n) + " " + forms[Math.Min(form, forms.Length - 1)];
        }

        /// A count as text: whole below a thousand, otherwise in thousands or
        /// millions through number.thousands / number.millions, with one
        /// decimal except between a hundred thousand and a million.
        public static string Short(long n)
        {
            if (n < 1000)
            {
                return n.ToString(CultureInfo.InvariantCulture);
            }

            bool millions = n >= 1_000_000;
            double value = n / (millions ? 1e6 : 1e3);
            // Between 100,000 and 999,999 the thousands are rounded to whole numbers, so 123,456
            // gives "123"; otherwise one decimal, so 1,500 gives "1.5" and 2,000,000 gives "2".
            string number = value.ToString(n >= 100_000 && !millions ? "0" : "0.#", CultureInfo.InvariantCulture)
                .Replace(".", Get("number.decimal_point"));
            return Get(millions ? "number.millions" : "number.thousands", ("n", number));
        }

        /// A line by key, or null when neither this tongue nor English carries
        /// it.
        public static string Find(string key)
        {
            // Tries the current tongue, then English; null only when both lack the key or hold it
            // empty.
            return TryLookup(Current, key, out string text) || TryLookup(Fallback, key, out text) ? text : null;
        }

        private static string Lookup(string key) => Find(key) ?? key;

        private static bool TryLookup(string language, string key, out string text)
        {
            // The out value must be set before returning false, even when the table lookup fails.
            text = "";
            return Tables.TryGetValue(language, out Dictionary<string, string> t)
                && t.TryGetValue(key, out text) && !string.IsNullOrEmpty(text);
        }

        private static string Format(string text, (string, object)[] args)
        {
            foreach ((string name, object value) in args)
            {
                // A null value becomes an empty string. Placeholders with no matching argument
                // stay as written.
                text = text.Replace("{" + name + "}", value?.ToString() ?? "");
            }

            return text;
        }

        /// The game's current language as a code.
        private static string FromGame()
        {
            return CodeFor(LocalizedText.CURRENT_LANGUAGE);
        }

        /// The table code for one of the game's languages.
        internal static string CodeFor(LocalizedText.Language language)
        {
            switch (language)
            {
                case LocalizedText.Language.English:    return "en";
                case LocalizedText.Language.French:     return "fr";
                case LocalizedText.Language.Italian:    return "it";
                case LocalizedText.Language.German:     return "de";
                case LocalizedText.Language.SpanishSp:  return "es";
                case LocalizedText.Language.SpanishLa:  return "es-419";
                case LocalizedText.Language.PortBr:     return "pt-br";
                case LocalizedText.Language.Russian:    return "ru";
                case LocalizedText.Language.Ukrainian:  return "uk";
                case LocalizedText.Language.Chinese:    return "zh-hans";
                case LocalizedText.Language.ChineseTrad:return "zh-hant";
                case LocalizedText.Language.Japanese:   return "ja";
                case LocalizedText.Language.Korean:     return "ko";
                case LocalizedText.Language.Polish:     return "pl";
                case LocalizedText.Language.Turkish:    return "tr";
                default:                                return Fallback;
            }
        }

        /// <summary>
        /// Built once on first use and cached. Files added to the Lang folder later are not read.
        /// </summary>
        private static Dictionary<string, Dictionary<string, string>> Tables => s_tables ?? (s_tables = LoadTables());

        /// Embedded Lang.<code>.json resources first, then every .json file in
        /// the Lang folder beside this dll, whose lines override them.
        private static Dictionary<string, Dictionary<string, string>> LoadTables()
        {
            // Codes are compared ignoring case, so "PT-BR.json" and "pt-br.json" fill one table.
            var tables = new Dictionary<string, Dictionary<string, string>>(StringComparer.OrdinalIgnoreCase);
            Assembly asm = Assembly.GetExecutingAssembly();
            foreach (string resource in asm.GetManifestResourceNames())
            {
                if (resource.StartsWith("Lang.", StringComparison.Ordinal) && resource.EndsWith(".json", StringComparison.Ordinal))
                {
                    // Strips the 5-character "Lang." prefix and the 5-character ".json" suffix, so
                    // "Lang.pt-br.json" gives "pt-br"; the code is lower-cased to match the keys
                    // CodeFor returns.
                    string code = resource.Substring(5, resource.Length - 5 - 5).ToLowerInvariant();
                    using Stream stream = asm.GetManifestResourceStream(resource);
                    using var reader = new StreamReader(stream);
                    Merge(tables, code, reader.ReadToEnd(), resource);
                }
            }

            string dir = Path.Combine(Path.GetDirectoryName(asm.Location) ?? "", "Lang");
            if (Directory.Exists(dir))
            {
                foreach (string file in Directory.GetFiles(dir, "*.json"))
                {
                    // Runs after the embedded resources, so a file's lines replace bundled lines
                    // of the same key. A file whose name matches a bundled table only adds or
                    // overrides keys; the other keys stay.
                    Merge(tables, Path.GetFileNameWithoutExtension(file).ToLowerInvariant(), File.ReadAllText(file), file);
                }
            }

            Plugin.Log.LogInfo("Languages: " + string.Join(", ", tables.Keys));
            return tables;
        }

        private static void Merge(Dictionary<string, Dictionary<string, string>> tables, string code, string json, string source)
        {
            try
            {
                // A JSON null yields an empty table, so the code still gets listed.
                var strings = JsonConvert.DeserializeObject<Dictionary<string, string>>(json) ?? new Dictionary<string, string>();
                if (!tables.TryGetValue(code, out Dictionary<string, string> existing))
                {
                    tables[code] = existing = new Dictionary<string, string>();
                }
                foreach (KeyValuePair<string, string> kv in strings)
                {
                    existing[kv.Key] = kv.Value;
                }
            }
            catch (Exception ex)
            {
                Plugin.Log.LogError("Could not read translation " + source + ": " + ex.Message);
            }
        }

        public static void CycleOverride()
        {
            string[] codes = new[] {Auto}.Concat(Available).ToArray();
            string current = Plugin.Language.Value.Trim().ToLowerInvariant();
            // A code with no table gives -1, so the cycle starts again from "auto".
            int index = Array.IndexOf(codes, current);
            Plugin.Language.Value = codes[(index + 1) % codes.Length];
        }

        public static string MenuLanguageLabel()
        {
            string shown = NativeName(Current);
            return Get("settings.language", ("lang", IsAuto ? Get("settings.language_auto", ("lang", shown)) : shown));
        }
    }
}
