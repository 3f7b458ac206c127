// The jobs that start from the game: reactions, game events, the basketball commentator and his scoreboard, the
// guinea pigs and the run memory, each set off by a typed line that makes the stand-in game do the thing (the patched
// game methods run), through the plug-in as the host example loads it; and the rules they rest on.
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using Xunit;

namespace BingBongAI.Tests
{
    /// <summary>
    /// The config always turns voice off and verbose logging on; any extra lines come after those
    /// two.
    /// </summary>
    static class GameJobs
    {
        // The stand-in server as the AI, no voice (subtitles only), and the plug-in's decisions in the log.
        public static string Cfg(params string[] lines) => Stand.Cfg(new[] { "Voice.Provider = off", "Debug.VerboseLogging = True" }.Concat(lines).ToArray());

        // "speaks up" or "keeps quiet this time" (the chance): the remark decided on, for what was said.
        public static MatchCollection Decisions(string output, string said) => Regex.Matches(output, @"Bing Bong (speaks up|keeps quiet this time) \(\w+\): " + said);
    }

    /// <summary>
    /// Game moments are turned into remarks; each test checks what was said, what was kept quiet,
    /// and how often.
    /// </summary>
    public class ReactionAndEventTests
    {
        [Fact]
        public void ReactionsSpeakUpOnFireCookingThrowsFallsAndWaterUnderTheirCooldowns()
        {
            // Game events are off here, so only reactions speak. The skip lines move game time
            // forward past or inside the cooldowns described beside the script.
            var run = Stand.Host(GameJobs.Cfg("AI.GameEvents = False"),
                "throw 1\nskip 3\nwait 2\ntake\ncampfire\nskip 30\nwait 1\nmove 20 0 0\nskip 20\n"   // the smoke: silent, 20 s not gone since the throw
                + "move 100 30 0\ndrop\nskip 4\n"                                             // a fall: silent, throws and falls rest 60 s
                + "take\nmove 20 0 0\nwater\nskip 6\nwait 1\nskip 25\nmove 100 30 0\ndrop\nskip 4\nwait 1\n"
                + "skip 21\nrun\ncampfire\nwait 1");
            string o = run.Output;
            // Each of these five moments must be reacted to exactly once and answered with the
            // "This just happened to you" framing.
            foreach (string said in new[] { "Scout threw you hard", "you got cooked", "Scout carried you into the water", "you fell 30 m",
                                            "Scout is holding you over the fire" })
            {
                Assert.Single(Regex.Matches(o, @"reacts \(\w+\): " + Regex.Escape(said)));
                Assert.Contains("You said: This just happened to you: " + said, o);
            }
            // Both 30 m drops are written to the journal, though only one draws a remark.
            Assert.Equal(2, Stand.Count(o, "Bing Bong journal: Fell  30"));
            // The first fall is silent because of the throw's 60-second rest. The remark "you
            // fell" comes from the second drop, after the water one, and is counted under Throw.
            Assert.True(o.IndexOf("reacts (Water)") < o.IndexOf("reacts (Throw): you fell"), "the first fall came within the 60 s after the throw");
            // Holding over the fire is remarked on only after the run command, since the first
            // smoke came too soon after the throw.
            Assert.True(o.IndexOf("> run") < o.IndexOf("reacts (Fire): Scout is holding"), "the first smoke came within 20 s of the throw's remark");
            // Five remarks give five subtitles; the silent moments add none.
            Assert.Equal(5, Stand.Count(o, "[subtitle] You said: This just happened to"));
        }

