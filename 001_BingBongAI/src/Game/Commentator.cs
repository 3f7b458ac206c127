using System;
using System.Collections.Generic;
using System.Linq;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Net;
using HarmonyLib;
using UnityEngine;

namespace BingBongAI.Game;

/// Watches basketball near a hoop: counts makes and misses per player, keeps a floating
/// scoreboard, and lets a nearby Bing Bong remark on the play.
internal static class Commentator
{
    private const float ShotDistance = 25f;
    private const float HearingDistance = 80f;
    /// <summary>
    /// A throw with no score within this many seconds counts as a miss in Tick.
    /// </summary>
    private const float MissAfterSeconds = 4f;
    private const float MinGapSeconds = 8f;

    private sealed class Shot
    {
        public Shot(Item ball, Character thrower, float time)
        {
            Ball = ball;
            Thrower = thrower;
            Time = time;
        }

        public Item Ball { get; }
        public Character Thrower { get; }
        public float Time { get; }
    }

    private sealed class Score
    {
        public Score(string name)
        {
            Name = name;
            Nick = "";
        }
        public string Name { get; set; }
        public int Shots, Made, Streak;
        public string Nick;
        public int Colour, Order;
    }

    private static readonly List<Shot> s_pending = new List<Shot>();
    private static readonly SaidLines s_said = new SaidLines();
    /// <summary>
    /// Keyed by Photon actor number, or instance id for unowned characters, so renamed players keep
    /// one row.
    /// </summary>
    private static readonly Dictionary<int, Score> s_scores = new Dictionary<int, Score>();
    private static float s_lastEvent = float.NegativeInfinity;
    private static float s_lastComment = float.NegativeInfinity;
    private static float s_sessionStart = -1f;
    private static float s_restUntil = float.NegativeInfinity;
    private static float s_gameStart;
    /// <summary>
    /// Two minutes without a shot or score ends the game, both in Tick and on the next shot.
    /// </summary>
    private const float GameOverSeconds = 120f;
    private static Vector3 s_hoop;
    private static bool s_hasHoop;
    private static BoardPlace? s_boardPlace;   // where the game's board sits
    private static bool s_boardShown, s_boardAnnounced;

    /// The basketball context: the live score while a game is on, else the finished games of
    /// the run, else a note that a hoop is near.
    public static string Status(Vector3 near)
    {
        string live = Scoreboard();
        if (live != null) return live;
        if (RunMemory.Games.Count > 0)
            return Lang.Get("ctx.basketball_done", ("games", string.Join(" | ", RunMemory.Games)));
        return Enabled && NearestHoop(near, ShotDistance) != null ? Lang.Get("ctx.basketball_none") : null;
    }

    /// The live score, while a game is being played.
    public static string Scoreboard()
    {
        // A stale score is hidden here even before Tick finishes the game.
        if (s_scores.Count == 0 || Time.time - s_lastEvent > GameOverSeconds) return null;
        return Lang.Get("ctx.basketball", ("score", ScoreLine(true)));
    }

    /// Ends the current game: optionally shows the final board, then writes the score to the
    /// journal and the run memory.
    public static void FinishGame(bool showResult = true)
    {
        // Pending shots are dropped first, so Tick cannot count a miss into the next game.
        s_pending.Clear();
        if (s_scores.Count == 0) return;
        // Published before the scores are cleared, because PublishBoard returns on an empty table.
        if (showResult) PublishBoard(true);
        string line = ScoreLine(false);
        s_scores.Clear();
        s_said.Clear();
        s_boardShown = s_boardAnnounced = false;
        // Reset so the next game places its board afresh beside its own hoop.
        s_boardPlace = default;
        if (line.Length > 0)
        {
            BingBongJournal.Add(Guid.Empty, JournalEvent.Basketball, "", 0, line);
            RunMemory.NoteBasketball(line);
        }
    }

    private static string ScoreLine(bool live) => string.Join("; ",
        s_scores.Values.OrderByDescending(score => score.Made)
            .Select(score => Lang.Get("bb.player", ("who", score.Name),
                ("score", Lang.Get(live && score.Streak >= 2 ? "bb.ball_streak" : "bb.ball",
                                  ("made", score.Made), ("shots", score.Shots), ("streak", score.Streak))))));

