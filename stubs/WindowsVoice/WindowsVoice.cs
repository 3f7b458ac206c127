// Stand-in for the Windows speech voices (the system speech API) that VoiceService and the
// settings window use through WindowsVoice. There are no Windows voices here: the computer's own
// voices are Debian's espeak-ng ones, listed with `espeak-ng --voices` and spoken with
// `espeak-ng -v <voice> -w <file.wav>`. Compiled into BingBongAI (see its csproj).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace BingBongAI.Voice
{
    internal static class WindowsVoice
    {
        /// <summary>Each language's voices in espeak-ng's order, best first, by language prefix.</summary>
        private static readonly Dictionary<string, List<string>> s_best = new Dictionary<string, List<string>>();

        /// <summary>The voices installed on this computer, with Id = the espeak-ng voice file.</summary>
        public static List<VoiceInfo> ListVoices()
        {
            var voices = new List<VoiceInfo>();
            foreach (string[] c in Voices(""))
            {
                string language = c[1];
                // A three-letter code such as "cmn" goes by the two-letter one it also answers to.
                string other = c.Skip(5).Select(o => o.Trim('(', ')')).FirstOrDefault(o => o.Split('-')[0].Length == 2);
                if (language.Split('-')[0].Length != 2 && other != null) language = other;
                language = string.Join("-", language.Split('-').Select((p, i) => i > 0 && p.Length == 2 ? p.ToUpperInvariant() : p));
                string gender = c[2].EndsWith("F") ? "Female" : c[2].EndsWith("M") ? "Male" : "";
                voices.Add(new VoiceInfo(c[4], c[3].Replace('_', ' '), language, gender, false));
            }
            return voices;
        }

        /// <summary>The name without what follows " - ".</summary>
        public static string ShortName(string name)
        {
            int cut = name.IndexOf(" - ", StringComparison.Ordinal);
            return (cut > 0 ? name.Substring(0, cut) : name).Trim();
        }

        /// <summary>The best of the installed voices for a language, a male one if there is one.</summary>
        public static VoiceInfo Pick(List<VoiceInfo> installed, string prefix)
        {
            if (!s_best.TryGetValue(prefix, out List<string> best))
                s_best[prefix] = best = Voices(prefix).Select(c => c[4]).ToList();
            List<VoiceInfo> ranked = installed.OrderBy(v => best.IndexOf(v.Id) is int i && i >= 0 ? i : int.MaxValue).ToList();
            return ranked.FirstOrDefault(v => v.Gender == "Male") ?? ranked[0];
        }

        /// <summary>`espeak-ng --voices[=language]` as columns: Pty Language Age/Gender VoiceName File (Other Languages)...</summary>
        private static IEnumerable<string[]> Voices(string language)
            // Off the main thread: waiting there for a task that resumes on it would never end.
            => Task.Run(() => RunAsync(new[] { language.Length > 0 ? "--voices=" + language : "--voices" }, null, CancellationToken.None)).GetAwaiter().GetResult()
                .Split('\n').Skip(1).Select(line => line.Split(' ', StringSplitOptions.RemoveEmptyEntries))
                // MBROLA voices need a program that is not installed; "!v/" entries are variants.
                .Where(c => c.Length >= 5 && !c[4].StartsWith("mb/") && !c[4].StartsWith("!v"));

        /// <summary>The text spoken by the voice (the default one for ""), at a rate from -10 to 10 (0 = normal).</summary>
        public static async Task<VoiceAudio> SynthesizeAsync(string text, string voiceId, int rate, CancellationToken cancel)
        {
            string file = Path.Combine(Path.GetTempPath(), "bingbong-voice-" + Guid.NewGuid().ToString("N") + ".wav");
            try
            {
                // Rate 10 is three times as fast and -10 a third as fast, around espeak-ng's 175 words a minute.
                int wordsPerMinute = (int)Math.Round(175 * Math.Pow(3, Math.Clamp(rate, -10, 10) / 10.0));
                var args = new List<string> { "--stdin", "-s", Math.Clamp(wordsPerMinute, 80, 450).ToString(), "-w", file };
                if (voiceId.Length > 0) args.AddRange(new[] { "-v", voiceId });
                await RunAsync(args, text, cancel);
                return Wav.Parse(await File.ReadAllBytesAsync(file, cancel));
            }
            finally
            {
                File.Delete(file);
            }
        }

        private static async Task<string> RunAsync(IEnumerable<string> args, string input, CancellationToken cancel)
        {
            var start = new ProcessStartInfo("espeak-ng")
            {
                RedirectStandardInput = true, RedirectStandardOutput = true, RedirectStandardError = true, UseShellExecute = false,
            };
            foreach (string a in args) start.ArgumentList.Add(a);
            using Process process = Process.Start(start);
            Task<string> output = process.StandardOutput.ReadToEndAsync(cancel);
            Task<string> error = process.StandardError.ReadToEndAsync(cancel);
            await process.StandardInput.WriteAsync(input ?? "");
            process.StandardInput.Close();
            await process.WaitForExitAsync(cancel);
            if (process.ExitCode != 0) throw new InvalidOperationException("espeak-ng: " + (await error).Trim());
            return await output;
        }
    }
}
