using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BingBongAI.Ai;
using BingBongAI.BingBong;
using BingBongAI.Game;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BingBongAI.Brain;

/// <summary>
/// What has been said this run: the latest pairs word for word, and a summary of the older ones and of the notable events. Reset on a new game.
/// </summary>
internal static class RunMemory
{
    /// <summary>How many pairs are folded into the summary at a time.</summary>
    private const int BatchPairs = 4;

    /// <summary>
    /// How many pairs past the window are kept at most before the oldest are dropped outright, when folding fails or lags behind.
    /// </summary>
    private const int HardExtraPairs = 12;

    /// <summary>The longest a summary may be.</summary>
    private const int SummaryMaxChars = 900;

    /// <summary>The time up to which the journal's events have been folded into the summary.</summary>
    private static float s_eventsFoldedUntil;

    /// <summary>
    /// Keeps a second fold from starting while one is still waiting on the model.
    /// </summary>
    private static bool s_folding;

    /// <summary>
    /// Bumps on each reset, so a fold in flight across a new game or a fresh conversation notices it has nothing left to fold: its pairs come out of a list the new run
    /// never had.
    /// </summary>
    private static int s_generation;

    private static readonly List<ChatMessage> s_history = [];

    private static readonly List<string> s_games = [];

    /// <summary>The pairs still kept word for word, oldest first.</summary>
    public static IReadOnlyList<ChatMessage> History => s_history;

    /// <summary>How many back-and-forth pairs are alive.</summary>
    public static int Pairs => s_history.Count / 2;

    /// <summary>The basketball scores noted this run.</summary>
    public static IReadOnlyList<string> Games => s_games;

    /// <summary>Notes a basketball score for this run.</summary>
    public static void NoteBasketball(string score) => s_games.Add(score);

    /// <summary>
    /// The summary with a line for each score it does not already mention.
    /// </summary>
    private static string WithGames(string summary, IReadOnlyList<string> games)
    {
        // A score already named in the summary text is not added again.
        var lines = games.Where(score => summary.IndexOf(score, StringComparison.OrdinalIgnoreCase) < 0).Select(score => "- " + Lang.Get("journal.basketball", ("score", score)));
        // An empty summary is dropped, so scores alone still give a clean list.
        return string.Join("\n", new[] { summary.Trim() }.Concat(lines).Where(line => line.Length > 0));
    }

    /// <summary>A new game (or a returning to the main menu) is the end of the last run.</summary>
    public static void EndRun()
    {
        //kept before the reset, which empties them
        var turns = s_history.ToList();
        // Taken before the reset, which clears the summary and the journal mark.
        var before = Summary;
        var games = s_games.ToList();
        var foldedUntil = s_eventsFoldedUntil;
        //the notable events since the last fold
        var noted = BingBongJournal.Since(Guid.Empty, foldedUntil).Where(e => BingBongJournal.IsNotable(e.Event)).Select(e => e.Text).ToList();
        // Reset before the slow summary runs, so the new run starts empty at once.
        Reset();

        // No past runs kept, or a run with nothing said and nothing scored, leaves no entry.
        if (Plugin.PastRuns.Value <= 0 || turns.Count == 0 && before.Length == 0 && games.Count == 0) return;

        //nothing new to summarize: the old summary and the scores go in as they are
        if (turns.Count == 0 && noted.Count == 0) { PastRuns.Add(WithGames(before, games)); return; }

        //without a model there is nothing to write the entry out of right now; the run still goes in
        if (!BingBongBrain.IsActive) { PastRuns.Add(WithGames(before, games)); return; }

        KeepRunAsync(before, turns, noted, games);
    }

    /// <summary>
    /// Summarizes the whole run and keeps it among the past runs; if that fails, the summary it had so far is kept instead.
    /// </summary>
    private static async Task KeepRunAsync(string summary, List<ChatMessage> history, List<string> events, List<string> games)
    {
        // The entry is added only after the model has answered, so it may land while the next run
        // is already under way.
        try
        {
            //the old folds, then the most recent pairs, then the events since the last fold
            var summarized = await SummarizeAsync(summary, history, events);
            var memory = summarized ?? summary;
            PastRuns.Add(WithGames(memory, games));
        }
        catch (Exception e)
        {
            Plugin.Log.LogError($"Could not keep the memory of the run: {e}");
            PastRuns.Add(WithGames(summary, games));
        }
    }

    /// <summary>
    /// Also bumps the generation, so any fold still waiting throws its result away.
    /// </summary>
    public static void Reset()
    {
        s_history.Clear();
        s_games.Clear();
        Summary = "";
        // Events from before this moment belong to the old run and are never folded into the new
        // one.
        s_eventsFoldedUntil = Time.time;
        s_generation++;
    }

    /// <summary>Records a finished exchange. Called once the answer has been spoken, so a cancelled turn leaves no trace.</summary>
    public static void Remember(string userLine, string answer)
    {
        s_history.Add(ChatMessage.User(userLine));
        s_history.Add(ChatMessage.Assistant(answer));

        //with the run summary on, the oldest pairs are folded into the summary before they are dropped
        var window = Mathf.Max(1, Plugin.MemoryPairs.Value);
        if (!Plugin.RunSummary.Value)
        {
            // With a window of 3 and 5 pairs, the oldest 2 pairs, 4 entries, are removed.
            if (Pairs > window) s_history.RemoveRange(0, (Pairs - window) * 2);   //two entries per pair
            return;
        }

        // A fold waits until at least four pairs are past the window, so each request summarizes a
        // batch.
        var overflow = Pairs - window;
        // Not awaited: the fold runs in the background and Remember returns at once.
        if (overflow >= BatchPairs && !s_folding && BingBongBrain.IsActive) FoldAsync(overflow);

        //a failing summary, a model that is offline or a reply nobody has heard yet must not grow the history without limit
        var cap = window + HardExtraPairs;
        // With a window of 6, at most 18 pairs are kept; beyond that the oldest go unsummarized.
        if (Pairs > cap) s_history.RemoveRange(0, (Pairs - cap) * 2);
    }

