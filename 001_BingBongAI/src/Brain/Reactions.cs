using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BingBongAI.BingBong;
using BingBongAI.Game;
using BingBongAI.Net;
using UnityEngine;

namespace BingBongAI.Brain;

/// <summary>
/// The remarks that start themselves: Bing Bong set on fire, thrown or soaked, and the remarks the game's other watchers ask for.
/// </summary>
/// <remarks>
/// These are Bing Bong noticing things the player does to him, not the player talking to him.
/// </remarks>
internal static class Reactions
{
    /// <summary>Twenty seconds between any two of these lines, whatever they are about.</summary>
    private const float GlobalGapSeconds = 20f;

    /// <summary>The chance of a remark on an ordinary throw that nothing else happened during.</summary>
    private const float SoftThrowChance = 0.35f;

    /// <summary>A flight of at least this many (whole) force counts as a hard one: always worth saying something.</summary>
    private const int HardThrow = 60;

    /// <summary>A moment's delay before a line about fire.</summary>
    private const float FireDelaySeconds = 0.3f;

    /// <summary>A flight that has not touched down by now is remarked on anyway; a throw that ended in a hole in the ground or over the water never gets a landing to score.</summary>
    private const float MaxFlightSeconds = 4f;

    /// <summary>The flight that is still being followed, so its landing earns one line and not five more.</summary>
    private static Guid? s_inFlight;

    /// <summary>The pauses of the remarks that have their own.</summary>
    private const float CapybaraPauseSeconds = 90f;
    private const float PhotoPauseSeconds = 60f;
    private const float NotBasketballPauseSeconds = 600f;

    /// <summary>Starts listening to Bing Bong's journal.</summary>
    public static void Init() => BingBongJournal.Recorded += OnRecorded;

    /// <summary>
    /// The time each kind last spoke, kept per kind so a run of fire lines does not keep throws
    /// quiet.
    /// </summary>
    private static readonly Dictionary<Kind, float> s_lastByKind = new();
    private static readonly System.Random s_random = new();
    /// <summary>
    /// Negative infinity lets the very first remark pass the common gap.
    /// </summary>
    private static float s_lastAny = float.NegativeInfinity;

    private static void OnRecorded(Guid id, JournalEvent journalEvent, Character actor, int amount, string text)
    {
        // A reached segment is passed on whether or not reactions are on or this player is the
        // host.
        if (journalEvent == JournalEvent.Reached)
        {
            GameEvents.Reached(text);
            return;
        }
        if (!Plugin.Reactions.Value || !BingBongBrain.IsActive) return;
        if (!Net.Brain.DecidesRemarks) return;     //a guest never says anything on its own: the host is the only mind there is, and it hears the same journal on its own

        switch (journalEvent)
        {
            case JournalEvent.Smoking or JournalEvent.Cooked or JournalEvent.Exploded:
                TryReact(Kind.Fire, 1f, id, text, FireDelaySeconds);
                break;
            case JournalEvent.Thrown:
                //the remark waits for the landing, so it can tell the flight as a whole
                if (s_inFlight == null) FollowFlight(id, amount);
                break;
            case JournalEvent.Hoop:
                //a hoop during a followed flight is part of that flight's remark
                if (s_inFlight != null && s_inFlight == id) break;
                TryReact(Kind.Throw, 1f, id, text);
                break;
            case JournalEvent.Fell:
                if (s_inFlight != null && s_inFlight == id) break;
                TryReact(Kind.Throw, 1f, id, text);
                break;
            case JournalEvent.Wet:
                // Getting wet during a followed flight is told by that flight's remark instead.
                if (s_inFlight == null || s_inFlight != id) TryReact(Kind.Water, 1f, id, text);
                break;
        }
    }

    /// <summary>Waits for a thrown Bing Bong to come down, then makes at most one remark about the flight as a whole.</summary>
    private static async Task FollowFlight(Guid id, int strength)
    {
        // Set before the first await, so the events raised in the same flight see it at once.
        s_inFlight = id;
        var start = Time.time;
        try
        {
            //a moment first, so the flight is under way
            await Task.Delay(TimeSpan.FromSeconds(0.6));
            // Polls four times a second and gives up at four seconds, so a throw that never lands
            // still ends in a remark.
            while (!BingBongWatcher.HasLanded(id) && Time.time - start < MaxFlightSeconds)
                await Task.Delay(TimeSpan.FromSeconds(0.25));

            // The window starts just before the throw, so the Thrown entry itself is included.
            var flight = BingBongJournal.Since(id, start - 0.1f);
            var wet = flight.Any(e => e.Event == JournalEvent.Wet);
            var fell = flight.Any(e => e.Event == JournalEvent.Fell);
            var throughHoop = flight.Any(e => e.Event == JournalEvent.Hoop);
            var story = string.Join("; ", flight.Where(e => e.Event is JournalEvent.Thrown or JournalEvent.Fell or JournalEvent.Wet or JournalEvent.Hoop).Select(e => e.Text));
            // Nothing that can be told means no remark at all, not an empty one.
            if (story.Length == 0) return;

            var kind = wet ? Kind.Water : Kind.Throw;
            // Anything that happened in the air makes the remark certain; a plain soft throw
            // speaks 35% of the time.
            var chance = wet || fell || throughHoop || strength >= HardThrow ? 1f : SoftThrowChance;
            TryReact(kind, chance, id, story);
        }
        catch (Exception e) { Plugin.Log.LogError($"Bing Bong's flight could not be followed: {e}"); }
        finally { s_inFlight = null; }
    }

