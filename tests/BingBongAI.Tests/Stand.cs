// Shared test helper: the stand-in server (stubs/server/server.py) and 003 (the voice server) started once per
// test run on free ports and killed when the run ends; the host example run as a child process with a .cfg and
// a script (Host), or with lines typed as the test goes (Game), giving back what it printed and its folder (saved WAVs
// under BepInEx/sounds/, keys and memories under appdata/); and the small helpers the tests share.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Newtonsoft.Json;

namespace BingBongAI.Tests
{
    public sealed record HostRun(string Output, string Folder)
    {
        public string Sounds => Path.Combine(Folder, "BepInEx", "sounds");
        public string AppData => Path.Combine(Folder, "appdata", "BingBongAI");
    }

    public static class Stand
    {
        public static readonly string Repo = FindRepo();
        static readonly Lazy<int> s_server = new(() => Start("python3", $"'{Repo}/stubs/server/server.py' --port {{0}}"));
        static readonly Lazy<int> s_voice = new(() => Start("mono",
            $"'{Repo}/003_BingBongVoice/bin/Release/net48/BingBongVoice.exe' --voices '{Repo}/stubs/voice/bin' --port {{0}}"));

        /// <summary>The stand-in server's address (OpenAI-style, ending in /v1).</summary>
        public static string Server => $"http://127.0.0.1:{s_server.Value}/v1";
        /// <summary>003's address (ending in /v1).</summary>
        public static string Voice => $"http://127.0.0.1:{s_voice.Value}/v1";

        /// <summary>A .cfg whose AI is the stand-in server (provider custom) and voice 003, plus the given lines
        /// ("Section.Key = value") on top.</summary>
        public static string Cfg(params string[] lines)
        {
            var all = new Dictionary<string, string>
            {
                ["AI.Provider"] = "custom", ["AI.BaseUrl"] = Server, ["AI.Model"] = "standin-chat",
                ["Voice.Provider"] = "local", ["Voice.LocalUrl"] = Voice, ["Listen.Provider"] = "off",
            };
            foreach (string line in lines) all[line.Split('=')[0].Trim()] = line.Substring(line.IndexOf('=') + 1).Trim();
            return string.Concat(all.GroupBy(e => e.Key.Split('.')[0])
                .Select(g => $"[{g.Key}]\n" + string.Concat(g.Select(e => $"{e.Key.Substring(g.Key.Length + 1)} = {e.Value}\n"))));
        }

        /// <summary>Runs the host example with this .cfg, these saved keys (service → key) and these typed lines
        /// (quit is added), in a new folder; options are the host's own (e.g. --pigs), files (path in the folder → text) are
        /// written first. A line "until TEXT" is the test's own: the lines after it are typed once TEXT is printed once
        /// more than before the lines above it were typed (an answer is in, however long it took).</summary>
        public static HostRun Host(string cfg, string script, Dictionary<string, string> keys = null, int seconds = 120,
            string[] options = null, Dictionary<string, string> files = null)
        {
            var game = new Game(cfg, keys, options, files);
            game.Type(script);
            return game.End(seconds);
        }

        public static int Count(string text, string part) => Regex.Matches(text, Regex.Escape(part)).Count;

        public static string Times(int n, string lines) => string.Concat(Enumerable.Repeat(lines + "\n", n));

        /// <summary>The output with its indented continuation lines joined to the line above.</summary>
        public static string Flat(string output) => Regex.Replace(output, @"\n +", " ");

        /// <summary>A port nothing listens on.</summary>
        public static int FreePort()
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            return port;
        }

        public static bool Listens(int port)
        {
            try { using (new TcpClient("127.0.0.1", port)) return true; }
            catch (SocketException) { return false; }
        }

        /// <summary>Waits until done holds, for at most this many seconds; false if it never did.</summary>
        public static bool Until(Func<bool> done, int seconds = 60)
        {
            for (var clock = Stopwatch.StartNew(); !done(); Thread.Sleep(100))
                if (clock.Elapsed > TimeSpan.FromSeconds(seconds)) return false;
            return true;
        }

