/*
 * Chooses the interface language and returns each UI string in it. Russian and English come
 * straight from T's two arguments. The Chinese variants look up the English string in a JSON table
 * read from an embedded resource, loaded once per language and cached, and fall back to English.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace BingBongHelper
{
    // Interface text of the helper: Russian or English, other languages read from Lang/*.json embedded into the exe.
    // One line: Text.T("по-русски", "in English").
    // A string that is not in the table yet is English in every other language.
    internal static class Text
    {
        /// <summary>
        /// Follows the system culture until Use is called.
        /// </summary>
        public static string Language { get; private set; } = SystemLanguage;

        /// <summary>
        /// "ru" stays Russian. Chinese splits by script tag or region: "zh-TW" or "zh-Hant-…" gives
        /// zh-hant, "zh-CN" gives zh-hans. Every other culture gives "en".
        /// </summary>
        private static string SystemLanguage
        {
            get
            {
                CultureInfo culture = CultureInfo.CurrentUICulture;
                if (culture.TwoLetterISOLanguageName == "ru")
                    return "ru";
                if (culture.TwoLetterISOLanguageName == "zh")
                {
                    string name = culture.Name;
                    bool traditional = name.Contains("Hant") || name.EndsWith("-TW") || name.EndsWith("-HK") || name.EndsWith("-MO");
                    return traditional ? "zh-hant" : "zh-hans";
                }
                return "en";
            }
        }

        // The UI face that draws each writing system: Segoe UI has no Chinese.
        public static string FontName => Language switch
        {
            "zh-hans" => "Microsoft YaHei UI",
            "zh-hant" => "Microsoft JhengHei UI",
            _ => "Segoe UI",
        };

        /// <summary>
        /// Any value other than the four known codes, including null, falls back to the system
        /// language rather than to English.
        /// </summary>
        public static void Use(string language) =>
            Language = language == "ru" || language == "en" || language == "zh-hans" || language == "zh-hant" ? language : SystemLanguage;

        public static string T(string russian, string english)
        {
            switch (Language)
            {
                case "ru": return russian;
                case "en": return english;
                // Reached only for the Chinese codes; the English argument serves as the lookup
                // key.
                default: return Table(Language).TryGetValue(english, out string translation) ? translation : english;
            }
        }

        private static readonly Dictionary<string, Dictionary<string, string>> s_tables = new();

        /// <summary>
        /// A missing, unreadable or null-deserialising resource still caches an empty table, so
        /// later lookups return English without retrying.
        /// </summary>
        private static Dictionary<string, string> Table(string language)
        {
            if (s_tables.TryGetValue(language, out Dictionary<string, string> table))
                return table;
            table = new Dictionary<string, string>(StringComparer.Ordinal);
            try
            {
                using Stream stream = typeof(Text).Assembly.GetManifestResourceStream("Lang." + language + ".json");
                if (stream != null)
                    using (StreamReader reader = new StreamReader(stream, Encoding.UTF8))
                        table = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd()) ?? table;
            }
            catch (Exception) { }
            s_tables[language] = table;
            return table;
        }
    }
}
