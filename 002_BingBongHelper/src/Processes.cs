using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace BingBongHelper
{
    // LM Studio runs its server inside its own app: the helper asks its command line (lms) to start and
    // stop it, or runs the program set in Settings instead. A server it did not start is External.
    internal sealed class LmStudioService : LocalService
    {
        private readonly HelperSettings _settings;
        private Process _process;
        private JobObject _job;
        private bool _started;
        private string _lastLine = "";

        public LmStudioService(HelperSettings settings)
            : base("lmstudio", () => Text.T("Текстовая нейросеть (LM Studio)", "Text AI (LM Studio)"), settings.Number("llm.port", 1234), "lmstudio.log")
        {
            _settings = settings;
        }

        // LM Studio is a big program of its own: "Start all" starts its server, opening the window does not.
        public override bool StartsWithOthers => false;
        public override bool Owned => _started;

        private static string Lms => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), ".lmstudio", "bin", "lms.exe");

        public override void Start()
        {
            if (_started || State == ServerState.External)
                return;
            int port = _settings.Number("llm.port", 1234);
            Launch launch = _settings.CustomLaunch("llm", port) ?? (File.Exists(Lms)
                ? new Launch(new ProcessStartInfo(Lms, "server start --port " + port), Text.T("сервер LM Studio", "LM Studio's server"), port)
                : new Launch(null, Text.T("LM Studio не установлен (нет lms.exe)", "LM Studio is not installed (no lms.exe)"), port));
            Detail = launch.Detail;
            Port = launch.Port;
            _lastLine = "";
            Directory.CreateDirectory(Path.GetDirectoryName(LogPath));
            File.WriteAllText(LogPath, "");
            _process = Run(launch.Start);
            if (_process == null)
            {
                State = ServerState.Missing;
                return;
            }
            _job = new JobObject();
            _job.Add(_process);
            _started = true;
            State = ServerState.Starting;
        }

        public override void Stop()
        {
            _started = false;
            _job?.Terminate();
            _job?.Dispose();
            _job = null;
            // The server lives on in LM Studio after lms has ended, so lms stops it too.
            if (_settings.CustomLaunch("llm", Port) == null && File.Exists(Lms))
                Run(new ProcessStartInfo(Lms, "server stop"))?.WaitForExit(10000);
            Log($"[{DateTime.Now:HH:mm:ss}] stopped");
        }

        public override void Refresh(bool detailed, ISet<int> listening)
        {
            // Missing and Failed stay until a new Start.
            if (!_started && State is ServerState.Missing or ServerState.Failed)
                return;
            bool open = listening.Contains(Port);
            // lms ends once it has asked for the server: an error is its exit code, and a closed port
            // after Running means LM Studio was closed.
            if (_started && !open && _process.HasExited && (State == ServerState.Running || _process.ExitCode != 0))
            {
                _started = false;
                if (State != ServerState.Running)
                {
                    State = ServerState.Failed;
                    Detail = _lastLine;
                    return;
                }
            }
            if (_started)
                State = open ? ServerState.Running : ServerState.Starting;
            else
            {
                State = open ? ServerState.External : ServerState.NotRunning;
                // Whose the port is, looked up only while the window shows it.
                if (detailed)
                    Detail = !open ? "" : Process.GetProcessesByName("LM Studio").Length > 0 ? "LM Studio"
                        : Text.T("порт занят другой программой", "another program holds the port");
            }
        }

        public override (long, long?) Memory()
        {
            var ids = new HashSet<int>(_job?.ProcessIds() ?? new List<int>());
            foreach (Process process in Process.GetProcessesByName("LM Studio"))
                using (process)
                    ids.Add(process.Id);
            return MemoryOf(ids);
        }

        // Runs lms or the own program with its output in the log; null when it cannot start.
        private Process Run(ProcessStartInfo start)
        {
            if (start == null)
                return null;
            start.UseShellExecute = false;
            start.CreateNoWindow = true;
            start.RedirectStandardOutput = start.RedirectStandardError = true;
            Log($"[{DateTime.Now:HH:mm:ss}] {start.FileName} {start.Arguments}");
            var process = new Process { StartInfo = start };
            process.OutputDataReceived += (_, e) => Log(e.Data);
            process.ErrorDataReceived += (_, e) => Log(e.Data);
            try
            {
                process.Start();
            }
            catch (Win32Exception exception)
            {
                Log(exception.Message);
                Detail = Text.T("не запускается: ", "does not start: ") + exception.Message;
                return null;
            }
            process.BeginOutputReadLine();
            process.BeginErrorReadLine();
            return process;
        }

        private void Log(string line)
        {
            if (line == null)
                return;
            if (line.Trim().Length > 0)
                _lastLine = line.Trim();
            lock (this)
                File.AppendAllText(LogPath, line + Environment.NewLine);
        }
    }

    // Processes that end together. On Windows a job object: what the process starts joins it, and closing
    // it ends them all. Elsewhere the process and its descendants, found through /proc.
    internal sealed class JobObject : IDisposable
    {
        private static readonly bool s_windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        private readonly IntPtr _handle;
        private readonly List<Process> _processes = new List<Process>();

        public JobObject()
        {
            if (!s_windows)
                return;
            _handle = CreateJobObject(IntPtr.Zero, null);
            // JOBOBJECT_EXTENDED_LIMIT_INFORMATION whose LimitFlags (at 16) is KILL_ON_JOB_CLOSE.
            var info = new byte[IntPtr.Size == 8 ? 144 : 112];
            BitConverter.GetBytes(0x2000).CopyTo(info, 16);
            SetInformationJobObject(_handle, 9, info, info.Length);
        }

        public void Add(Process process)
        {
            _processes.Add(process);
            if (s_windows)
                AssignProcessToJobObject(_handle, process.Handle);
        }

        public void Terminate()
        {
            if (s_windows)
            {
                TerminateJobObject(_handle, 1);
                return;
            }
            foreach (int id in ProcessIds())
                try
                {
                    using Process process = Process.GetProcessById(id);
                    process.Kill();
                }
                catch (Exception e) when (e is ArgumentException || e is InvalidOperationException || e is Win32Exception) { }
        }

        public List<int> ProcessIds()
        {
            if (s_windows)
            {
                // JOBOBJECT_BASIC_PROCESS_ID_LIST: two counts, then the ids.
                var list = new byte[8 + 1024 * IntPtr.Size];
                if (!QueryInformationJobObject(_handle, 3, list, list.Length, IntPtr.Zero))
                    return new List<int>();
                return Enumerable.Range(0, BitConverter.ToInt32(list, 4)).Select(i => BitConverter.ToInt32(list, 8 + i * IntPtr.Size)).ToList();
            }
            // /proc/<id>/stat is "id (name) state parent …"; the name may hold spaces, so fields are
            // counted after its ')'.
            var parents = new Dictionary<int, int>();
            foreach (string folder in Directory.GetDirectories("/proc"))
                if (int.TryParse(Path.GetFileName(folder), out int id))
                    try
                    {
                        string stat = File.ReadAllText(Path.Combine(folder, "stat"));
                        parents[id] = int.Parse(stat.Substring(stat.LastIndexOf(')') + 2).Split(' ')[1]);
                    }
                    catch (IOException) { }
            List<int> ids = _processes.Where(p => !p.HasExited).Select(p => p.Id).ToList();
            for (int i = 0; i < ids.Count; i++)
                ids.AddRange(parents.Where(pair => pair.Value == ids[i]).Select(pair => pair.Key));
            return ids;
        }

        public void Dispose()
        {
            if (s_windows)
                CloseHandle(_handle);
            else
                Terminate();
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)] private static extern IntPtr CreateJobObject(IntPtr attributes, string name);
        [DllImport("kernel32.dll")] private static extern bool SetInformationJobObject(IntPtr job, int infoClass, byte[] info, int length);
        [DllImport("kernel32.dll")] private static extern bool AssignProcessToJobObject(IntPtr job, IntPtr process);
        [DllImport("kernel32.dll")] private static extern bool TerminateJobObject(IntPtr job, uint exitCode);
        [DllImport("kernel32.dll")] private static extern bool QueryInformationJobObject(IntPtr job, int infoClass, byte[] info, int length, IntPtr returned);
        [DllImport("kernel32.dll")] private static extern bool CloseHandle(IntPtr handle);
    }

    // Video memory of processes, from Windows' "GPU Process Memory" counters; null where there are none.
    internal static class GpuMemory
    {
        public static long? Dedicated(ICollection<int> ids)
        {
            const string category = "GPU Process Memory";
            try
            {
                if (!PerformanceCounterCategory.Exists(category))
                    return null;
                long bytes = 0;
                // Instances are named pid_<id>_luid_…_phys_<n>, one per adapter.
                foreach (string instance in new PerformanceCounterCategory(category).GetInstanceNames())
                    if (ids.Any(id => instance.StartsWith("pid_" + id + "_", StringComparison.Ordinal)))
                        using (var counter = new PerformanceCounter(category, "Dedicated Usage", instance, true))
                            bytes += counter.RawValue;
                return bytes;
            }
            catch (Exception e) when (e is InvalidOperationException || e is Win32Exception || e is UnauthorizedAccessException)
            {
                return null;
            }
        }
    }
}
