// Shared test helper: the stand-in server (stubs/server/server.py) and 003 (the voice server) started once per
// test run on free ports and killed when the run ends; the host example run as a child process with a .cfg and
// a script, giving back what it printed and its folder (saved WAVs under BepInEx/sounds/, keys and memories under appdata/).
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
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
        /// written first.</summary>
        public static HostRun Host(string cfg, string script, Dictionary<string, string> keys = null, int seconds = 120,
            string[] options = null, Dictionary<string, string> files = null)
        {
            string folder = Directory.CreateTempSubdirectory("bingbong-host-").FullName;
            Directory.CreateDirectory(Path.Combine(folder, "BepInEx", "config"));
            File.WriteAllText(Path.Combine(folder, "BepInEx", "config", Plugin.Id + ".cfg"), cfg);
            string appData = Path.Combine(folder, "appdata", "BingBongAI");
            Directory.CreateDirectory(appData);
            if (keys != null)   // as SecretStore writes it where there is no DPAPI
                File.WriteAllText(Path.Combine(appData, "keys.dat"),
                    "plain:" + Convert.ToBase64String(Encoding.UTF8.GetBytes(JsonConvert.SerializeObject(keys))));
            File.WriteAllText(Path.Combine(folder, "script.txt"), script + "\nquit\n");
            foreach (var file in files ?? new())
                File.WriteAllText(Path.Combine(folder, file.Key), file.Value);

            var info = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = folder };
            foreach (string a in new[] { Path.Combine(AppContext.BaseDirectory, "GameHost.dll"), "--root", Path.Combine(folder, "BepInEx") }
                         .Concat(options ?? Array.Empty<string>()).Append("script.txt"))
                info.ArgumentList.Add(a);
            info.Environment["XDG_CONFIG_HOME"] = Path.Combine(folder, "appdata");
            var output = new StringBuilder();
            using var host = Process.Start(info);
            host.OutputDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            host.ErrorDataReceived += (_, e) => { lock (output) output.AppendLine(e.Data); };
            host.BeginOutputReadLine();
            host.BeginErrorReadLine();
            if (!host.WaitForExit(seconds * 1000)) { host.Kill(true); output.AppendLine("[test] The host was stopped after " + seconds + " s."); }
            host.WaitForExit();
            lock (output) return new HostRun(output.ToString(), folder);
        }

        // Starts a server on a free port and waits until it listens; a shell beside it stops it when the test run ends.
        static int Start(string program, string arguments)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            int port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
            var info = new ProcessStartInfo("sh") { RedirectStandardOutput = true, RedirectStandardError = true, WorkingDirectory = Repo };
            info.ArgumentList.Add("-c");
            info.ArgumentList.Add($"{program} {string.Format(arguments, port)} & c=$!; while kill -0 {Environment.ProcessId} $c 2>/dev/null; do sleep 1; done; kill $c");
            var process = Process.Start(info);
            process.OutputDataReceived += (_, _) => { };
            process.ErrorDataReceived += (_, _) => { };
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            for (var clock = Stopwatch.StartNew(); clock.Elapsed < TimeSpan.FromSeconds(30); Thread.Sleep(100))
            {
                if (process.HasExited) throw new InvalidOperationException($"{program} {arguments} stopped at once.");
                try { using (new TcpClient("127.0.0.1", port)) return port; }
                catch (SocketException) { }
            }
            throw new TimeoutException($"{program} does not listen on port {port}.");
        }

        static string FindRepo()
        {
            var dir = new DirectoryInfo(AppContext.BaseDirectory);
            while (dir != null && !File.Exists(Path.Combine(dir.FullName, "BingBong.slnx"))) dir = dir.Parent;
            return dir?.FullName ?? throw new DirectoryNotFoundException("BingBong.slnx not found above " + AppContext.BaseDirectory);
        }
    }
}
