// A typed question and a squeeze, through the plug-in as the host example loads it (the stand-in server as the AI,
// 003 or espeak-ng as the voice), and the branches they rest on.
using System;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BingBongAI.Ai;
using Xunit;

namespace BingBongAI.Tests
{
    /// <summary>
    /// The tests start a host with Stand.Host, passing a config from Stand.Cfg and a script of
    /// commands, and then check the text it printed. The AI echoes each prompt back after "You
    /// said: ", so every expected reply below is the plug-in's own framing of the question.
    /// </summary>
    public class AskTests
    {
        [Fact]
        public void TypedQuestionIsAnsweredAloudSubtitledAndRemembered()
        {
            // The second question is typed only after the first answer's subtitle has appeared.
            // That way the last prompt logged (Debug.LogPrompts) must already carry the first
            // exchange as history.
            var run = Stand.Host(Stand.Cfg("Debug.LogPrompts = True"), "press T\ntype Where are we going?\nuntil [subtitle] You said\npress T\ntype And then?\nuntil [subtitle] You said");
            // The question reaches the AI prefixed with "Scout asks you: ", and the echo returns
            // that prefix in the subtitle.
            Assert.Contains("[subtitle] You said: Scout asks you: Where", run.Output);
            Assert.Contains("[subtitle] You said: Scout asks you: And", run.Output);
            // 003's 16 kHz voice, heard at the default pitch 1.25.
            byte[] wav = File.ReadAllBytes(Directory.GetFiles(run.Sounds).Order().First());
            // Bytes 24 to 27 of a WAV header hold the sample rate. 16000 × 1.25 = 20000, so the
            // saved file carries the pitched rate, not the voice's own.
            Assert.Equal(20000, BitConverter.ToInt32(wav, 24));
            Assert.True(wav.Length > 20000, "a second of speech at least");
            // Takes the last logged prompt, which is the one for the second question.
            string second = run.Output[run.Output.LastIndexOf("Prompt:")..];
            // The history alternates [user] and [assistant] turns split by "---" lines. The stored
            // assistant turn is the echoed reply, not a new text.
            Assert.Contains("[user] Scout asks you: Where are we going?\n---\n[assistant] You said: Scout asks you: Where are we going?\n---\n[user] Scout asks you: And then?", second);
        }

        [Fact]
        public void SqueezeMakesHimRemarkAloud()
        {
            // With Voice.Provider set to windows, the remark is spoken through WindowsVoice, and
            // the [heard] line must report its length and the pitch.
            var run = Stand.Host(Stand.Cfg("Voice.Provider = windows"), "squeeze\nuntil [subtitle] You said");
            Assert.Contains("[subtitle] You said: Scout squeezes you. Say", run.Output);
            Assert.Matches(@"\[heard\] [\d.]+ s \(pitch 1.25\) from Bing Bong AI speech", run.Output);
        }

        [Fact]
        public async Task MessagesSayWhyHeDoesNotAnswer()
        {
            // The three hosts run side by side. Awaiting a finished Task twice just returns its
            // result again. Here T is first pressed after moving 100 away, which must give "not
            // near you"; after take, the question must fail with nothing answering at the
            // configured address.
            var down = Task.Run(() => Stand.Host(Stand.Cfg("AI.BaseUrl = http://127.0.0.1:9/v1"),
                "drop\nmove 100 0 0\nwait 1\npress T\nmove 0 0 0\ntake\npress T\ntype Hello?\nuntil Nothing answers"));
            // The extra dictionary sets "custom" to "bad-key", which the server refuses, as the
            // Unauthorized checks in ClientTests show.
            var badKey = Task.Run(() => Stand.Host(Stand.Cfg(), "press T\ntype Hello?\nuntil refused the key", new() { ["custom"] = "bad-key" }));
            // With the AI switched off, a squeeze must still give the game's own "Bing Bong!"
            // line, and T must give the hint to press F6.
            var off = Task.Run(() => Stand.Host(Stand.Cfg("AI.Enabled = False"), "squeeze\nwait 1\npress T\nwait 1"));
            Assert.Contains("[screen] Bing Bong is not near you", (await down).Output);
            Assert.Contains("[screen] Nothing answers at 127.0.0.1:9.", (await down).Output);
            Assert.Contains("[screen] The AI service refused the key.", (await badKey).Output);
            Assert.Contains("[subtitle] Bing Bong!", (await off).Output);
            Assert.Contains("[screen] Bing Bong AI is switched off. Press F6", (await off).Output);
        }