        [Fact]
        public void GameEventsAreRemarkedOnAtMostOncePerGameEventMinutes()
        {
            // With AI.GameEventMinutes = 1, skip 61 between events puts each one past the minute.
            // The eight scouts passing out together all fall in the same minute.
            var run = Stand.Host(GameJobs.Cfg("AI.Reactions = False", "AI.GameEventMinutes = 1"),
                string.Concat(Enumerable.Range(1, 8).Select(i => $"scout A{i}\n")) + string.Concat(Enumerable.Range(1, 8).Select(i => $"passout A{i}\n"))
                + "wait 2\nskip 61\nwakeup A1\nwait 1\nskip 61\ndie A1\nwait 1\nskip 61\nrevive A1\nwait 1\nskip 61\ncampfire\nwait 1\nskip 63\n"
                + "stage\nskip 2\nwait 1\nskip 61\nphoto\nwait 1\nskip 61\ncapybara\nskip 2\nwait 1\nskip 91\nbugle\nwait 1\nskip 91\nmirage\nwait 1");
            string o = run.Output;
            // Passing out: the chance until one is said, then nothing more within the minute.
            var passedOut = GameJobs.Decisions(o, @"A\d passed out").Select(m => m.Groups[1].Value).ToList();
            // The decisions for passing out may keep quiet for a while, but one must speak up, and
            // it must be the last one.
            Assert.Equal("speaks up", passedOut.Last());
            Assert.Single(passedOut, "speaks up");
            // Each later event comes after a full minute, so each is decided on exactly once.
            foreach (string said in new[] { "A1 came to", "A1 died", "A1 was revived", "the campfire was lit", "the scouts reached Alpine",
                                            "you are in the photo with Scout", "you met a capybara", "Scout blew the bugle to serenade a capybara",
                                            "the capybara turned out to be a mirage" })
                Assert.Single(GameJobs.Decisions(o, Regex.Escape(said)));
            // Every remark that speaks up must come back as a reply with its text after "You
            // said:".
            foreach (Match spoken in Regex.Matches(o, @"Bing Bong speaks up \(\w+\): ([^\n]+)"))
                Assert.Matches(@"Bing Bong \([\d.]+ s\): You said: [^\n]*" + Regex.Escape(spoken.Groups[1].Value.Trim()), o);
        }

        [Fact]
        public void SwitchedOffReactionsEventsScoreboardAndMissingPigsModStaySilent()
        {
            // Reactions, game events and the scoreboard are off, and no --pigs option is given.
            var run = Stand.Host(GameJobs.Cfg("AI.Reactions = False", "AI.GameEvents = False", "AI.Scoreboard = False"),
                "campfire\nskip 1\nthrow 1\nskip 3\nscout Anna\npassout Anna\ndie Anna\nstage\nskip 3\npig summon Pip\npig sleep Pip\npig pet Pip\n"
                + Stand.Times(5, "hoop\nwait 0.5\nskip 9.5") + "look\npress F6\nwait 1\nclick Behaviour\nwait 1\nshow");
            string o = run.Output;
            // The journal still records the smoke and the throw when reactions are off.
            Assert.Contains("Bing Bong journal: Smoking Scout", o);
            Assert.Contains("Bing Bong journal: Thrown Scout 100", o);
            Assert.DoesNotContain("reacts (", o);
            // An empty pattern matches every decision, so no remark was decided on at all.
            Assert.Empty(GameJobs.Decisions(o, ""));
            // The commentator keeps talking; only the board is switched off, so look finds no
            // screen.
            Assert.Contains("Commentator: Scout scores", o);
            Assert.Contains("[look] No screen stands in the world.", o);
            Assert.Contains("The guinea pigs mod is not installed.", o);
        }

    }

