// The settings window (F6) as the plug-in opens it in the host example: each tab's controls pressed by their labels,
// their settings read back from the .cfg, their effects from the output; and the rules the tabs rest on.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading.Tasks;
using BingBongAI.Secrets;
using Xunit;

namespace BingBongAI.Tests
{
    /// <summary>
    /// Tests drive the host with scripted key presses, clicks and typed fields, then check both the
    /// printed output and the .cfg the plug-in left behind, parsed by Settings.
    /// </summary>
    public class SettingsWindowTests
    {
        // The .cfg after the run, as "Section.Key" → value.
        static Dictionary<string, string> Settings(HostRun run)
        {
            var found = new Dictionary<string, string>();
            string section = "";
            // A "[Section]" line sets the section for the lines after it. Other lines holding " =
            // " and not starting with "#" are split at the first " = ", so "Model = a = b" gives
            // key "Section.Model" and value "a = b". A key seen twice keeps its last value.
            foreach (string line in File.ReadAllLines(Path.Combine(run.Folder, "BepInEx", "config", Plugin.Id + ".cfg")))
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.Contains(" = ") && !line.StartsWith("#")) found[section + "." + line.Split(" = ")[0]] = line.Split(" = ", 2)[1];
            return found;
        }

        /// <summary>
        /// Strips the "plain:" prefix that Game also writes, then base64-decodes the rest to UTF-8
        /// JSON mapping service to key. An emptied store reads back as "{}".
        /// </summary>
        static string Keys(HostRun run) => Encoding.UTF8.GetString(Convert.FromBase64String(File.ReadAllText(Path.Combine(run.AppData, "keys.dat"))["plain:".Length..]));

        // A stand-in server form on the fixed port its preset names (LM Studio 1234, Ollama 11434), until disposed.
        sealed class Local : IDisposable
        {
            readonly Process _server;
            public Local(int port, string models, params string[] form)
            {
                var info = new ProcessStartInfo("python3") { RedirectStandardOutput = true, RedirectStandardError = true };
                // Arguments run as server.py, then the form, then the model list: new Local(11434,
                // "a,b", "serve") runs "server.py serve --models a,b".
                foreach (string a in form.Prepend(Path.Combine(Stand.Repo, "stubs", "server", "server.py")).Concat(new[] { "--models", models })) info.ArgumentList.Add(a);
                // The address goes in OLLAMA_HOST; the LM Studio form also passes --port.
                info.Environment["OLLAMA_HOST"] = "127.0.0.1:" + port;
                _server = Process.Start(info);
                // Waits up to 10 s for the port to accept connections, so a test never clicks
                // before the service is up.
                if (!Stand.Until(() => Stand.Listens(port), 10)) throw new TimeoutException("Nothing listens on " + port);
            }
            /// <summary>
            /// Kill alone returns at once; WaitForExit makes Dispose return only after the process
            /// has ended.
            /// </summary>
            public void Dispose() { _server.Kill(); _server.WaitForExit(); }
        }

        [Fact]
        public void BrainTabListsModelsKeepsTheKeyTestsAndSwitchesServices()
        {
            // The key typed into field 3 is saved, then tested, then deleted. The service switches
            // end back at This computer, which must restore the typed-in custom service.
            var run = Stand.Host(Stand.Cfg(), "press F6\nclick All models\nwait 2\nfield 3 sk-test-12345678\nwait 1\nshow\nclick Test\nwait 6\nshow\n"
                + "click Delete key\nclick Online\nclick DeepSeek\nclick OpenAI\nwait 1\nshow\nclick This computer\nwait 1");
            Assert.Contains("[standin]", run.Output);
            // A 16-character key is masked to its last four characters behind dots.
            Assert.Contains("Key saved: ••••5678. The key is stored unencrypted on this computer.", run.Output);
            Assert.Contains("Answered in ", run.Output);
            Assert.Contains("s: You said: This is a test.", run.Output);
            Assert.Contains("The models are listed once a key is saved.", run.Output);
            // After Delete key the store holds no entries.
            Assert.Equal("{}", Keys(run));
            // Back to the typed-in service, its typed address comes back too.
            var cfg = Settings(run);
            // These are exactly the Stand.Cfg defaults, so the round trip through the online
            // services lost nothing.
            Assert.Equal(("custom", Stand.Server, "standin-chat"), (cfg["AI.Provider"], cfg["AI.BaseUrl"], cfg["AI.Model"]));
            Assert.Equal("••••5678", SecretStore.Mask("sk-test-12345678"));
            // A 7-character key shows no tail at all, only the dots.
            Assert.Equal("••••", SecretStore.Mask("sk-1234"));
        }

