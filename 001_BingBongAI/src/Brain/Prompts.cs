using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace BingBongAI.Brain;

/// <summary>The system prompt Bing Bong thinks with at the moment, with its variable parts filled in: the personality the player chose, the reply length, the names and the answer language.</summary>
/// <remarks>Who Bing Bong is and how they answer (how long, what to do with foul language, in which tongue) lives in the translation. The prompts are plain text files that get
/// read and cached per language; the optional prompt files sit beside the plugin and let somebody with their own opinion rewrite the prompt, without touching the
/// game's translations. The full list of choices lives in <see cref="Personalities"/>.</remarks>
internal static class Prompts
{
    public const string Smart = "smart";
    public const string Naive = "naive";
    public const string Snarky = "snarky";
    public const string Coward = "coward";
    public const string Grumpy = "grumpy";
    public const string Storyteller = "storyteller";
    public const string SeaDog = "seadog";
    public const string Teacher = "teacher";
    public const string Expert = "expert";

    /// <summary>A personality the player writes for themselves in the setting.</summary>
    public const string Custom = "custom";

    /// <summary>The replies the player asked to be short; the cap stops the model from ignoring the brief.</summary>
    public const string Short = "short";

    /// <summary>The length a missing or unreadable setting falls back to.</summary>
    public const string Normal = "normal";

    /// <summary>The longest a reply may be.</summary>
    public const string Long = "long";

    /// <summary>Every choice <see cref="Personality"/> accepts, and the order the settings and the new-game screen list them in.</summary>
    public static readonly string[] Personalities =
    [
        Smart, Naive, Snarky, Coward, Grumpy, Storyteller, SeaDog, Teacher, Expert, Custom,
    ];

    /// <summary>Every choice <see cref="Length"/> accepts, and the order the settings and the new-game screen list them in.</summary>
    public static readonly string[] Lengths = [Short, Normal, Long];

    /// <summary>Every prompt already read, by the language it is for.</summary>
    private static readonly Dictionary<string, string> s_cache = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>The system prompt Bing Bong thinks with this run: the prompt in the game's language if there is one, otherwise the English one, in either case with the chosen personality placed into it.</summary>
    public static string System
    {
        get
        {
            // The English prompt stands in for a language without its own, and the built-in line
            // only if neither can be read, so a prompt is always returned.
            var template = Get(Lang.Current) ?? Get("en") ?? "You are Bing Bong, a plush toy. {personality} Answer briefly: {length}";
            // Placeholders missing from a template are left alone, so a custom prompt may use any
            // subset of them.
            return template.Replace("{personality}", PersonalityText).Replace("{length}", Lang.Get($"length.{Length}"))
                .Replace("{names}", Lang.Get("prompt.names")).Replace("{answer_in}", Lang.Get("speech.in." + SpeechLanguage.Current));
        }
    }

    /// <summary>The personality the player chose, or <see cref="Smart"/> if the config holds something that is not a known one (by an edit, or by a version of the mod that knows more).</summary>
    public static string Personality => Array.IndexOf(Personalities, Plugin.Personality.Value) >= 0 ? Plugin.Personality.Value : Smart;

    /// <summary>The chosen reply length, or <see cref="Normal"/> for a value that is not one of the <see cref="Lengths"/>.</summary>
    public static string Length => Array.IndexOf(Lengths, Plugin.ReplyLength.Value) >= 0 ? Plugin.ReplyLength.Value : Normal;

    /// <summary>A reply that runs past this many characters is cut off before it is spoken.</summary>
    public static int MaxChars => Length switch { Short => 200, Long => 600, _ => 320 };

    /// <summary>What <c>{personality}</c> is filled with: the custom personality's own words if it is chosen and it has any, otherwise the translation for the chosen one.</summary>
    private static string PersonalityText
    {
        get
        {
            var custom = Plugin.PersonalityCustom.Value.Trim();
            // A custom choice with blank text speaks as Smart rather than with an empty
            // personality.
            return Personality == Custom && custom.Length > 0 ? Lang.Get("persona.custom", ("text", custom)) : Lang.Get("persona." + (Personality == Custom ? Smart : Personality));
        }
    }

    /// <summary>The raw, unfilled prompt for <paramref name="language"/>: a prompt the player dropped beside the plugin wins over the one written in.</summary>
    private static string? Get(string language)
    {
        // Only texts that were found are cached, so a missing language is looked up again on every
        // read.
        if (s_cache.TryGetValue(language, out var cached)) return cached;

        var file = $"system.{language}.txt";
        string? text = null;
        var assembly = global::System.Reflection.Assembly.GetExecutingAssembly();
        // The override folder is found from the plugin's own location: "Prompts/system.de.txt"
        // beside the DLL overrides the built-in German prompt.
        var custom = Path.Combine(Path.GetDirectoryName(assembly.Location) ?? "", "Prompts", file);
        // The file on disk is checked before the embedded resource, so a player's copy always
        // wins.
        if (File.Exists(custom))
        {
            text = File.ReadAllText(custom);
            Plugin.Log.LogInfo($"Using the custom prompt {custom}");
        }
        else if (assembly.GetManifestResourceNames().FirstOrDefault(r => r.Equals("Prompts." + file, StringComparison.OrdinalIgnoreCase)) is { } resource)
            using (var stream = assembly.GetManifestResourceStream(resource)!)
            using (var reader = new StreamReader(stream)) text = reader.ReadToEnd();
        else return null;

        // The trimmed text is cached, so later edits to the file are not seen until the game
        // restarts.
        if (text != null) s_cache[language] = text.Trim();
        return text?.Trim();
    }
}