    /// <summary>The oldest pairs are written down into <see cref="Summary"/> and only removed once that has worked out, so a failed attempt changes nothing.</summary>
    private static async Task FoldAsync(int pairs)
    {
        s_folding = true;
        // Noted before the await, to tell whether a reset happened while the model was working.
        var generation = s_generation;
        // A copy of the entries, so new pairs added during the await are not part of this fold.
        var old = s_history.Take(pairs * 2).ToList();     //the oldest first, which is how a fold reads
        // Taken before the request, so events that happen while it runs are left for the next
        // fold.
        var until = Time.time;
        try
        {
            //the notable events since the last fold
            var events = BingBongJournal.Since(Guid.Empty, s_eventsFoldedUntil).Where(e => BingBongJournal.IsNotable(e.Event)).Select(e => e.Text).ToList();
            var result = await SummarizeAsync(Summary, old, events);

            //a new game or a fresh talk with him while the model was working means there are no pairs left to fold into a summary
            if (generation != s_generation || result == null) return;

            Summary = result;
            s_eventsFoldedUntil = until;
            // Removed by identity rather than by position, since pairs may have been added or
            // dropped by the cap meanwhile.
            foreach (var m in old) s_history.Remove(m);
            Plugin.Verbose($"Run memory updated ({pairs} pairs folded):\n{result}");
        }
        catch (ChatException e) { Plugin.Log.LogWarning($"Could not update the run memory ({e.Kind}): {e.Message}"); }
        catch (Exception e) { Plugin.Log.LogError($"Could not update the run memory: {e}"); }
        finally { s_folding = false; }
    }

    /// <summary>One request writes the old summary, the pairs and the notable observations back as one shorter summary.</summary>
    private static async Task<string?> SummarizeAsync(string summary, IReadOnlyList<ChatMessage> pairs, IReadOnlyList<string> events)
    {
        var me = Lang.Get("memory.me");                                               //the speaker's name inside the recent lines
        var recent = pairs.Select(m => m.Role == "assistant" ? me + ": " + m.Content : m.Content);
        var request = Lang.Get("memory.request", ("names", Lang.Get("memory.names")));
        var messages = MemorySummary.BuildRequest(Lang.Get("memory.system"), request, summary, recent, events, Lang.Get("memory.none"));

        //room for at least 600 tokens, and a low temperature for a plain summary
        var options = BingBongBrain.Options with { MaxTokens = Math.Max(600, Plugin.MaxReplyTokens.Value), Temperature = 0.3f };
        var reply = await ChatClient.CompleteAsync(await BingBongBrain.WithLoadedModel(BingBongBrain.Endpoint), messages, options);
        // The cleaned summary is cut to 900 characters; an empty result counts as a failure and
        // keeps the old lines.
        var text = MemorySummary.Clean(reply.Text, SummaryMaxChars);
        if (text.Length == 0) { Plugin.Log.LogWarning("The run memory came back empty; the old lines stay for now."); return null; }
        return text;
    }

    /// <summary>The older part of the run, written out as prose. Empty until the first fold, which a short conversation never reaches.</summary>
    public static string Summary { get; private set; } = "";
}

/// <summary>Resets the run memory when a new run begins, and notes each new segment reached.</summary>
internal sealed class RunTracker : MonoBehaviour
{
    /// <summary>How often the current segment is checked.</summary>
    private const float PollSeconds = 2f;

    /// <summary>
    /// Null until the first poll of a run, so entering the first segment is not reported as
    /// reaching one.
    /// </summary>
    private static Segment? s_segment;

    private float _nextPoll;

    private void Update()
    {
        if (Time.time < _nextPoll) return;
        _nextPoll = Time.time + PollSeconds;

        var map = MapHandler.Instance;
        if (map == null) return;
        var segment = map.GetCurrentSegment();
        // Only a change from a known segment is noted, with the place it leads to as the text.
        if (s_segment.HasValue && s_segment.Value != segment)
            BingBongJournal.Add(Guid.Empty, JournalEvent.Reached, "", 0, GameContext.Place(map));
        s_segment = segment;
    }

    private void OnEnable() => SceneManager.sceneLoaded += OnSceneLoaded;
    private void OnDisable() => SceneManager.sceneLoaded -= OnSceneLoaded;

    //A new scene is a new run, whoever is in it.
    private static void OnSceneLoaded(Scene scene, LoadSceneMode mode)
    {
        // Additive loads add to the current scene, so memory and the journal survive them.
        if (mode != LoadSceneMode.Single) return;     //additive scenes are not a new run
        s_segment = null;
        Commentator.FinishGame(showResult: false);     //a game in progress ends with the run
        HoloBoard.Hide();                              //and its board goes with it
        GameEvents.NewScene();
        // Run before the journal is cleared, since the last summary reads its notable events.
        RunMemory.EndRun();
        BingBongBrain.ResetConversation();
        BingBongJournal.Clear();
        BingBongWatcher.Clear();
    }
}
