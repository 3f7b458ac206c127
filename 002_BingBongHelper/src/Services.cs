/*
 * Models the local helper programs (speech recognition, the voice and the text AI) as LocalService
 * objects that the page can start, stop and poll. Services builds each one from HelperSettings. A
 * ProcessService's prepare delegate picks a custom launch from the settings, otherwise a built-in
 * Launch, or a Launch whose start is null and which only carries the reason it cannot run.
 * ProcessService.Start runs that Launch inside a job, copies every output line to a log and reads
 * timing lines from it. Refresh then compares the process with a set of listening ports, such as
 * the one Ports.Listening returns, to set State.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;

namespace BingBongHelper
{
    // What lives on the computer as a program: voice recognition, the voice itself, or a text AI.
    // Nothing here knows about the others.
    internal abstract class LocalService
    {
        /// <summary>
        /// The title is kept as a delegate and called on every read of Title, so it follows a later
        /// language change made through Text.Use.
        /// </summary>
        protected LocalService(string name, Func<string> title, int port, string logFile)
        {
            Name = name;
            _title = title;
            Port = port;
            // The log path is fixed here, under Services.Logs, which in turn depends on portable
            // mode detected once at start-up.
            LogPath = Path.Combine(Services.Logs, logFile);
        }

        private readonly Func<string> _title;

        public string Name { get; }
        public string Title => _title();
        public int Port { get; protected set; }
        public string LogPath { get; }
        public string Address => "http://localhost:" + Port + "/v1";

        public ServerState State { get; protected set; }
        public string Detail { get; protected set; } = "";
        /// <summary>
        /// True unless a subclass overrides it.
        /// </summary>
        public virtual bool StartsWithOthers => true;

        // Last request through this service: real wall time and, for the two sides with a meaning, the
        // speech that came out (whisper) or went in (piper).
        public double? LastSeconds { get; protected set; }
        /// <summary>
        /// Stays null until the first request has been measured.
        /// </summary>
        public double? LastSpeechSeconds { get; protected set; }
        public DateTime? LastAt { get; protected set; }

        /// <summary>
        /// Whether the helper itself holds a live process for this service.
        /// </summary>
        public abstract bool Owned { get; }
        public abstract void Start();
        public abstract void Stop();
        public abstract void Refresh(bool detailed, ISet<int> listening);
        public abstract (long, long?) Memory();

        /// <summary>
        /// Adds up WorkingSet64 for each id that still resolves. A process that has exited in the
        /// meantime throws ArgumentException and adds nothing; with ids 10 and 20 where 20 is gone,
        /// only 10's memory counts. The second value is null for an empty list, otherwise
        /// GpuMemory.Dedicated.
        /// </summary>
        protected static (long, long?) MemoryOf(ICollection<int> ids)
        {
            long ram = 0;
            foreach (int id in ids)
            {
                try
                {
                    using Process process = Process.GetProcessById(id);
                    ram += process.WorkingSet64;
                }
                catch (ArgumentException) { }
            }
            return (ram, ids.Count > 0 ? GpuMemory.Dedicated(ids) : null);
        }
    }

    // A program the helper runs itself, and what is there to run.

    internal sealed class Launch
    {
        /// <summary>
        /// A null start means there is nothing to run, and Detail then holds the reason to show.
        /// Port is the port the program is expected to listen on.
        /// </summary>
        public Launch(ProcessStartInfo start, string detail, int port)
        {
            Start = start;
            Detail = detail;
            Port = port;
        }

        public ProcessStartInfo Start { get; }
        public string Detail { get; }
        public int Port { get; }
    }

    // A program the helper owns: it starts it, and what it writes goes both to the log and to the screen -
    // so the page says why a model did not start, instead of the person opening a window to find out.
    internal sealed class ProcessService : LocalService
    {
        /// <summary>
        /// Called on every Start, so a settings change applies at the next start.
        /// </summary>
        private readonly Func<Launch> _prepare;
        private Process _process;
        private JobObject _job;
        private StreamWriter _log;
        /// <summary>
        /// Set by Stop. Write then stops replacing _lastLine; Start clears it.
        /// </summary>
        private bool _stopping;
        /// <summary>
        /// Stopwatch timestamp of the recognition in progress; 0 means none is pending.
        /// </summary>
        private long _questionStarted;
        private double _questionSeconds;
        /// <summary>
        /// Last non-blank output line. Refresh passes it through Explain to give the failure's
        /// Detail.
        /// </summary>
        private string _lastLine = "";

        public ProcessService(string name, Func<string> title, int port, string logFile, Func<Launch> prepare)
            : base(name, title, port, logFile)
        {
            _prepare = prepare;
        }

        public override bool Owned => _process != null && !_process.HasExited;

        public override void Start()
        {
            // Does nothing while its own process runs or while some other program already answers
            // on the port (External).
            if (Owned || State == ServerState.External)
                return;
            Launch launch = _prepare();
            Detail = launch.Detail;
            // The launch's port replaces the constructor's, so Refresh and Address check the port
            // the program will actually use.
            Port = launch.Port;
            ProcessStartInfo start = launch.Start;
            // Missing: Detail was already set to the reason from the Launch.
            if (start == null)
            {
                State = ServerState.Missing;
                return;
            }
            // Redirecting output requires UseShellExecute false; UTF-8 decoding keeps non-ASCII
            // lines intact in the log and in Detail.
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            start.StandardOutputEncoding = Encoding.UTF8;
            start.StandardErrorEncoding = Encoding.UTF8;
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            // Same lock as in Write, because output events arrive on other threads while the old
            // writer is disposed.
            lock (this)
                _log?.Dispose();
            // Shared for writing too: a row the settings replaced after it stopped or failed still holds the same log.
            _log = new StreamWriter(new FileStream(LogPath, FileMode.Create, FileAccess.Write, FileShare.ReadWrite), Encoding.UTF8) { AutoFlush = true };
            // FileMode.Create above empties the previous run's log before this header line.
            _log.WriteLine($"[{DateTime.Now:HH:mm:ss}] {start.FileName} {start.Arguments}");
            // Resets per-run state, so that Refresh and Explain see only this run's output.
            _stopping = false;
            _lastLine = "";
            // A run that failed still holds its job and process; they go before new ones take their place.
            _job?.Dispose();
            _process?.Dispose();
            _process = new Process { StartInfo = start, EnableRaisingEvents = true };
            // Both streams feed one Write; a null line marks the end of a stream and Write ignores
            // it.
            _process.OutputDataReceived += (_, e) => Write(e.Data);
            _process.ErrorDataReceived += (_, e) => Write(e.Data);
            try
            {
                // Win32Exception means the executable could not be started at all; the message
                // goes to the log and to Detail, and the state becomes Missing.
                _process.Start();
            }
            catch (System.ComponentModel.Win32Exception exception)
            {
                Write(exception.Message);
                _process = null;
                State = ServerState.Missing;
                Detail = Text.T("не запускается: ", "does not start: ") + exception.Message;
                return;
            }
            // A hung model server is as dead as a crashed one: the job gives a way to kill it.
            _job = new JobObject();
            // The process joins the job immediately after it starts, before any output is read.
            _job.Add(_process);
            // Reading begins only after the handlers and the job are in place.
            _process.BeginOutputReadLine();
            _process.BeginErrorReadLine();
            // Stays Starting until Refresh sees the port listening.
            State = ServerState.Starting;
        }

        /// <summary>
        /// Marks the stop first, so that lines arriving during the kill do not replace _lastLine.
        /// It then terminates the job and waits up to 3000 ms for the process to exit.
        /// InvalidOperationException from the process is ignored. Clearing _process afterwards
        /// makes the next Refresh report External or NotRunning instead of Failed.
        /// </summary>
        public override void Stop()
        {
            _stopping = true;
            try
            {
                _job?.Terminate();
                if (Owned)
                    _process.WaitForExit(3000);
            }
            catch (InvalidOperationException) { }
            _job?.Dispose();
            _job = null;
            Write($"[{DateTime.Now:HH:mm:ss}] stopped");
            _process = null;
        }

        /// <summary>
        /// Order matters. A Missing service that is not owned stays Missing until Start is tried
        /// again. An owned one is Running once its port listens, otherwise Starting. One that was
        /// started but has exited without Stop is Failed. Anything else is External if the port
        /// answers, otherwise NotRunning.
        /// </summary>
        public override void Refresh(bool detailed, ISet<int> ports)
        {
            if (State == ServerState.Missing && !Owned)
                return;
            bool listening = ports.Contains(Port);
            if (Owned)
            {
                State = listening ? ServerState.Running : ServerState.Starting;
                return;
            }
            // It was ours and it is no longer running - unless the stop was deliberate.
            if (_process != null && !_stopping)
            {
                // Detail is explained only on the first switch to Failed, so later Refreshes keep
                // the first explanation. A last line "Cannot listen on …" yields "another program
                // holds the port".
                if (State != ServerState.Failed)
                    Detail = Explain(_lastLine);
                State = ServerState.Failed;
                return;
            }
            State = listening ? ServerState.External : ServerState.NotRunning;
        }

        // Turns the overwhelmingly common reasons into a sentence: the log has it, but who reads the log.
        private static string Explain(string line)
        {
            // Checks run in order, and the first match wins. Otherwise the raw line is shown, cut
            // to 200 characters; a 250-character line becomes its first 200 plus "…".
            if (line.Contains("vc_redist"))
                return Text.T("нужна библиотека Microsoft Visual C++ (x64): aka.ms/vs/17/release/vc_redist.x64.exe – установи и запусти снова",
                    "it needs Microsoft Visual C++ (x64): aka.ms/vs/17/release/vc_redist.x64.exe; install it and start again");
            if (line.StartsWith("Cannot listen on", StringComparison.Ordinal) || line.Contains("10048"))
                return Text.T("порт занят другой программой", "another program holds the port");
            return line.Length > 200 ? line.Substring(0, 200) + "…" : line;
        }

        public override (long, long?) Memory()
        {
            // With no job, the empty list gives (0, null).
            return MemoryOf(_job?.ProcessIds() ?? new List<int>());
        }

        /// <summary>
        /// Captures the audio length; "processing 'q.wav' (16000 samples, 1.0 sec)" yields 1.0.
        /// </summary>
        private static readonly Regex s_whisperStart = new Regex(@"processing '[^']*' \(\d+ samples, ([\d.]+) sec\)");
        /// <summary>
        /// Captures speech seconds, then processing seconds; ": 42 letters, 3.1 s of speech in 0.8
        /// s" yields 3.1 and 0.8.
        /// </summary>
        private static readonly Regex s_piperDone = new Regex(@": \d+ letters, ([\d.]+) s of speech in ([\d.]+) s");

        /// <summary>
        /// Every non-null line is measured and logged. Only non-blank lines before a stop become
        /// _lastLine, stored trimmed.
        /// </summary>
        private void Write(string line)
        {
            if (line == null)
                return;
            if (line.Trim().Length > 0 && !_stopping)
                _lastLine = line.Trim();
            Measure(line);
            lock (this)
            {
                // A late line can arrive after Start has disposed the old writer; it is dropped.
                try { _log?.WriteLine(line); }
                catch (ObjectDisposedException) { }
            }
        }

        // The two sides report what they did: whisper the length of the question and its progress,
        // piper its timing line.
        private void Measure(string line)
        {
            // A start line records the audio length and the current timestamp. A later "progress =
            // 100%" line closes the measurement with the wall time between the two lines. For
            // example, a 4.0 s question finishing 2.5 s later gives LastSeconds 2.5 and
            // LastSpeechSeconds 4.0.
            Match start = s_whisperStart.Match(line);
            if (start.Success)
            {
                // InvariantCulture keeps "1.5" parsing as one and a half even under a Russian UI
                // culture.
                _questionSeconds = double.Parse(start.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                _questionStarted = Stopwatch.GetTimestamp();
                return;
            }
            else if (_questionStarted != 0 && line.Contains("progress = 100%"))
            {
                LastSeconds = (Stopwatch.GetTimestamp() - _questionStarted) / (double)Stopwatch.Frequency;
                LastSpeechSeconds = _questionSeconds;
                LastAt = DateTime.Now;
                _questionStarted = 0;
                return;
            }
            Match done = s_piperDone.Match(line);
            if (done.Success)
            {
                // The voice line reports both figures itself, so no timestamp is needed.
                LastSpeechSeconds = double.Parse(done.Groups[1].Value, System.Globalization.CultureInfo.InvariantCulture);
                LastSeconds = double.Parse(done.Groups[2].Value, System.Globalization.CultureInfo.InvariantCulture);
                LastAt = DateTime.Now;
            }
        }
    }

    // Which ports have something answering, read straight from the system's own table.
    internal static class Ports
    {
        /// <summary>
        /// Returns the local ports that have a listening TCP endpoint; duplicates from several
        /// addresses collapse in the set. If the system table cannot be read, the set is empty and
        /// every service looks not listening.
        /// </summary>
        public static HashSet<int> Listening()
        {
            try
            {
                // Mono lists every open socket as a listener; its connection list carries each one's state.
                if (Type.GetType("Mono.Runtime") != null)
                    return new HashSet<int>(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties().GetActiveTcpConnections()
                        .Where(c => c.State == System.Net.NetworkInformation.TcpState.Listen).Select(c => c.LocalEndPoint.Port));
                return new HashSet<int>(System.Net.NetworkInformation.IPGlobalProperties.GetIPGlobalProperties()
                    .GetActiveTcpListeners().Select(endpoint => endpoint.Port));
            }
            catch (System.Net.NetworkInformation.NetworkInformationException)
            {
                return new HashSet<int>();
            }
        }
    }

    // Where the helper keeps its own files when it is installed, and what it runs.
    internal static class Services
    {
        // A copy that carries its settings file is the portable one.
        public static string Root => AppDomain.CurrentDomain.BaseDirectory;
        /// <summary>
        /// Evaluated once, at type initialisation; Data chooses between Root and the roaming
        /// application-data folder from it.
        /// </summary>
        private static readonly bool s_portable = File.Exists(Path.Combine(Root, "helper.ini"));

        // What the helper owns: its own settings, its own log.
        public static string Data => s_portable ? Root
            : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI", "helper");
        public static string SettingsPath => Path.Combine(Data, "helper.ini");
        public static string Logs => Path.Combine(Data, "logs");

        public static string VoiceExe => Path.Combine(Root, "BingBongVoice.exe");
        public static string LocalWhisperServer => Path.Combine(Root, "whisper", "bin", "whisper-server.exe");
        public static string LocalWhisperModels => Path.Combine(Root, "whisper", "models");
        public static string LocalVoices => Path.Combine(Root, "piper", "voices");
        public static string LocalPython => Path.Combine(Root, "piper", "venv", "Scripts", "python.exe");
        public static string DefaultVoices =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "BingBongAI", "voices");

        // A voice folder listed as model and whether its own .json is there.
        public static List<(string, bool)> PiperVoices(string folder)
        {
            // A missing folder gives an empty list rather than an exception.
            if (!Directory.Exists(folder))
                return new List<(string, bool)>();
            // Files are sorted by path. A name with exactly three dash parts is relabelled, so
            // "en_US-amy-medium" becomes "amy (en_US, medium)"; any other name is kept as is. The
            // bool tells whether the voice's .json file sits beside it.
            return Directory.GetFiles(folder, "*.onnx").OrderBy(f => f).Select(file =>
            {
                string name = Path.GetFileNameWithoutExtension(file);
                string[] parts = name.Split('-');
                string label = parts.Length == 3 ? parts[1] + " (" + parts[0] + ", " + parts[2] + ")" : name;
                return (label, File.Exists(file + ".json"));
            }).ToList();
        }

        // What each of the three can run: its own program, the built-in one, or nothing to point at.
        public static LocalService Whisper(HelperSettings settings) =>
            new ProcessService("whisper", () => Text.T("Распознавание речи (Whisper)", "Speech recognition (Whisper)"),
                8080, "whisper.log", () => settings.CustomLaunch("whisper", 8080) ?? BuiltInWhisper(settings));

        /// <summary>
        /// A custom launch from the settings wins. Otherwise VoiceEngine "python" picks the Python
        /// server, and any other value picks the bundled executable. The choice is remade on each
        /// Start.
        /// </summary>
        public static LocalService Piper(HelperSettings settings) =>
            new ProcessService("piper", () => Text.T("Голос Бинг-Бонга (Piper)", "Bing Bong's voice (Piper)"),
                8000, "piper.log", () => settings.CustomLaunch("piper", 8000) ??
                    (settings.VoiceEngine == "python" ? PythonPiper(settings) : BuiltInVoice(settings)));

        // LM Studio is watched through a service of its own; Ollama and any other OpenAI-compatible
        // program the helper can also run itself.
        public static LocalService TextAi(HelperSettings settings) => settings.LlmKind switch
        {
            "lmstudio" => new LmStudioService(settings),
            "ollama" => new ProcessService("ollama", () => Text.T("Текстовая нейросеть (Ollama)", "Text AI (Ollama)"),
                11434, "ollama.log", Ollama),
            "custom" => new ProcessService("textai", () => Text.T("Текстовая нейросеть (своя программа)", "Text AI (own program)"),
                settings.Number("llm.port", 1234), "textai.log",
                () => settings.CustomLaunch("llm", 1234) ?? new Launch(null, Text.T("укажи программу в «Настройках»", "choose the program in Settings"), settings.Number("llm.port", 1234))),
            _ => null,
        };

        /// <summary>
        /// OrderByDescending on a bool puts true first, so a name containing "large-v3-turbo" leads
        /// and the rest follow by path.
        /// </summary>
        public static List<string> WhisperModels(string folder)
        {
            if (!Directory.Exists(folder))
                return new List<string>();
            // The turbo model leads, the rest alphabetically.
            return Directory.GetFiles(folder, "ggml-*.bin").OrderByDescending(f => Path.GetFileName(f).Contains("large-v3-turbo")).ThenBy(f => f).ToList();
        }

        /// <summary>
        /// A Launch with nothing to run, carrying only the reason and the port.
        /// </summary>
        private static Launch Missing(string what, int port) => new Launch(null, what, port);

        /// <summary>
        /// Each check returns at its first failure with a reason for the page: no server set,
        /// server not found, no model set, model not found.
        /// </summary>
        private static Launch BuiltInWhisper(HelperSettings settings)
        {
            string server = settings.WhisperServer;
            if (server.Length == 0)
                return Missing(Text.T("укажи whisper-server.exe в «Настройках»", "choose whisper-server.exe in Settings"), 8080);
            if (!File.Exists(server))
                return Missing(Text.T("не нашёл ", "not found: ") + server, 8080);
            string model = settings.WhisperModelFile;
            if (model.Length == 0)
                return Missing(Text.T("укажи модель (ggml-….bin) в «Настройках»", "choose a model (ggml-….bin) in Settings"), 8080);
            if (!File.Exists(model))
                return Missing(Text.T("не нашёл модель ", "model not found: ") + model, 8080);
            string folder = Path.GetDirectoryName(server);
            // The GPU path is used only when the device setting is not "cpu" and that DLL sits
            // beside the server; otherwise the CPU-only flags are appended.
            bool gpu = settings.WhisperDevice != "cpu" && File.Exists(Path.Combine(folder, "cublas64_12.dll"));
            // -l auto: each question carries its own language; -pp prints the progress that Measure reads.
            string args = "-m \"" + model + "\" --host 127.0.0.1 --port 8080 --inference-path /v1/audio/transcriptions "
                        + "-l auto -pp" + (gpu ? "" : " -ng -t 12 -ac 768");
            // "ggml-large-v3-turbo.bin" becomes "large-v3-turbo" in the status line.
            string label = Path.GetFileName(model).Replace("ggml-", "").Replace(".bin", "");
            return new Launch(new ProcessStartInfo(server, args) { WorkingDirectory = folder },
                (gpu ? Text.T("видеокарта", "graphics card") : Text.T("процессор", "processor")) + " · " + label, 8080);
        }

        /// <summary>
        /// Only .onnx files with a matching .json count as voices. The result holds either a
        /// non-empty list and a null error, or an empty list and an error Launch.
        /// </summary>
        private static (string[] Onnx, Launch Error) VoicesIn(string folder)
        {
            string[] onnx = Directory.Exists(folder)
                ? Directory.GetFiles(folder, "*.onnx").Where(f => File.Exists(f + ".json")).ToArray()
                : Array.Empty<string>();
            return onnx.Length > 0 ? (onnx, null) : (Array.Empty<string>(),
                Missing(Text.T("в папке голосов пусто – добавь голос (в «Настройках»: «Голос»)", "the voices folder is empty: add a voice (Settings, Voice)"), 8000));
        }

        /// <summary>
        /// Takes the second dash part of each name, falling back to the whole name:
        /// "en_US-amy-medium" gives "amy", "narrator" gives "narrator".
        /// </summary>
        private static string VoiceNames(string[] onnx) =>
            Text.T("голоса: ", "voices: ") + string.Join(", ",
                onnx.Select(f => Path.GetFileNameWithoutExtension(f).Split('-').ElementAtOrDefault(1) ?? Path.GetFileNameWithoutExtension(f)));

        /// <summary>
        /// The bundled executable is checked first, then the voices folder.
        /// </summary>
        private static Launch BuiltInVoice(HelperSettings settings)
        {
            if (!File.Exists(VoiceExe))
                return Missing(Text.T("нет BingBongVoice.exe рядом с помощником – выбери в «Настройках» Piper через Python", "BingBongVoice.exe is not next to the helper: choose Piper through Python in Settings"), 8000);
            string folder = settings.VoicesFolder;
            (string[] onnx, Launch error) = VoicesIn(folder);
            if (error != null)
                return error;
            // A trailing backslash is trimmed, because it would escape the closing quote when
            // Windows splits the command line.
            return new Launch(new ProcessStartInfo(VoiceExe, "--voices \"" + folder.TrimEnd('\\') + "\" --port 8000") { WorkingDirectory = Root },
                VoiceNames(onnx), 8000);
        }

        private static Launch PythonPiper(HelperSettings settings)
        {
            // Same checks as the built-in server: no interpreter set, or not found.
            string python = settings.PiperPython;
            if (python.Length == 0)
                return Missing(Text.T("укажи python.exe (с piper-tts) в «Настройках»", "choose python.exe (with piper-tts) in Settings"), 8000);
            if (!File.Exists(python))
                return Missing(Text.T("не нашёл ", "not found: ") + python, 8000);
            // The first of the three locations that exists supplies the script.
            string script = new[] { Path.Combine(Root, "piper_server.py"),
                                    Path.Combine(Root, "piper", "piper_server.py"),
                                    Path.GetFullPath(Path.Combine(Root, "..", "BingBongAI", "tools", "PiperServer", "piper_server.py")) }.FirstOrDefault(File.Exists);
            if (script == null)
                return Missing(Text.T("нет piper_server.py рядом с помощником", "piper_server.py is not next to the helper"), 8000);
            string folder = settings.VoicesFolder;
            (string[] onnx, Launch error) = VoicesIn(folder);
            if (error != null)
                return error;
            // -u makes Python print unbuffered, so lines reach Write as they happen;
            // PYTHONIOENCODING matches the UTF-8 decoding that Start sets.
            return new Launch(new ProcessStartInfo(python, "-u \"" + script + "\" --voices \"" + folder.TrimEnd('\\') + "\" --port 8000")
                { WorkingDirectory = Path.GetDirectoryName(script), EnvironmentVariables = { ["PYTHONIOENCODING"] = "utf-8" } },
                "Python · " + VoiceNames(onnx), 8000);
        }

        // Ollama where its own installer leaves it.
        public static string OllamaPath
        {
            get
            {
                // Null when the program is not at the installer's default location.
                string path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "Programs", "Ollama", "ollama.exe");
                return File.Exists(path) ? path : null;
            }
        }

        private static Launch Ollama()
        {
            string path = OllamaPath;
            // The host variable binds the server to loopback on 11434, the same port Refresh
            // checks.
            return path == null
                ? new Launch(null, Text.T("Ollama не установлен", "Ollama is not installed"), 11434)
                : new Launch(new ProcessStartInfo(path, "serve") { EnvironmentVariables = { ["OLLAMA_HOST"] = "127.0.0.1:11434" } },
                    Text.T("модель загрузится с первым вопросом", "the model loads with the first question"), 11434);
        }
    }
}