    /// <summary>A remark about the pigs, at most once per the configured number of minutes.</summary>
    public static bool TryPigRemark(float chance, Guid id, string text) => TryRemark(Kind.Pigs, chance, id, text, Plugin.PigRemarkMinutes.Value * 60f, "ctx.pig_reaction");

    /// <summary>A remark about a game event, at most once per the configured number of minutes.</summary>
    public static bool TryGameRemark(float chance, Guid id, string text) => TryRemark(Kind.Game, chance, id, text, Plugin.GameEventMinutes.Value * 60f, "ctx.event_reaction");

    /// <summary>
    /// Fixed ninety-second pause for capybaras; the configured minutes apply only to pigs and game
    /// events.
    /// </summary>
    public static bool TryCapybaraRemark(float chance, Guid id, string text) => TryRemark(Kind.Capybara, chance, id, text, CapybaraPauseSeconds, "ctx.event_reaction");

    public static bool TryPhotoRemark(float chance, Guid id, string text) => TryRemark(Kind.Photo, chance, id, text, PhotoPauseSeconds, "ctx.photo_reaction");

    /// <summary>Always said, unless one was said in the last ten minutes.</summary>
    public static bool TryNotBasketballRemark(Guid id, string text) => TryRemark(Kind.NotBasketball, 1f, id, text, NotBasketballPauseSeconds, "ctx.not_basketball");

    /// <summary>Notes that something was just said aloud, so a remark does not follow right after it.</summary>
    public static void NoteSpoke() => s_lastAny = Time.time;

    /// <summary>
    /// A remark Bing Bong decided on himself, under the common gap, the pause of its own kind and a chance.
    /// </summary>
    private static bool TryRemark(Kind kind, float chance, Guid id, string text, float pause, string frame)
    {
        // A remark never interrupts a reply in progress, and a refused one does not count against
        // the gaps.
        if (!BingBongBrain.IsActive || BingBongBrain.Busy) return false;
        var now = Time.time;
        if (now - s_lastAny < GlobalGapSeconds) return false;
        if (s_lastByKind.TryGetValue(kind, out var last) && now - last < pause) return false;

        // A remark that is refused by chance leaves both clocks untouched, so the next event may
        // try again straight away.
        if (s_random.NextDouble() >= chance) { Plugin.Verbose($"Bing Bong keeps quiet this time ({kind}): {text}"); return false; }

        s_lastAny = now;
        s_lastByKind[kind] = now;
        Plugin.Verbose($"Bing Bong speaks up ({kind}): {text}");
        BingBongBrain.React(id, text, delaySeconds: 0.5f, frame: frame);
        return true;
    }

    /// <summary>
    /// Unlike TryRemark, this does not check that the brain is busy, and its pause per kind comes
    /// from the config.
    /// </summary>
    private static void TryReact(Kind kind, float chance, Guid id, string text, float delaySeconds = 0f)
    {
        var now = Time.time;
        if (now - s_lastAny < GlobalGapSeconds) return;
        // With a cooldown of 30, a second fire within 30 seconds is dropped even once the common
        // 20 seconds have passed.
        if (s_lastByKind.TryGetValue(kind, out var last) && now - last < Plugin.ReactionCooldownSeconds.Value) return;
        if (s_random.NextDouble() >= chance) return;

        s_lastAny = now;
        s_lastByKind[kind] = now;
        Plugin.Verbose($"Bing Bong reacts ({kind}): {text}");
        BingBongBrain.React(id, text, delaySeconds, frame: "ctx.reaction");
    }

    /// <summary>What set a reaction off, kept separate so a long spell of one kind does not keep the others quiet.</summary>
    private enum Kind { Fire, Throw, Water, Pigs, Game, Capybara, Photo, NotBasketball }
}