        [Fact]
        public void BrainTabFindsLocalServicesFiltersTheirModelsAndStartsTheHelper()
        {
            HostRun ollama, lmStudio;
            using (new Local(11434, "llama3.2,llama3.2-20250131,nomic-embed-text,whisper-small,qwen3-20250131", "serve"))
            {
                ollama = Stand.Host(Stand.Cfg("AI.Provider = ollama"), "press F6\nwait 2\nshow\nclick All local\nwait 3\nshow\nclick Helper\nwait 1\nshow");
                using (new Local(1234, "llama-3b,qwen-7b", "server", "start", "--port", "1234"))
                    lmStudio = Stand.Host(Stand.Cfg("AI.Provider = lmstudio", "AI.Model = qwen-7b"), "press F6\nwait 2\nshow\nclick All local\nwait 3\nshow");
            }
            // Dated snapshots of a listed model and models for other jobs are left out.
            Assert.Contains("  [llama3.2]\n  [qwen3-20250131]\n", ollama.Output);
            // A dated snapshot is dropped when its undated name is also listed:
            // "llama3.2-20250131" goes because "llama3.2" is there. "qwen3-20250131" stays because
            // no plain "qwen3" is listed.
            Assert.DoesNotContain("[llama3.2-20250131]", ollama.Output);
            Assert.DoesNotContain("nomic", ollama.Output);
            Assert.Contains("Set to this computer. Brain: Ollama with llama3.2.", ollama.Output);
            // Setting the brain to this computer also switched the voice and listening to local.
            Assert.Equal(("ollama", "local", "local"), (Settings(ollama)["AI.Provider"], Settings(ollama)["Voice.Provider"], Settings(ollama)["Listen.Provider"]));
            // The helper executable beside the test assembly is launched with mono through
            // xdg-open, which the host prints instead of running.
            Assert.Contains("[xdg-open] mono " + Path.Combine(AppContext.BaseDirectory, "BingBongHelper", "BingBongHelper.exe"), ollama.Output);
            Assert.Contains("The helper was started.", ollama.Output);
            // LM Studio answers with what it has loaded, so that takes the place of a model it has not.
            Assert.Contains("Model\n    the lobby's\n  llama-3b\n", lmStudio.Output);
            Assert.Contains("Brain: LM Studio with llama-3b.", lmStudio.Output);
            // The configured qwen-7b was replaced in the .cfg by the model the LM Studio form
            // reports as loaded.
            Assert.Equal("llama-3b", Settings(lmStudio)["AI.Model"]);
        }

        [Fact]
        public void VoiceTabPicksVoicesClampsItsSteppersAndSpeaksASample()
        {
            // Each stepper is pressed more times than its range needs, so every value ends pinned
            // at a bound: volume at 10%, pitch at 2.00 and speed at 1.50.
            var run = Stand.Host(Stand.Cfg(), "press F6\nclick Voice\nwait 2\nclick Pick a voice\nclick tiny · en-US\n" + Stand.Times(12, "click - #1") + Stand.Times(20, "click + #2")
                + Stand.Times(12, "click + #3") + "show\nclick Listen\nuntil [heard]\nclick Computer\nclick English (Great Britain) · en-GB · male\nclick English (America) · en-US · male\n"
                + "click Online\nclick OpenAI\nclick ElevenLabs\nclick Off");
            Assert.Contains("  10%\n", run.Output);
            Assert.Contains("  2.00\n", run.Output);
            Assert.Contains("  1.50\n", run.Output);
            // The spoken sample already uses the clamped pitch of 2.
            Assert.Matches(@"\[heard\] [\d.]+ s \(pitch 2\) from Bing Bong AI speech", run.Output);
            var cfg = Settings(run);
            Assert.Equal(("0.1", "2", "1.5"), (cfg["Voice.Volume"], cfg["Voice.Pitch"], cfg["Voice.Speed"]));
            Assert.Equal("en_US-tiny-x_low", cfg["Voice.LocalVoice"]);
            // Two computer-voice clicks leave a WindowsVoice value holding an entry for "en".
            Assert.Contains("en=", cfg["Voice.WindowsVoice"]);
            // Off keeps ElevenLabs, the last online service chosen, for a later switch back.
            Assert.Equal(("off", "elevenlabs"), (cfg["Voice.Provider"], cfg["Voice.LastOnlineProvider"]));
        }