    public static bool Enabled => Plugin.Basketball.Value && BingBongBrain.IsActive;

    public static void Thrown(Item item)
    {
        if (!Enabled || item.GetComponent<Basketball>() == null) return;
        var thrower = item.lastThrownCharacter;
        if (thrower == null || thrower.isBot || NearestHoop(thrower.Center, ShotDistance) == null) return;
        // Rethrowing the same ball replaces its pending shot rather than adding a second miss.
        s_pending.RemoveAll(shot => shot.Ball == item);
        s_pending.Add(new Shot(item, thrower, Time.time));
    }

    public static void Scored(BasketballHoop hoop, Item item)
    {
        // Removed before any check, so a scored ball never also turns up as a miss, even when
        // commentary is off.
        s_pending.RemoveAll(shot => shot.Ball == item);
        var thrower = item.lastThrownCharacter;
        // A throw older than 10 s no longer credits the thrower; the score goes to an anonymous
        // "?" entry.
        if (thrower != null && Time.time - item.lastThrownTime > 10f) thrower = null;
        // Bing Bong itself going through the hoop only goes into the journal.
        if (JournalPatches.IsBingBong(item))
        {
            BingBongJournal.Add(JournalPatches.IdOf(item), JournalEvent.Hoop,
                thrower != null ? ScoutNames.Of(thrower) : "", 0, "", thrower);
            return;
        }
        // The Bing Bong journal entry above is written even when commentary is off.
        if (!Enabled) return;
        s_hoop = hoop.transform.position;
        s_hasHoop = true;
        string who = thrower != null ? ScoutNames.Of(thrower) : "?";
        if (item.GetComponent<Basketball>() == null)
        {
            // Not the basketball: a Bing Bong near enough may remark on it.
            var place = Speaker(hoop.transform.position, thrower);
            if (place != null) Reactions.TryNotBasketballRemark(place.Id,
                Lang.Get("bb.other", ("who", who), ("item", SafeName(item))));
            return;
        }
        // A made shot adds one to both Shots and Made and extends the streak, e.g. 3/5 becomes
        // 4/6.
        var score = Count(thrower, true);
        PublishBoard(false, thrower);
        string text = score.Streak >= 3
            ? Lang.Get("bb.streak", ("who", who), ("streak", score.Streak))
            : Lang.Get("bb.score", ("who", who), ("made", score.Made), ("shots", score.Shots));
        Comment(hoop.transform.position, thrower, text, score.Streak >= 3 ? 0.9f : 0.75f);
    }

    public static void Tick()
    {
        float now = Time.time;
        // Ends only once no shot is pending, so a late miss still lands in its game.
        if (s_scores.Count > 0 && s_pending.Count == 0 && now - s_lastEvent > GameOverSeconds) FinishGame();
        if (s_pending.Count == 0) return;
        // ToList copies the due shots so the loop can remove from s_pending.
        foreach (var shot in s_pending.Where(shot => now - shot.Time > MissAfterSeconds).ToList())
        {
            s_pending.Remove(shot);
            if (!Enabled || shot.Thrower == null) continue;
            var hoop = NearestHoop(shot.Thrower.Center, ShotDistance);
            // The last hoop seen is kept when none is near, so the board still has a place.
            if (hoop != null) { s_hoop = hoop.transform.position; s_hasHoop = true; }
            var score = Count(shot.Thrower, false);
            PublishBoard(false, shot.Thrower);
            string text = Lang.Get("bb.miss", ("who", ScoutNames.Of(shot.Thrower)), ("made", score.Made), ("shots", score.Shots));
            // Misses speak less often than makes: 0.35 against 0.75, or 0.9 on a streak.
            Comment(hoop != null ? hoop.transform.position : shot.Thrower.Center, shot.Thrower, text, 0.35f);
        }
    }

