using System;
using System.Collections.Generic;
using System.Linq;

namespace BingBongAI.Brain;

/// <summary>a language Bing Bong speaks in: its code, how the game names it, and
/// its own name for itself</summary>
internal static class SpeechLanguage
{
    /// <summary>
    /// Each code appears once; Current, IsAuto, Game and NativeName all find an entry by matching
    /// its code exactly and in lower case.
    /// </summary>
    public readonly static (string Code, LocalizedText.Language Game, string Native)[] All =
    [
        ("en",      LocalizedText.Language.English,    "English"),
        ("fr",      LocalizedText.Language.French,     "Français"),
        ("it",      LocalizedText.Language.Italian,    "Italiano"),
        ("de",      LocalizedText.Language.German,     "Deutsch"),
        ("es",      LocalizedText.Language.SpanishSp,  "Español (España)"),
        ("es-419",  LocalizedText.Language.SpanishLa,  "Español (Latinoamérica)"),
        ("pt-br",   LocalizedText.Language.PortBr,     "Português (Brasil)"),
        ("ru",      LocalizedText.Language.Russian,    "Русский"),
        ("uk",      LocalizedText.Language.Ukrainian,  "Українська"),
        ("zh-hans", LocalizedText.Language.Chinese,    "简体中文"),
        ("zh-hant", LocalizedText.Language.ChineseTrad,"繁體中文"),
        ("ja",      LocalizedText.Language.Japanese,   "日本語"),
        ("ko",      LocalizedText.Language.Korean,     "한국어"),
        ("pl",      LocalizedText.Language.Polish,     "Polski"),
        ("tr",      LocalizedText.Language.Turkish,    "Türkçe"),
    ];

    /// <summary>
    /// Not a code in All, so a config of "auto" (or any unknown value) falls through to the game's
    /// own language.
    /// </summary>
    public const string Auto = "auto";

    /// <summary>The code in use right now: the config's, or — under Auto — the game's.</summary>
    public static string Current
    {
        get
        {
            // Trimmed and lowered so that " FR " in the config still matches "fr".
            var chosen = Plugin.BingBongLanguage.Value.Trim().ToLowerInvariant();
            // A config value that is no listed code hands the choice to the game, e.g. "auto"
            // while the game runs in German gives Lang.CodeFor(German).
            return All.Any(l => l.Code == chosen) ? chosen : Lang.CodeFor(LocalizedText.CURRENT_LANGUAGE);
        }
    }

    /// <summary>Whether Bing Bong speaks in the game's language rather than one of its own.</summary>
    public static bool IsAuto => !All.Any(l => l.Code == Plugin.BingBongLanguage.Value.Trim().ToLowerInvariant());

    /// <summary>
    /// The game's language that matches Current, or English when Current is a code that All does
    /// not list.
    /// </summary>
    public static LocalizedText.Language Game
    {
        // A tuple default has a null Code, which is how a failed lookup is told apart from a real
        // entry.
        get { var code = Current; return All.FirstOrDefault(l => l.Code == code).Code is null ? LocalizedText.Language.English : All.First(l => l.Code == code).Game; }
    }

    /// <summary>
    /// An unknown code is returned as it stands, so callers always get some text to show.
    /// </summary>
    public static string NativeName(string code)
        => All.FirstOrDefault(l => l.Code == code) is { Code: not null } l ? l.Native : code;

    /// <summary>Appended to the scene prompt, so a thing it reads in another language — a
    /// journal entry, a view of the screen — does not turn its reply into that language.</summary>
    public static string AnswerInItself(string code) => s_answerIn.TryGetValue(code, out var rule) ? rule : "";

    /// <summary>
    /// Keys must match the codes in All; a code missing here makes AnswerInItself give "" and the
    /// prompt then carries no language rule.
    /// </summary>
    private readonly static Dictionary<string, string> s_answerIn = new()
    {
        ["en"]      = "Answer in English.",
        ["fr"]      = "Réponds en français.",
        ["it"]      = "Rispondi in italiano.",
        ["de"]      = "Antworte auf Deutsch.",
        ["es"]      = "Responde en español.",
        ["es-419"]  = "Responde en español.",
        ["pt-br"]   = "Responda em português.",
        ["ru"]      = "Отвечай по-русски.",
        ["uk"]      = "Відповідай українською.",
        ["zh-hans"] = "请用简体中文回答。",
        ["zh-hant"] = "請用繁體中文回答。",
        ["ja"]      = "日本語で答えて。",
        ["ko"]      = "한국어로 대답해.",
        ["pl"]      = "Odpowiedz po polsku.",
        ["tr"]      = "Türkçe cevap ver.",
    };

    /// <summary>the language part of the current code, without its region</summary>
    public static string Iso => Current.Split('-')[0];

    /// <summary>Written without spaces, as Japanese and Chinese are.</summary>
    public static bool WritesWithoutSpaces(string text)
        => text.Any(c => c is >= '\u3040' and <= '\u30ff' or >= '\u3400' and <= '\u9fff' or >= '\uac00' and <= '\ud7af');
}
