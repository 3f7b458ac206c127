// The lobby brain: two players' games (two host processes, the first one hosting the room's relay) in one room,
// one answering for both; and the rules it rests on: the election, the guests' rate limits, the brain leaving,
// the Opus round trip of the voice.
using System;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.InteropServices;
using System.Runtime.Loader;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BingBongAI.Net;
using Xunit;

namespace BingBongAI.Tests
{
    public class LobbyTests
    {
        static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        static string Flat(string output) => Regex.Replace(output, @"\n +", " ");

        // The first player comes in (and hosts the room), then the second; both run their scripts to the end.
        internal static (HostRun First, HostRun Second) Lobby(string firstCfg, string firstScript, string secondCfg, string secondScript)
        {
            string room = SpokenQuestionTests.FreePort().ToString();
            var first = Task.Run(() => Stand.Host(firstCfg, firstScript, options: new[] { "--name", "Alice", "--room", room }));
            for (int i = 0; i < 200 && !first.IsCompleted; i++, Thread.Sleep(100))
                try { using (new TcpClient("127.0.0.1", int.Parse(room))) break; }
                catch (SocketException) { }
            var second = Stand.Host(secondCfg, secondScript, options: new[] { "--name", "Bob", "--room", room });
            return (first.Result, second);
        }

        [Fact]
        public void GuestsQuestionsTypedSqueezedAndSpokenAreAnsweredByTheBrainForBothWithinTheRateLimits()
        {
            var (brain, guest) = Lobby(Stand.Cfg("Listen.Provider = local", $"Listen.LocalUrl = {Stand.Server}", "Coop.GuestMinSeconds = 3", "Coop.GuestPerMinute = 3"),
                "wait 28",
                Stand.Cfg("AI.Provider = deepseek", "Voice.Provider = off"),
                "wait 4\npress T\ntype Where is the campfire?\nwait 4\nsqueeze\nwait 1\npress T\ntype Too soon?\nwait 3\n"
                + $"mic {SpokenQuestionTests.Question}\n{SpokenQuestionTests.Speak}wait 5\npress T\ntype One too many?\nwait 2");
            Assert.Contains("[screen] Alice's game is Bing Bong's brain in this lobby.", guest.Output);
            Assert.Contains("Bing Bong's brain in this lobby: Alice (actor 1, this game).", brain.Output);
            string heard = Regex.Match(guest.Output, @"\[screen\] Heard: (.+)").Groups[1].Value;
            Assert.StartsWith("where", heard);
            Assert.Contains("Heard from Bob: " + heard, brain.Output);
            foreach (var run in new[] { brain, guest })
            {
                // Both games show the answers and play their voice: the brain's own, the guest's decoded from Opus.
                foreach (string said in new[] { "Bob asks you: Where is the campfire?", "Bob squeezes you.", "Bob asks you: " + heard })
                    Assert.Contains("[subtitle] You said: " + said, Flat(run.Output));
                Assert.Equal(3, Count(run.Output, "[heard]"));
                Assert.DoesNotContain("asks you: Too soon", Flat(run.Output));
                Assert.DoesNotContain("asks you: One too many", Flat(run.Output));
            }
            // One second after the last (GuestMinSeconds 3), then a fourth in the minute (GuestPerMinute 3).
            Assert.Equal(2, Count(guest.Output, "Message: Too many questions: wait a little before asking the lobby's brain again."));
        }

        [Fact]
        public void OpusRoundTripKeepsTheVoice()
        {
            AssemblyLoadContext.Default.ResolvingUnmanagedDll += (_, name) => name == "opus_egpv" ? NativeLibrary.Load("libopus.so.0") : IntPtr.Zero;
            // A second of a 440 Hz tone at 22.05 kHz (a voice's rate) comes back at Opus's 24 kHz, as loud, at its pitch.
            float[] tone = Enumerable.Range(0, 22050).Select(i => 0.5f * MathF.Sin(2 * MathF.PI * 440 * i / 22050)).ToArray();
            byte[] clip = VoiceCodec.Encode(tone, 22050, 20000);
            Assert.InRange(clip.Length, 1000, 5000);
            var (samples, rate) = VoiceCodec.Decode(clip);
            Assert.Equal(24000, rate);
            Assert.Equal(24000, samples.Length);
            float[] middle = samples[4000..20000];
            Assert.InRange(Math.Sqrt(middle.Average(s => s * s)), 0.3, 0.42);
            Assert.InRange(Enumerable.Range(1, middle.Length - 1).Count(i => middle[i - 1] < 0 != middle[i] < 0), 580, 594);
            // A clip cut short decodes up to its last whole packet.
            Assert.Equal(24000 - 480, VoiceCodec.Decode(clip[..^10]).Samples.Length);
        }
    }

    // Apart from LobbyTests, so the two lobbies run side by side.
    public class LobbyElectionTests
    {
        [Fact]
        public void TheSharingPlayerIsElectedAndAQuestionToABrainThatLeftGivesUp()
        {
            using var silentAi = new TcpListener(IPAddress.Loopback, 0);
            silentAi.Start();
            // Alice, the room's master, does not share her AI: Bob, who does, is the brain. His AI never answers; he leaves.
            var (alice, bob) = LobbyTests.Lobby(Stand.Cfg("Coop.ShareAi = False"), "wait 6\npress T\ntype Are you there?\nwait 8\nskip 61",
                Stand.Cfg($"AI.BaseUrl = http://127.0.0.1:{((IPEndPoint)silentAi.LocalEndpoint).Port}/v1", "Debug.LogPrompts = True"), "wait 3\npress F6\nshow\npress F6\nwait 7");
            Assert.Contains("Bing Bong's brain in this lobby: Bob (actor 2, this game).", bob.Output);
            Assert.Contains("  Your game is Bing Bong's brain in this lobby.", bob.Output);
            Assert.Contains("[user] Alice asks you: Are you there?", bob.Output);
            string after = alice.Output[alice.Output.IndexOf("> type Are you there?")..];
            Assert.Contains("[screen] Bob's game is Bing Bong's brain in this lobby.", alice.Output);
            Assert.Matches(@"Nobody in this lobby is Bing Bong's brain any more\.[\s\S]*> skip 61[\s\S]*\[screen\] The lobby's brain did not answer in time\.", after);
        }
    }
}