        // Starts a server on a free port and waits until it listens; a shell beside it stops it when the test run ends.
        static int Start(string program, string arguments)
        {
            int port = FreePort();
            var info = new ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Repo };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add($"{program} {string.Format(arguments, port)} & c=$!; while kill -0 {Environment.ProcessId} $c 2>/dev/null; do sleep 1; done; kill $c");
            var process = Process.Start(info);
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            if (!Until(() => process.HasExited || Listens(port), 30)) throw new TimeoutException($"{program} does not listen on port {port}.");
            if (process.HasExited) throw new InvalidOperationException($"{program} {arguments} stopped at once.");
            return port;
        }

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BingBong.slnx"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("BingBong.slnx not found above " + AppContext.BaseDirectory);
        }
    }

    /// <summary>The host example run as a child process with a .cfg, in a new folder (saved WAVs under BepInEx/sounds/,
    /// keys and memories under appdata/): the test types its lines as it goes, waits for what it prints, and ends it.</summary>
    public sealed class Game
    {
        readonly Process _host;
        readonly StringBuilder _output = new();
        readonly string _folder;

        public Game(string cfg, Dictionary<string, string> keys = null, string[] options = null, Dictionary<string, string> files = null)
        {
            _folder = Directory.CreateTempSubdirectory("bingbong-host-").FullName;
            Directory.CreateDirectory(Path.Combine(_folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(_folder, "BepInEx", "config", Plugin.Id + ".cfg"), cfg);
            string appData = Path.Combine(_folder, "appdata", "BingBongAI");
            Directory.CreateDirectory(appData);
            if (keys != null)   // as SecretStore writes it where there is no DPAPI
                File.WriteAllText(Path.Combine(appData, "keys.dat"),
                    "plain:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keys))));
            foreach (var file in files ?? new())
                File.WriteAllText(Path.Combine(_folder, file.Key), file.Value);

            // The script is its standard input, read as a script file (each line echoed as "> line").
            var info = new ProcessStartInfo("dotnet") { RedirectStandardInput = true, StandardInputEncoding = new UTF8Encoding(false), RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = _folder };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--root", Path.Combine(_folder, "BepInEx") }
                         .Concat(options ?? Array.Empty<string>()).Append("/dev/stdin"))
                info.ArgumentList.Add(a);
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(_folder, "appdata");
            _host = Process.Start(info);
            _host.OutputDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _host.ErrorDataReceived += (_, e) => { lock (_output) _output.AppendLine(e.Data); };
            _host.BeginOutputReadLine();
            _host.BeginErrorReadLine();
        }

        public string Output { get { lock (_output) return _output.ToString(); } }

        /// <summary>Types these lines, waiting at each "until TEXT" (see Stand.Host).</summary>
        public void Type(string lines)
        {
            // Lines, then the "until" lines after them: what those wait for is counted before the lines are typed.
            foreach (Match run in Regex.Matches(lines + "\n", @"((?:(?!until ).*\n)*)(?:until (.*)\n)*"))
            {
                var untils = run.Groups[2].Captures.Select(c => (c.Value, Stand.Count(Output, c.Value))).ToList();
                _host.StandardInput.Write(run.Groups[1].Value);
                foreach (var (text, before) in untils) Until(text, before + 1);
            }
        }

        /// <summary>Waits until it has printed this text (that many times); if it does not in 60 s (or stops), notes that in its output and goes on.</summary>
        public void Until(string text, int times = 1)
        {
            Stand.Until(() => Stand.Count(Output, text) >= times || _host.HasExited, 60);
            if (Stand.Count(Output, text) < times)
                lock (_output) _output.AppendLine($"[test] '{text}' was not printed {times}× within 60 s" + (_host.HasExited ? ": the host stopped." : "."));
        }

        /// <summary>Types quit; once it stopped (stopped after this many seconds), what it printed.</summary>
        public HostRun End(int seconds = 120)
        {
            try { Type("quit"); _host.StandardInput.Close(); }
            catch (IOException) { }     // it stopped already
            if (!_host.WaitForExit(seconds * 1000)) { _host.Kill(true); lock (_output) _output.AppendLine("[test] The host was stopped after " + seconds + " s."); }
            _host.WaitForExit();
            _host.Dispose();
            return new HostRun(Output, _folder);
        }
    }
}
