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
using BingBongAI.Net;
using Xunit;

namespace BingBongAI.Tests
{
    public class LobbyTests
    {
        // The first player comes in (and hosts the room), then the second; the test types their lines as it goes.
        internal static (Game First, Game Second) Lobby(string firstCfg, string secondCfg)
        {
            string room = Stand.FreePort().ToString();
            var first = new Game(firstCfg, options: new[] { "--name", "Alice", "--room", room });
            Assert.True(Stand.Until(() => Stand.Listens(int.Parse(room))), "The room's relay listens.\n" + first.Output);
            return (first, new Game(secondCfg, options: new[] { "--name", "Bob", "--room", room }));
        }

        [Fact]
        public void GuestsQuestionsTypedSqueezedAndSpokenAreAnsweredByTheBrainForBothWithinTheRateLimits()
        {
            var (lobbyBrain, lobbyGuest) = Lobby(Stand.Cfg("Listen.Provider = local", $"Listen.LocalUrl = {Stand.Server}", "Coop.GuestMinSeconds = 3", "Coop.GuestPerMinute = 3"),
                Stand.Cfg("AI.Provider = deepseek", "Voice.Provider = off"));
            // Each answer is waited for (the brain answers one at a time); the typed waits are the gaps the limits see.
            lobbyGuest.Type("until [screen] Alice's game is Bing Bong's brain in this lobby.\npress T\ntype Where is the campfire?\nuntil [heard]\n"
                + $"wait 4\nsqueeze\nwait 1\npress T\ntype Too soon?\nuntil [heard]\nwait 1\nmic {SpokenQuestionTests.Question}\n{SpokenQuestionTests.Speak}"
                + "until [heard]\npress T\ntype One too many?\nuntil Message: Too many questions");
            var (guest, brain) = (lobbyGuest.End(), lobbyBrain.End());
            Assert.Contains("[screen] Alice's game is Bing Bong's brain in this lobby.", guest.Output);
            Assert.Contains("Bing Bong's brain in this lobby: Alice (actor 1, this game).", brain.Output);
            string heard = Regex.Match(guest.Output, @"\[screen\] Heard: (.+)").Groups[1].Value;
            Assert.StartsWith("where", heard);
            Assert.Contains("Heard from Bob: " + heard, brain.Output);
            foreach (var run in new[] { brain, guest })
            {
                // Both games show the answers and play their voice: the brain's own, the guest's decoded from Opus.
                foreach (string said in new[] { "Bob asks you: Where is the campfire?", "Bob squeezes you.", "Bob asks you: " + heard })
                    Assert.Contains("[subtitle] You said: " + said, Stand.Flat(run.Output));
                Assert.Equal(3, Stand.Count(run.Output, "[heard]"));
                Assert.DoesNotContain("asks you: Too soon", Stand.Flat(run.Output));
                Assert.DoesNotContain("asks you: One too many", Stand.Flat(run.Output));
            }
            // One second after the last (GuestMinSeconds 3), then a fourth in the minute (GuestPerMinute 3).
            Assert.Equal(2, Stand.Count(guest.Output, "Message: Too many questions: wait a little before asking the lobby's brain again."));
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
            var (inAlice, inBob) = LobbyTests.Lobby(Stand.Cfg("Coop.ShareAi = False"),
                Stand.Cfg($"AI.BaseUrl = http://127.0.0.1:{((IPEndPoint)silentAi.LocalEndpoint).Port}/v1", "Debug.LogPrompts = True"));
            inAlice.Until("[screen] Bob's game is Bing Bong's brain in this lobby.");
            inBob.Type("until Bing Bong's brain in this lobby: Bob\npress F6\nshow\npress F6");
            inAlice.Type("press T\ntype Are you there?");
            inBob.Until("[user] Alice asks you: Are you there?");
            var bob = inBob.End();
            inAlice.Until("Nobody in this lobby is Bing Bong's brain any more.");
            inAlice.Type("skip 61");
            inAlice.Until("[screen] The lobby's brain did not answer in time.");
            var alice = inAlice.End();
            Assert.Contains("Bing Bong's brain in this lobby: Bob (actor 2, this game).", bob.Output);
            Assert.Contains("  Your game is Bing Bong's brain in this lobby.", bob.Output);
            Assert.Contains("[user] Alice asks you: Are you there?", bob.Output);
            string after = alice.Output[alice.Output.IndexOf("> type Are you there?")..];
            Assert.Contains("[screen] Bob's game is Bing Bong's brain in this lobby.", alice.Output);
            Assert.Matches(@"Nobody in this lobby is Bing Bong's brain any more\.[\s\S]*> skip 61[\s\S]*\[screen\] The lobby's brain did not answer in time\.", after);
        }
    }
}