        [Fact]
        public void ReplyIsCleanedAndCutToTheLengthSetting()
        {
            // The sentence is 29 characters long, so 12 repeats make a 348-character question. The
            // echo of that is longer than the short reply setting allows.
            string question = string.Concat(Enumerable.Repeat("Is the summit far from here? ", 12));
            var run = Stand.Host(Stand.Cfg("AI.ReplyLength = short", "Voice.Provider = off", "Debug.VerboseLogging = True"), $"press T\ntype {question}\nuntil [subtitle] You said");
            // Verbose logging writes "Bing Bong (n s): text"; group 1 is the text as spoken.
            string said = Regex.Match(run.Output, @"Bing Bong \([\d.]+ s\): (.*)").Groups[1].Value;
            Assert.StartsWith("You said: Scout asks you: Is the summit far from here? Is", said);
            // The cut reply must end on "here?", a whole sentence. So when sentences fit, the cut
            // falls between sentences and adds no ellipsis.
            Assert.InRange(said.Length, 67, 200);
            Assert.EndsWith("here?", said);
            // Clean must drop the <think> block, the ** markup, the (giggles) and *hops* stage
            // directions, and the spaces they leave.
            Assert.Equal("Up we go! Hold on tight.", ReplyCleaner.Clean("<think>Plan.</think>Up we **go**! (giggles) Hold on tight. *hops*", 320));
            // A leading "Bing Bong:" label and the quotes around the line are removed.
            Assert.Equal("Hold on tight!", ReplyCleaner.Clean("Bing Bong: \"Hold on tight!\"", 320));
            // With a limit of 30, "Up we go, hold on tight and…" is 28 characters. Adding " never"
            // would give 34, so the cut falls at the last whole word and "…" is added.
            Assert.Equal("Up we go, hold on tight and…", ReplyCleaner.Clean("Up we go, hold on tight and never let go", 30));
        }

        [Fact]
        public void OlderPairsAreFoldedIntoTheRunMemory()
        {
            // The fifth pair sets off the fold of four; the sixth question comes once it is in.
            string asks = string.Concat(new[] { "One", "Two", "Three", "Four", "Five" }.Select(q => $"press T\ntype Question {q}?\nuntil [subtitle] You said\n"));
            // AI.MemoryPairs = 1 keeps one question and answer pair word for word in the prompt.
            var run = Stand.Host(Stand.Cfg("AI.MemoryPairs = 1", "Voice.Provider = off", "Debug.LogPrompts = True", "Debug.VerboseLogging = True"),
                asks + "until Run memory updated\npress T\ntype Question Six?\nuntil [subtitle] You said");
            string last = run.Output[run.Output.LastIndexOf("Prompt:")..];
            // The summary is itself an echo of the fold request, so its first item begins "You
            // said: The memory so far:".
            Assert.Contains("What has happened on this climb so far:\n- You said: The memory so far:", last);
            // Question Four went into the fold, while Five, the one kept pair, still shows as a
            // [user] turn.
            Assert.DoesNotContain("Question Four", last);
            Assert.Contains("[user] Scout asks you: Question Five?", last);
            // MemorySummary.Clean must drop the "Summary:" heading, turn "1." into "- " and strip
            // the bold. At 40 characters it keeps 35 ("- Climbed to the shore" plus "- Lit a fire"
            // and a newline), because the third line would make 59.
            Assert.Equal("- Climbed to the shore\n- Lit a fire", MemorySummary.Clean("Summary:\n1. **Climbed** to the shore\n- Lit a fire\n- A third fact too long", 40));
        }
    }
}