        [Fact]
        public void ListenTabKeepsModelsAndKeysAndTestsTheMicrophone()
        {
            // Verbose logging makes the "Heard (" line that the script waits for before showing
            // the tab.
            var run = Stand.Host(Stand.Cfg("Listen.Provider = groq", $"Listen.LocalUrl = {Stand.Server}", "Debug.VerboseLogging = True"),
                $"press F6\nclick Listen\nclick whisper-large-v3\nfield 2 gsk-12345678\nclick Groq\nclick OpenAI\nclick This computer\nmic {SpokenQuestionTests.Question}\nclick Test microphone\n"
                + "until Heard (\nwait 1\nshow");
            Assert.Matches(@"  Heard: \w+", run.Output);
            var cfg = Settings(run);
            // The Groq model picked early survives switching the provider to local.
            Assert.Equal(("local", "whisper-large-v3"), (cfg["Listen.Provider"], cfg["Listen.GroqModel"]));
            // The key typed into field 2 while on the Listen tab was stored under "groq".
            Assert.Contains("\"groq\":\"gsk-12345678\"", Keys(run));
        }

        [Fact]
        public void BehaviourTabSettingsReachTheNextAnswer()
        {
            var run = Stand.Host(Stand.Cfg("Voice.Provider = off"), "press F6\nclick Behaviour\nclick Send\nclick She\nclick My name\nfield 1 Mira\nclick Nickname\n"
                + "click Only for me\nclick About himself\nclick Game events\nclick Basketball\nclick Guinea pigs\nclick Hide\nclick Long\nclick As the game (English)\n"
                + "click Русский\nclick Keep it\nclick Detailed\nclick Your own\nfield 2 A tiny pirate plush who loves maps.\nclick Off\nclick On\n"
                + "click Close\npress T\ntype Where is the peak?\nuntil [subtitle] You said");
            var cfg = Settings(run);
            // The expected values follow the key list below in the same order: one .cfg value per
            // key, joined with "|".
            Assert.Equal("True|True|she|name|Mira|False|False|False|False|False|False|custom|long|ru|False|True|True",
                string.Join("|", new[] { "AI.Enabled", "AI.SendNicknames", "General.AddressMeAs", "General.CallMeBy", "General.MyName", "Coop.ShareAi", "AI.Reactions",
                    "AI.GameEvents", "AI.BasketballCommentator", "AI.GuineaPigs", "AI.Scoreboard", "AI.Personality", "AI.ReplyLength", "General.BingBongLanguage",
                    "AI.RealDate", "Debug.VerboseLogging", "Debug.LogPrompts" }.Select(k => cfg[k])));
            // Only the last prompt is checked, the one sent after the window closed with the new
            // settings.
            string prompt = run.Output[run.Output.LastIndexOf("Prompt:")..];
            Assert.Contains("A tiny pirate plush who loves maps.\n", prompt);
            Assert.Contains("in up to five sentences", prompt);
            Assert.Contains("- Mira (she) is holding you.", prompt);
            Assert.Contains("Answer in Russian", prompt);
            // The real date was switched off, so no real date reaches the prompt.
            Assert.DoesNotContain("Real date and time", prompt);
        }