    public class CommentatorTests
    {
        [Fact]
        public void CommentatorRemarksRestsAndKeepsTheBoardsScores()
        {
            // The commentator remarks for one minute, then rests for one (CommentatorMinutes and
            // CommentatorRestMinutes). The 20 hoops 10 s apart fill more than three minutes.
            var run = Stand.Host(GameJobs.Cfg("AI.CommentatorMinutes = 1", "AI.CommentatorRestMinutes = 1", "Debug.LogPrompts = True"),
                "hoop\nwait 1\nlook\nskip 9\nmiss\nwait 1\nskip 9\nlook\n" + Stand.Times(20, "hoop\nwait 0.5\nskip 9.5") + "look\nskip 122\nlook\nsqueeze\nwait 1");
            string o = run.Output;
            // After one hoop the board shows 1 of 1, with one of the five streak dots filled.
            Assert.Contains("[look] Bing Bong AI scoreboard: BASKETBALL | 00:01 | Scout | 1 | of 1 | streak | ●○○○○", o);
            // After the miss it shows 1 of 2, and the streak dots are empty.
            Assert.Matches(@"\[look\] Bing Bong AI scoreboard: BASKETBALL \| 00:\d\d \| Scout \| 1 \| of 2 \| streak \| ○○○○○", o);
            // Twenty hoops in a row give 21 of 22 with "20 in a row", and the dots stop at five
            // filled.
            Assert.Matches(@"\[look\] Bing Bong AI scoreboard: BASKETBALL \| 0\d:\d\d \| Scout \| 21 \| of 22 \| 20 in a row \| ●●●●●", o);
            // After 122 s with no shot the board shows FINAL with the same score, and the game
            // goes to the journal and the next prompt.
            Assert.Matches(@"\[look\] Bing Bong AI scoreboard: BASKETBALL \| FINAL · 0\d:\d\d \| Scout \| 21 \| of 22 \| 20 in a row \| ●●●●●", o);
            Assert.Contains("Bing Bong journal: Basketball  0 Scout 21 of 22", o);
            Assert.Contains("- Basketball games this climb: Scout 21 of 22.", o);
            // The prompt asks him to mention the scoreboard only once during the game.
            Assert.Single(Regex.Matches(o, "Commentator: [^\n]*Mention the scoreboard"));
            // The first remark a minute into the commentary says he rests; for a minute he skips, then he is back.
            int rest = o.IndexOf("Commentator takes a break for 1 min.");
            Assert.True(rest > 0, "a break");
            Assert.Matches(@"Commentator takes a break for 1 min\.\n[^\n]*Commentator: [^\n]*you are taking a break\.", o);
            int skipped = o.IndexOf("Commentator skips (on a break)", rest);
            Assert.True(skipped > 0 && o.IndexOf("Commentator: Scout scores", skipped) > 0, "silent during the break, back after it");
        }

        [Fact]
        public void TheBoardReachesTheOtherPlayersGameInTheLobby()
        {
            // Lobby starts two hosts in one lobby, Alice's game and the other player's, each with
            // the default job config.
            var (alice, inOther) = LobbyTests.Lobby(GameJobs.Cfg(), GameJobs.Cfg());
            inOther.Until("[screen] Alice's game is Bing Bong's brain in this lobby.");
            alice.Type("hoop\nwait 1\nhoop");
            const string board = @"\[look\] Bing Bong AI scoreboard: BASKETBALL \| 00:0\d \| Alice \| 2 \| of 2 \| streak \| ●●○○○";
            // Types look every half second until the other game's board shows Alice's 2 of 2, with
            // a limit of 30.
            Stand.Until(() => { inOther.Type("look"); Thread.Sleep(500); return Regex.IsMatch(inOther.Output, board); }, 30);
            var other = inOther.End();
            alice.End();
            Assert.Matches(board, other.Output);
        }
    }

    public class PigTests
    {
        [Fact]
        public void PigsAreDescribedAndRemarkedOnByWeightAtMostOncePerPigRemarkMinutes()
        {
            // Ten rounds of petting (said 15% of the time), ten of waking it to a nip (60%), two minutes apart.
            var run = Stand.Host(GameJobs.Cfg("AI.PigRemarkMinutes = 2", "Debug.LogPrompts = True"),
                "pig summon Pip shy carrot\npig beg Pip\nskip 7\nwait 1\nsqueeze\nwait 1\nskip 121\n"
                + Stand.Times(10, Stand.Times(20, "pig pet Pip") + "pig feed Pip\nwait 0.5\nskip 121")
                + Stand.Times(10, Stand.Times(10, "pig sleep Pip\npig pet Pip") + "pig feed Pip\nwait 0.5\nskip 121"), options: new[] { "--pigs" });
            string o = run.Output;
            Assert.Contains("- Guinea pigs nearby: Pip (Scout's; shy) is begging Scout for a treat.", o);
            // The setup ends with one skip 121 and each of the 20 rounds ends with another. The 21
            // splits give 22 pieces, and dropping the first and last leaves the 20 rounds.
            string[] rounds = o.Split("> skip 121")[1..^1];
            Assert.Equal(20, rounds.Length);
            foreach (string round in rounds)
            {
                var decided = Regex.Matches(round, @"Bing Bong (speaks up|keeps quiet this time) \(Pigs\)").Select(m => m.Groups[1].Value).ToList();
                // Within a round, at most one decision speaks up, and if one does it is the last,
                // since AI.PigRemarkMinutes = 2 silences the rest.
                Assert.True(decided.IndexOf("speaks up") is var said && (said < 0 || said == decided.Count - 1), "nothing more about the pigs within the two minutes");
            }
            // The first ten rounds are petting and the last ten are nips. Quiet tries are counted
            // to compare the two chances.
            int quietPetted = rounds[..10].Sum(r => Regex.Matches(r, @"keeps quiet this time \(Pigs\): Scout petted Pip\.").Count);
            int quietNipped = rounds[10..].Sum(r => Regex.Matches(r, @"keeps quiet this time \(Pigs\): Pip nipped Scout\.").Count);
            // Petting is said 15% of the time and a nip 60%, so petting should pile up more quiet
            // tries before one is said.
            Assert.True(quietPetted > quietNipped, $"petting is said less often ({quietPetted} silent tries) than a nip ({quietNipped})");
            // At least nine of the ten nip rounds must end with the nip said.
            Assert.True(Regex.Matches(o, @"speaks up \(Pigs\): Pip nipped Scout\.").Count >= 9, "a nip is said again every round");
            Assert.Matches(@"Bing Bong \([\d.]+ s\): You said: About the guinea pigs: Pip nipped Scout\.", o);
        }

    }