    /// Players are keyed by their Photon actor number; a character without an owner keys on its
    /// own instance id.
    private static Score Player(Character thrower)
    {
        float now = Time.time;
        // A long pause closes the old game before this shot counts, so it starts a new one. The
        // throws still pending came after the pause, so they stay for the new game.
        if (now - s_lastEvent > GameOverSeconds) { var thrown = s_pending.ToList(); FinishGame(); s_pending.AddRange(thrown); }
        // Set even for a null thrower, so any shot keeps the game alive.
        s_lastEvent = now;
        if (thrower == null) return null;
        string name = ScoutNames.Of(thrower);
        int actor = thrower.photonView != null && thrower.photonView.Owner != null
            ? thrower.photonView.Owner.ActorNumber
            : thrower.GetInstanceID();
        if (!s_scores.TryGetValue(actor, out var score))
        {
            // Game time on the board runs from the first player's first shot.
            if (s_scores.Count == 0) s_gameStart = now;
            s_scores[actor] = score = new Score(name) { Order = actor };
        }
        // Names and colour refresh on every shot, so a change mid-game reaches the board.
        score.Name = name;
        score.Nick = string.IsNullOrWhiteSpace(thrower.characterName) ? name : thrower.characterName.Trim();
        score.Colour = ScoutNames.ColourOf(thrower);
        return score;
    }

    private static Score Count(Character thrower, bool made)
    {
        // A null thrower gets a throwaway score not kept in the table; the shot still refreshed
        // s_lastEvent.
        var score = Player(thrower) ?? new Score("?");
        score.Shots++;
        if (made) { score.Made++; score.Streak++; }
        else score.Streak = 0;
        return score;
    }

    private static void Comment(Vector3 where, Character thrower, string text, float chance)
    {
        float now = Time.time;
        // The checks come before the chance roll, so a skipped remark never uses up the roll.
        var reason = now < s_restUntil ? "on a break" :
            now - s_lastComment < MinGapSeconds ? "just spoke" :
            BingBongBrain.Busy ? "still answering" : null;
        if (reason != null) { Plugin.Verbose($"Commentator skips ({reason}): {text}"); return; }
        var near = Speaker(where, thrower);
        if (near == null) { Plugin.Verbose($"Commentator skips (no Bing Bong of this game within {HearingDistance:0} m of the hoop): {text}"); return; }
        if (UnityEngine.Random.value >= chance)
        {
            Plugin.Verbose($"Commentator keeps quiet this time: {text}");
            return;
        }
        // A session restarts after two minutes of silence, so breaks only follow steady talk.
        if (s_sessionStart < 0f || now - s_lastComment > GameOverSeconds) s_sessionStart = now;
        // E.g. with 10 commentator minutes, the first remark past 600 s carries the break notice
        // and mutes remarks until the rest ends.
        if (now - s_sessionStart >= Plugin.CommentatorMinutes.Value * 60f)
        {
            text += Lang.Get("bb.break");
            s_restUntil = now + Plugin.CommentatorRestMinutes.Value * 60f;
            s_sessionStart = -1f;
            Plugin.Verbose($"Commentator takes a break for {Plugin.CommentatorRestMinutes.Value} min.");
        }
        // The board reveals with a remark, so nobody wonders what is floating out there. Once, per game.
        if (s_boardShown && !s_boardAnnounced)
        {
            s_boardAnnounced = true;
            text += Lang.Get("bb.board_on");
        }
        s_lastComment = now;
        Reactions.NoteSpoke();
        Plugin.Verbose($"Commentator: {text}");
        // The lines already said ride along, and each new line is remembered.
        BingBongBrain.React(near.Id, text + AlreadySaid(), 0.3f, "ctx.commentator", s_said.Add);
    }

    /// The last lines said and the most used kinds of line, shown before the next remark so it
    /// does not repeat itself.
    private static string AlreadySaid()
    {
        if (s_said.Count == 0) return "";
        var recent = string.Join(" / ", s_said.Last(3).Select(line => Lang.Get("bb.used_line", ("line", line))));
        var text = Lang.Get("bb.used_lines", ("lines", recent));
        var busiest = s_said.Legends();
        if (busiest.Count > 0)
            text += Lang.Get("bb.used_legends",
                ("legends", string.Join(", ", busiest.Select(legend => $"{Lang.Get("bb.legend." + legend.Item1)} ×{legend.Item2}"))));
        return text;
    }