        [Fact]
        public void MemoryTabForgetsAndClampsAndTheLanguageButtonCycles()
        {
            // The first question fills this climb's memory before the tab opens. The seeded
            // memories.json gives one earlier climb to show and then forget.
            var run = Stand.Host(Stand.Cfg("Voice.Provider = off", "Debug.LogPrompts = True"), "press T\ntype First question?\nuntil [subtitle] You said\npress F6\nclick Memory\nshow\n"
                + "click Much · 24\nclick Off\nfield 2 99\nclick Forget this climb\nclick Forget earlier climbs\nclick Language: auto (English)\nclick Language: English\n"
                + "show\nclick Close\npress T\ntype Second question?\nuntil [subtitle] You said",
                files: new() { ["appdata/BingBongAI/memories.json"] = "[{\"Date\": \"2026-12-01\", \"Summary\": \"Bing Bong fell in a river.\"}]" });
            Assert.Contains("1 climbs remembered. Latest, 2026-12-01: Bing Bong fell in a river.", run.Output);
            Assert.Contains("No earlier climbs remembered yet.", run.Output);
            Assert.Contains("Clicked 'Language: English'", run.Output);
            // Forget this climb removed the first question from the later prompt's history.
            Assert.DoesNotContain("First question", run.Output[run.Output.LastIndexOf("Prompt:")..]);
            // Forget earlier climbs rewrote the file as an empty list.
            Assert.Equal("[]", File.ReadAllText(Path.Combine(run.AppData, "memories.json")));
            var cfg = Settings(run);
            // The 99 typed for past runs is clamped to 20. The language button cycles from auto to
            // English and back to auto.
            Assert.Equal(("24", "False", "20", "auto"), (cfg["AI.MemoryPairs"], cfg["AI.RunSummary"], cfg["AI.PastRuns"], cfg["General.Language"]));
        }

        [Fact]
        public async Task SupportShowsAfterThirtyLinesAndOnceMoreAWeekLater()
        {
            // Seeds support.json before the host starts. Since gives a UTC time that many days
            // back in round-trip "o" format.
            static Dictionary<string, string> State(string json) => new() { ["appdata/BingBongAI/support.json"] = json };
            static string Since(int days) => DateTime.UtcNow.AddDays(-days).ToString("o");
            // Lines starts at 29, so the answer to "Hello?" makes the 30th line and brings up the
            // window.
            var first = Task.Run(() => Stand.Host(Stand.Cfg("Voice.Provider = off"), "airport\nskip 12\nshow\npress T\ntype Hello?\nuntil [subtitle] You said\nskip 12\nshow\n"
                + "click DonationAlerts #2\nclick DeStream #2\nclick Feedback #2\nclick Close\nshow", files: State("{\"Lines\": 29}")));
            // The three runs go in parallel: shown once 8 days ago (due again), and shown once 6
            // days ago (not due yet).
            var week = Task.Run(() => Stand.Host(Stand.Cfg(), "airport\nskip 12\nshow", files: State($"{{\"Lines\": 30, \"TimesShown\": 1, \"FirstShown\": \"{Since(8)}\"}}")));
            var early = Task.Run(() => Stand.Host(Stand.Cfg(), "airport\nskip 12\nshow", files: State($"{{\"Lines\": 30, \"TimesShown\": 1, \"FirstShown\": \"{Since(6)}\"}}")));
            string output = (await first).Output;
            // Before the 30th line, show finds no window open.
            Assert.Matches(@"> show\n\[window\] No window is open\.\n> press T", output);
            Assert.Contains("  Thank you for playing with Bing Bong AI\n  [picture ", output);
            Assert.Contains("[Application.OpenURL] https://donate.example/streamer\n", output);
            Assert.Contains("[Application.OpenURL] https://tips.example/streamer/donate\n", output);
            Assert.Contains("[Application.OpenURL] https://forms.example/feedback\n", output);
            // Close leaves no window open at the end of the run.
            Assert.EndsWith("[window] No window is open.\n> quit", output.TrimEnd());
            // The first showing records TimesShown 1.
            Assert.Contains("\"TimesShown\": 1", File.ReadAllText(Path.Combine((await first).AppData, "support.json")));
            // The second showing mentions F6.
            Assert.Contains("F6", (await week).Output[(await week).Output.IndexOf("Thank you for playing")..]);
            Assert.Contains("\"TimesShown\": 2", File.ReadAllText(Path.Combine((await week).AppData, "support.json")));
            Assert.Contains("[window] No window is open.", (await early).Output);
        }
    }
}
