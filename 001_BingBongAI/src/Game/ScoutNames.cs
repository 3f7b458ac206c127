using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using BingBongAI.Net;

namespace BingBongAI.Game;

/// <summary>
/// Names for the scouts in the match: the name a scout asked to be called by, the
/// nickname or the colour, with a number where two would read alike.
/// </summary>
internal static class ScoutNames
{
    /// <summary>
    /// The scouts of the human players in the match, ordered by actor number.
    /// </summary>
    public static List<Character> Scouts()
        => Character.AllCharacters.Where(c => c != null && !c.isBot && c.photonView != null && c.photonView.Owner != null).OrderBy(c => c.photonView.Owner.ActorNumber).ToList();

    /// <summary>
    /// The name of every scout. With withColour, a note in brackets adds the nickname,
    /// the colour and the gender where the name itself does not already say them.
    /// </summary>
    public static Dictionary<Character, string> All(bool withColour = true)
    {
        List<(Character scout, string primary, string note)> names = new();
        Dictionary<string, int> shades = new();

        foreach (Character scout in Scouts())
        {
            // Colours are numbered in actor order even when a scout is shown by name, so the
            // second red scout's colour reads "Red 2" in its note.
            string shade = Number(Lang.Get("color." + ColourKey(ScoutColour(scout))), shades);
            var (primary, note) = Label(scout, shade);
            names.Add((scout, primary, note));
        }

        Dictionary<string, int> taken = new();
        Dictionary<Character, string> map = new();
        foreach (var (scout, primary, note) in names)
        {
            // Only names shared by more than one scout get a number. The first of them keeps the
            // plain text, and later ones become "Name 2", "Name 3".
            string label = names.Count(l => l.primary == primary) > 1 ? Number(primary, taken) : primary;
            map[scout] = withColour && note.Length > 0 ? label + " (" + note + ")" : label;
        }
        return map;
    }

    /// <summary>
    /// Counts the repeats of a text in seen: the first keeps the text as it is, later
    /// ones get their number after it, as in "Red 2".
    /// </summary>
    private static string Number(string text, Dictionary<string, int> seen)
    {
        int n = seen.TryGetValue(text, out int used) ? used + 1 : 1;
        seen[text] = n;
        return n <= 1 ? text : text + " " + n;
    }

    /// <summary>
    /// The scout's name and note. Without call preferences the nickname is the name
    /// when nicknames are sent, else the colour. With them the asked-for name comes
    /// first, then the nickname, then the colour.
    /// </summary>
    private static (string name, string note) Label(Character scout, string colour)
    {
        string nick = scout.characterName?.Trim() ?? "";
        CallPrefs? prefs = Net.Brain.CallOf(scout);
        bool byName;
        string name = "";
        bool byNick;
        bool byColour;
        if (prefs is null)
        {
            byName = false;
            byNick = Plugin.SendNicknames.Value && nick.Length > 0;
            byColour = true;
        }
        else
        {
            name = prefs.Value.Name;
            byName = prefs.Value.ByName && name.Length > 0;
            byNick = prefs.Value.ByNick && nick.Length > 0;
            // When a scout turns off both name and nickname, or when a preferred one is empty, the
            // colour is used so that the scout still has a label.
            byColour = prefs.Value.ByColour || !byName && !byNick;
        }

        string primary = byName ? name : byNick ? nick : colour;
        List<string> notes = new();
        // The nickname and colour are noted only when they are not already the shown name. Gender
        // is noted whenever it is known.
        if (byNick && primary != nick)
            notes.Add(Lang.Get("ctx.note_nick", ("nick", nick)));
        if (byColour && primary != colour)
            notes.Add(Lang.Get("ctx.note_colour", ("color", colour.ToLowerInvariant())));
        if (GenderWord(scout) is { } gender)
            notes.Add(gender);
        return (primary, string.Join("; ", notes));
    }

    /// <summary>
    /// The word for the scout's gender, or null where it is not known.
    /// </summary>
    private static string? GenderWord(Character scout) => Net.Brain.GenderOf(scout) switch
    {
        "m" => Lang.Get("ctx.gender_m"),
        "f" => Lang.Get("ctx.gender_f"),
        _ => null,
    };

    /// <summary>
    /// The scout's name without notes, or its colour where it is not among the scouts.
    /// </summary>
    public static string Of(Character? scout)
    {
        if (scout == null) return "?";
        // A scout missing from the list, such as a bot, falls back to its unnumbered colour word.
        return All(false).TryGetValue(scout, out string? name) ? name : Lang.Get("color." + ColourKey(ScoutColour(scout)));
    }

    /// <summary>
    /// The scout's colour as one packed 0xRRGGBB number.
    /// </summary>
    public static int ColourOf(Character scout)
    {
        Color32 c = ScoutColour(scout);
        // For example, Color32 (255, 128, 0) packs to 0xFF8000.
        return c.r << 16 | c.g << 8 | c.b;
    }

    private static Color ScoutColour(Character scout)
    {
        // Any failure while reading the customization gives grey, which ColourKey turns into a
        // grey or black word.
        try { return scout.refs.customization.PlayerColor; }
        catch (Exception) { return Color.grey; }
    }

    /// <summary>
    /// The colour word for a colour, chosen by its hue, saturation and value.
    /// </summary>
    public static string ColourKey(Color colour)
    {
        Color.RGBToHSV(colour, out float hue, out float sat, out float val);
        float deg = hue * 360f;
        // Below this value a colour reads as black whatever its hue, and this check comes before
        // the saturation test.
        if (val < 0.18f) return "black";
        if (sat < 0.15f)
            return val > 0.8f ? "white" : val < 0.35f ? "black" : "grey";
        // Dark oranges and yellows are called brown, so this test must come before the hue bands.
        if (deg is >= 15 and < 50 && val < 0.6f) return "brown";
        // Pale, light reds read as pink. Stronger reds fall through to red.
        if ((deg < 15 || deg >= 345) && sat < 0.45f && val > 0.7f) return "pink";
        if (deg < 15) return "red";
        if (deg < 40) return "orange";
        if (deg < 68) return "yellow";
        if (deg < 95) return "lime";
        if (deg < 150) return "green";
        if (deg < 185) return "teal";
        if (deg < 210) return "lightblue";
        if (deg < 255) return "blue";
        if (deg < 290) return "purple";
        return deg < 345 ? "pink" : "red";
    }
}