    /// Shows the score on a board beside the hoop and sends it to the other players.
    private static void PublishBoard(bool final, Character shooter = null)
    {
        // Only the peer that decides remarks publishes, so one board state goes out per game.
        if (!Net.Brain.DecidesRemarks || s_scores.Count == 0 || !s_hasHoop) return;
        // The nearest Bing Bong within hearing of the hoop keeps the board.
        var place = BingBongPlace.All().Where(p => Vector3.Distance(p.Position, s_hoop) < HearingDistance)
            .OrderBy(p => Vector3.Distance(p.Position, s_hoop)).FirstOrDefault();
        if (place == null) return;
        var players = s_scores.Values.OrderBy(score => score.Order)
            .Select(score => new BoardPlayer(score.Nick, score.Colour, score.Made, score.Shots, score.Streak)).ToList();
        // Placed once per game, beside the hoop towards the shooter.
        if (!s_boardPlace.HasValue)
            s_boardPlace = HoloBoard.PlaceBeside(s_hoop,
                shooter != null ? shooter.Center : place.Position);
        var spot = s_boardPlace.Value;
        var at = spot.Top;
        // Raised so the board's bottom, taller with more players, stays 0.25 units clear of the
        // floor.
        at.y = Mathf.Max(at.y, spot.Floor + 0.25f + HoloBoard.HeightUnits(players.Count) * spot.Scale);
        // Elapsed time is sent instead of a clock time, so receivers need no shared clock.
        var state = new BoardState(at, spot.Facing, spot.Scale, place.Id, Time.time - s_gameStart, final, players);
        // Only a running game with the scoreboard option on counts as a shown board.
        if (!final && Plugin.ShowScoreboard.Value) s_boardShown = true;
        HoloBoard.Show(state);
        BrainNet.SendBoard(state);
    }

    private static BingBongPlace Speaker(Vector3 where, Character thrower)
    {
        var near = BingBongPlace.All()
            .Where(p => Vector3.Distance(p.Position, where) < HearingDistance)
            .OrderBy(p => Vector3.Distance(p.Position, where)).FirstOrDefault();
        // Nobody speaks without a Bing Bong in hearing or when this peer does not decide remarks.
        if (near == null || !Net.Brain.DecidesRemarks) return null;
        return near;
    }

    private static BasketballHoop NearestHoop(Vector3 position, float within) => UnityEngine.Object
        .FindObjectsByType<BasketballHoop>(FindObjectsSortMode.None)
        .Where(h => h != null && Vector3.Distance(h.transform.position, position) < within)
        .OrderBy(h => Vector3.Distance(h.transform.position, position)).FirstOrDefault();

    /// The item's display name, falling back to its object name.
    private static string SafeName(Item item)
    {
        // Falls back to the object name when GetItemName throws.
        try { return item.GetItemName(); } catch (Exception) { return item.name; }
    }
}

/// Feeds throws and hoop scores to the commentator.
[HarmonyPatch]
internal static class CommentatorPatches
{
    [HarmonyPostfix, HarmonyPatch(typeof(Item), "RPC_SetThrownData")]
    private static void AfterThrown(Item __instance)
    {
        // Exceptions are logged and swallowed so a failure here never breaks the game's throw RPC.
        try { Commentator.Thrown(__instance); }
        catch (Exception e) { Plugin.Verbose($"Commentator (throw) failed: {e.Message}"); }
    }

    // lastScoredTime changes when the hoop counts a score: compare it before and after the exit.
    [HarmonyPrefix, HarmonyPatch(typeof(BasketballHoop), "OnTriggerExit")]
    private static void BeforeHoopExit(BasketballHoop __instance, out float __state)
    {
        __state = __instance.lastScoredTime;
    }

    [HarmonyPostfix, HarmonyPatch(typeof(BasketballHoop), "OnTriggerExit")]
    private static void AfterHoopExit(BasketballHoop __instance, Collider other, float __state)
    {
        try
        {
            // An unchanged lastScoredTime means this exit counted no score, so passing objects are
            // ignored.
            if (__instance.lastScoredTime == __state || other == null || other.attachedRigidbody == null) return; // no score this exit
            var item = other.attachedRigidbody.GetComponent<Item>();
            if (item != null) Commentator.Scored(__instance, item);
        }
        catch (Exception e) { Plugin.Verbose($"Commentator (score) failed: {e.Message}"); }
    }
}
