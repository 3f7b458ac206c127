using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BingBongAI.BingBong;

/// <summary>
/// A short memory of what has befallen <em>Bing Bong</em> — and, through him, the local
/// player — since he began running. Fed to the brain, so that when he speaks he can refer
/// to something that just happened to him instead of describing the scene at random.
/// </summary>
internal static class BingBongJournal
{
    /// <summary>
    /// Time is Unity's Time.time, in seconds since the game started; Id is Guid.Empty when the
    /// event belongs to no one Bing Bong.
    /// </summary>
    private sealed record Entry(float Time, Guid Id, JournalEvent Kind, string Who, int Amount, string Extra);

    /// <summary>
    /// KeepSeconds must stay at least as long as CountWindowSeconds and PromptSeconds, or those
    /// windows would find entries already pruned.
    /// </summary>
    private const float KeepSeconds = 600f;       // forgotten after ten minutes
    private const float CountWindowSeconds = 300f; // the repeats that still matter
    private const float PromptSeconds = 90f;      // only things from the last while go to the brain
    private const int MaxLines = 5;

    private static readonly List<Entry> s_entries = new();

    /// <summary>every entry: its Bing Bong, its kind, who caused it, its amount, and the
    /// same line a prompt would say</summary>
    public static event Action<Guid, JournalEvent, Character?, int, string>? Recorded;

    /// <summary>Whether an event of that kind goes to the brain at all.</summary>
    public static bool IsNotable(JournalEvent kind) => s_notable.Contains(kind);

    private static readonly HashSet<JournalEvent> s_notable =
    [
        JournalEvent.Thrown, JournalEvent.FellOut, JournalEvent.Fell, JournalEvent.Wet,
        JournalEvent.Smoking, JournalEvent.Cooked, JournalEvent.Exploded, JournalEvent.Reached,
        JournalEvent.Basketball, JournalEvent.Photo, JournalEvent.Hoop,
    ];

    /// <param name="who">who caused it — a person's name, or "" for nobody</param>
    /// <param name="amount">how hard he was hit, or how far he fell</param>
    /// <param name="extra">a name or place that goes with the event</param>
    public static void Add(Guid id, JournalEvent kind, string who = "", int amount = 0, string extra = "", Character? actor = null)
    {
        var now = UnityEngine.Time.time;
        // Pruning happens only when something is added, so old entries linger until the next Add.
        s_entries.RemoveAll(e => now - e.Time > KeepSeconds);
        var entry = new Entry(now, id, kind, who, amount, extra);
        s_entries.Add(entry);

        Plugin.Verbose($"Bing Bong journal: {kind} {who} {amount} {extra}");
        Recorded?.Invoke(id, kind, actor, amount, Render(entry));
    }

    public static void Clear() => s_entries.Clear();

    /// <summary>
    /// Everything since a moment, with what a prompt would say as well.
    /// </summary>
    public static List<(JournalEvent Event, int Amount, string Text)> Since(Guid id, float time)
        => s_entries
            .Where(e => e.Time >= time && (id == Guid.Empty || e.Id == Guid.Empty || e.Id == id))
            .Select(e => (e.Kind, e.Amount, Render(e)))
            .ToList();

    /// <summary>
    /// What he has gone through, for the brain to draw on — null if nothing worth saying
    /// has happened to him lately.
    /// </summary>
    public static string? Describe(Guid id)
    {
        var now = UnityEngine.Time.time;
        // Not every entry is his.
        var mine = s_entries.Where(e => id == Guid.Empty || e.Id == Guid.Empty || e.Id == id).ToList();
        // Entries are in the order they were added, so the last MaxLines of recent are the newest
        // ones.
        var recent = mine.Where(e => now - e.Time <= PromptSeconds && s_notable.Contains(e.Kind)).ToList();
        var thrown = mine.Count(e => e.Kind == JournalEvent.Thrown && now - e.Time <= CountWindowSeconds);

        // Three throws within five minutes are worth a mention even when none of them falls in the
        // last 90 seconds.
        if (recent.Count == 0 && thrown < 3)
            return null;                      // nothing worth saying

        var lines = new List<string> { Lang.Get("journal.title") };

        // Keeps at most the five newest, e.g. 8 recent entries skip the first 3.
        foreach (var entry in recent.Skip(Math.Max(0, recent.Count - MaxLines)))
            lines.Add("  - " + Ago(now - entry.Time) + ": " + Render(entry));

        if (thrown >= 3)
            lines.Add("  - " + Lang.Get("journal.count", ("thrown", thrown)));

        return string.Join("\n", lines);
    }

    private static string Render(Entry entry)
    {
        var who = entry.Who.Length > 0 ? entry.Who : Lang.Get("journal.someone");
        switch (entry.Kind)
        {
            case JournalEvent.Thrown:
                // An amount of 60 or more reads as a hard throw.
                return Lang.Get(entry.Amount >= 60 ? "journal.thrown_hard" : "journal.thrown", ("who", who));
            case JournalEvent.Fell:
                return Lang.Get("journal.fell", ("m", entry.Amount));
            case JournalEvent.Wet:
                // An amount of 1 marks that he got wet while being carried.
                return Lang.Get(entry.Amount == 1 ? "journal.wet_carried" : "journal.wet", ("who", who));
            case JournalEvent.Cooked:
                return Lang.Get("journal.cooked", ("name", entry.Extra));
            case JournalEvent.Reached:
                return Lang.Get("journal.reached", ("place", entry.Extra));
            case JournalEvent.Basketball:
                return Lang.Get("journal.basketball", ("score", entry.Extra));
            case JournalEvent.Photo:
                // For a photo, an amount of 0 means he was left out, and Extra names who was in
                // it.
                if (entry.Amount == 0)
                    return Lang.Get("journal.photo_without", ("who", entry.Extra));
                return entry.Extra.Length > 0
                    ? Lang.Get("journal.photo_with", ("who", entry.Extra))
                    : Lang.Get("journal.photo_alone");
            default:
                // Any other kind takes its key from its lower-cased name, e.g. Smoking becomes
                // "journal.smoking"; each such kind needs that key.
                return Lang.Get($"journal.{entry.Kind.ToString().ToLowerInvariant()}", ("who", who));
        }
    }

    private static string Ago(float seconds)
    {
        if (seconds < 20f) return Lang.Get("journal.just_now");
        // Rounded to tens, e.g. 47 seconds reads as 50 and 84 as 80.
        if (seconds < PromptSeconds) return Lang.Get("journal.seconds_ago", ("s", Mathf.RoundToInt(seconds / 10f) * 10));
        // Only reached at 90 seconds or more, e.g. 150 seconds reads as 3 minutes.
        return Lang.Get("journal.minutes_ago", ("min", Mathf.RoundToInt(seconds / 60f)));
    }
}