    public class RunMemoryTests
    {
        [Fact]
        public void RunMemoryFoldsIsKeptAsAPastRunAndIsForgotten()
        {
            // Thirty earlier climbs, written newest first: "climb 30" at 10:30 down to "climb 1"
            // at 10:01.
            string earlier = "[" + string.Join(",", Enumerable.Range(1, 30).Reverse().Select(i => $"{{\"Date\":\"01.01 10:{i:00}\",\"Summary\":\"climb {i}\"}}")) + "]";
            // One pair kept in the prompt, so five squeezes give one fold of four. run keeps this
            // climb as a past run, and five more squeezes fold again. AI.PastRuns = 2 puts two
            // past climbs in the prompt.
            var run = Stand.Host(GameJobs.Cfg("AI.MemoryPairs = 1", "AI.PastRuns = 2", "Debug.LogPrompts = True"),
                Stand.Times(5, "squeeze\nuntil Bing Bong (") + "until Run memory updated\nrun\nuntil Bing Bong will remember this run.\n" + Stand.Times(5, "squeeze\nuntil Bing Bong (")
                + "until Run memory updated\npress F6\nwait 1\nclick Memory\nwait 1\nshow\nclick Forget this climb\nwait 1\nshow\nclick Forget earlier climbs\nwait 1\nshow",
                files: new() { ["appdata/BingBongAI/memories.json"] = earlier });
            string o = run.Output;
            // Two folds, each of four pairs, one before run and one after.
            Assert.Equal(2, Regex.Matches(o, @"Run memory updated \(4 pairs folded\)").Count);
            Assert.Contains("Bing Bong will remember this run.", o);
            // The next run's prompt: the newest two of the (at most 30) earlier runs.
            string prompt = o[o.IndexOf("> run")..];
            prompt = prompt[prompt.IndexOf("Prompt:")..prompt.IndexOf("[user]")];
            // After run, the prompt lists the climb just kept, dated now, and then climb 30, the
            // newest of the file's thirty.
            Assert.Matches(@"What you remember from earlier climbs:\n\d\d\.\d\d \d\d:\d\d: - You said: The memory so far:[^\n]*\n01\.01 10:30: climb 30\n\n", prompt);
            Assert.Matches(@"  Remembered so far: - You said: The memory so far:[^\n]*\n(.*\n)*  30 climbs remembered\. Latest, \d\d\.\d\d \d\d:\d\d: - You said", o);
            // After "Forget this climb", the summary is empty and the 30 earlier climbs remain.
            Assert.Contains("  Nothing folded into the summary yet.\n  30 climbs remembered.", o);
            Assert.Contains("  No earlier climbs remembered yet.", o);
            // After "Forget earlier climbs", memories.json holds an empty array.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(run.AppData, "memories.json")).Trim());
        }
    }
}
