// The spoken question (hold Y, speak, let go) through the plug-in as the host example loads it: the microphone
// stand-in plays a sentence said by espeak-ng, the stand-in server hears it (pocketsphinx); and the rules it rests on.
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using BingBongAI.Voice;
using Xunit;

namespace BingBongAI.Tests
{
    public class SpokenQuestionTests
    {
        static readonly Lazy<string> s_question = new(() =>
        {
            string wav = Path.Combine(Path.GetTempPath(), $"bingbong-question-{Environment.ProcessId}.wav");
            var sh = Process.Start("sh", new[] { "-c", $"espeak-ng -s 120 -v en-us --stdout 'where is the campfire' | sox - -r 16000 -c 1 -b 16 '{wav}'" });
            sh.WaitForExit();
            return wav;
        });

        /// <summary>"Where is the campfire" said by espeak-ng, as the microphone stand-in takes it (16 kHz mono 16-bit).</summary>
        internal static string Question => s_question.Value;

        internal const string Speak = "hold Y\nwait 2.5\nrelease Y\n";

        [Fact]
        public async Task SpokenQuestionIsHeardShownAndAskedThroughLocalAndServerRecognition()
        {
            var local = Task.Run(() => Stand.Host(Stand.Cfg("Listen.Provider = local", $"Listen.LocalUrl = {Stand.Server}"), $"mic {Question}\n{Speak}until [subtitle] You said"));
            var server = Task.Run(() => Stand.Host(Stand.Cfg("Listen.Provider = server", $"Listen.OwnServerUrl = {Stand.Server}"),
                $"mic {Question}\n{Speak}until [subtitle] You said", new() { ["listen-server"] = "sk-listen" }));
            foreach (var run in new[] { await local, await server })
            {
                string heard = Regex.Match(run.Output, @"\[screen\] Heard: (.+)").Groups[1].Value;
                Assert.StartsWith("where", heard);
                Assert.Contains("[subtitle] You said: Scout asks you: " + heard, Stand.Flat(run.Output));
                Assert.Matches(@"\[heard\] [\d.]+ s \(pitch 1.25\) from Bing Bong AI speech", run.Output);
            }
        }

        [Fact]
        public async Task ListenOffSilenceAndADownRecognizerEachSayWhy()
        {
            string down = $"Listen.LocalUrl = http://127.0.0.1:{Stand.FreePort()}/v1";
            var off = Task.Run(() => Stand.Host(Stand.Cfg(), $"mic {Question}\n{Speak}wait 1"));
            // A silent recording is dropped before the recognizer is asked: a down one does not show.
            var silent = Task.Run(() => Stand.Host(Stand.Cfg("Listen.Provider = local", down), Speak + "wait 1"));
            var unreachable = Task.Run(() => Stand.Host(Stand.Cfg("Listen.Provider = local", down), $"mic {Question}\n{Speak}until Nothing answers"));
            Assert.Contains("[screen] Listening is switched off. Press F6 and choose a service on the Listen tab.", (await off).Output);
            Assert.Contains("[screen] Nothing was heard. Speak a little longer and louder.", (await silent).Output);
            Assert.DoesNotContain("Nothing answers", (await silent).Output);
            Assert.Contains("[screen] Nothing answers at 127.0.0.1", (await unreachable).Output);
            Assert.DoesNotContain("Scout asks you", (await off).Output + (await silent).Output + (await unreachable).Output);
        }

        [Fact]
        public void PhantomTranscriptsAreDropped()
        {
            foreach (string phantom in new[] { "", " . ", "Thanks for watching!", "Subtitles by the Amara.org community", "Продолжение следует..." })
                Assert.True(TranscriptionClient.IsPhantom(phantom), phantom);
            Assert.False(TranscriptionClient.IsPhantom("Where is the campfire?"));
        }
    }
}
