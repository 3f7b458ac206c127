/*
 * Tests for the tray helper that drive its settings, service rows, job object, windows and text
 * tables through public calls, mostly against stub servers from stubs/server run as real
 * processes. Readiness is found by polling: Until sleeps in 100 ms steps, and WaitFor passes the
 * ports listening right now into Refresh on each poll before it reads State. Each service test
 * stops what it started in a finally block and then waits for NotRunning. Settings come from
 * throwaway .ini files in the temp folder.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Windows.Forms;
using BingBongHelper;
using Xunit;

// One class, so its tests run one after another (Text.Language is global). Forms need a display: Xvfb here.
public class HelperTests
{
    /// <summary>
    /// Resolved against the test binary folder, so the stubs are found whatever working directory
    /// the runner uses.
    /// </summary>
    static readonly string Stubs = Path.GetFullPath(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "../../../../../stubs/server"));

    /// <summary>
    /// xUnit builds a new instance for each test, so every test starts in English even after the
    /// Chinese test switches the global language.
    /// </summary>
    public HelperTests() => BingBongHelper.Text.Use("en");

    static int FreePort()
    {
        // Port 0 lets the OS pick an unused loopback port, and the listener stops at once so the
        // service under test can bind that port.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static string Ini(params string[] lines)
    {
        string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".ini");
        File.WriteAllLines(path, lines);
        return path;
    }

    /// <summary>
    /// Builds a custom text-AI row for any program; the default port 1 is used by tests that never
    /// expect the row to be seen listening.
    /// </summary>
    static LocalService Custom(string program, string args, int port = 1) =>
        Services.TextAi(new HelperSettings(Ini("llm.kind=custom", "llm.program=" + program, "llm.args=" + args, "llm.port=" + port)));

    // Polls until done holds (at most 20 s); the caller asserts it.
    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 200 && !done(); i++) Thread.Sleep(100);
    }

    static void WaitFor(LocalService service, ServerState state)
    {
        Until(() => { service.Refresh(true, Ports.Listening()); return service.State == state; });
        Assert.Equal(state, service.State);
    }

    // Gone, or a zombie waiting for its parent to collect it.
    static bool Gone(int id)
    {
        // The state letter is the first field after the closing parenthesis of the command name in
        // /proc/<id>/stat; once the process is reaped the file is gone and the read throws an
        // IOException.
        try { return File.ReadAllText($"/proc/{id}/stat").Split(')')[1].Trim()[0] == 'Z'; }
        catch (IOException) { return true; }
    }

    static IEnumerable<Control> All(Control control) => control.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All(c)));

    [Fact]
    public void SettingsComeFromHelperIniAndAutostartPersists()
    {
        // Only whisper has its own program, so only it gets a launch, and the ini port 9090 wins
        // over the 8080 passed in.
        string path = Ini("llm.kind=ollama", "whisper.program=/opt/whisper", "whisper.port=9090");
        var settings = new HelperSettings(path);
        Assert.Equal("ollama", settings.LlmKind);
        Assert.False(settings.AutoStart);
        Assert.Null(settings.CustomLaunch("piper", 8000));
        Launch own = settings.CustomLaunch("whisper", 8080);
        Assert.Equal(("/opt/whisper", 9090), (own.Start.FileName, own.Port));
        settings.Set("autostart", true);
        settings.Save();
        Assert.True(new HelperSettings(path).AutoStart);
    }

    [Fact]
    public void WhisperRowRunsItsServerShowsTheLastQuestionAndStops()
    {
        int port = FreePort();
        LocalService whisper = Services.Whisper(new HelperSettings(Ini("whisper.program=" + Path.Combine(Stubs, "whisper-server"),
            $"whisper.args=-m ggml-tiny.bin --port {port} --inference-path /v1/audio/transcriptions -pp", "whisper.port=" + port)));
        whisper.Start();
        try
        {
            WaitFor(whisper, ServerState.Running);
            Assert.True(whisper.Memory().Item1 > 0);
            string wav = Path.GetTempFileName();
            File.WriteAllBytes(wav, Wav(8000));
            // Posting the WAV is what should set LastAt and LastSpeechSeconds; Until allows for
            // that update landing after the upload returns.
            new WebClient().UploadFile($"http://127.0.0.1:{port}/v1/audio/transcriptions", wav);
            Until(() => whisper.LastAt != null);
            Assert.Equal(0.5, whisper.LastSpeechSeconds);           // the half second sent
        }
        finally { whisper.Stop(); }
        WaitFor(whisper, ServerState.NotRunning);
    }

    /// <summary>
    /// Builds a 44-byte PCM header for 16 kHz mono 16-bit audio, followed by silence: byte rate
    /// 32000 is 16000 × 2 bytes, block align is 2, and the RIFF size 36 + data covers all bytes
    /// after the first 8. With 8000 samples the data is 16000 bytes, which is 0.5 s.
    /// </summary>
    static byte[] Wav(int samples)
    {
        var stream = new MemoryStream();
        var writer = new BinaryWriter(stream);
        writer.Write("RIFF".ToCharArray()); writer.Write(36 + samples * 2); writer.Write("WAVEfmt ".ToCharArray());
        writer.Write(16); writer.Write((short)1); writer.Write((short)1); writer.Write(16000); writer.Write(32000);
        writer.Write((short)2); writer.Write((short)16); writer.Write("data".ToCharArray()); writer.Write(samples * 2);
        writer.Write(new byte[samples * 2]);
        return stream.ToArray();
    }

    [Fact]
    public void LmStudioRowStartsItsServerAndSeesOneStartedElsewhere()
    {
        int port = FreePort();
        var settings = new HelperSettings(Ini("llm.kind=lmstudio", "llm.port=" + port, "llm.program=" + Path.Combine(Stubs, "lms"), "llm.args=server start --port " + port));
        LocalService lmStudio = Services.TextAi(settings);
        lmStudio.Start();
        try
        {
            WaitFor(lmStudio, ServerState.Running);
            Assert.True(lmStudio.Memory().Item1 > 0);
            // This second row over the same settings did not launch the server, so it must report
            // External and stay unowned even after Start.
            LocalService elsewhere = Services.TextAi(settings);
            elsewhere.Refresh(true, Ports.Listening());
            elsewhere.Start();
            Assert.Equal((ServerState.External, false), (elsewhere.State, elsewhere.Owned));
        }
        finally { lmStudio.Stop(); }
        WaitFor(lmStudio, ServerState.NotRunning);
    }

    [Fact]
    public void RefreshTellsStartingRunningExternalFailedAndMissing()
    {
        int port = FreePort();
        var listening = new HashSet<int> { port };
        LocalService own = Custom("sleep", "30", port);
        own.Start();
        own.Refresh(true, new HashSet<int>());
        Assert.Equal(ServerState.Starting, own.State);
        own.Refresh(true, listening);
        Assert.Equal(ServerState.Running, own.State);
        own.Stop();
        // After Stop the port is still in the given set, and a row that no longer owns a process
        // should read it as External.
        own.Refresh(true, listening);
        Assert.Equal(ServerState.External, own.State);

        // The shell prints a busy-port line and exits 1; the row is expected to turn that into
        // Failed with a readable detail.
        LocalService failing = Custom("sh", "-c \"echo 'Cannot listen on 127.0.0.1:8000: in use'; sleep 0.3; exit 1\"");
        failing.Start();
        WaitFor(failing, ServerState.Failed);
        Assert.Equal("another program holds the port", failing.Detail);

        LocalService piper = Services.Piper(new HelperSettings(Ini()));     // no BingBongVoice.exe beside the tests
        piper.Start();
        piper.Refresh(true, new HashSet<int> { 8000 });
        Assert.Equal(ServerState.Missing, piper.State);
    }

    [Fact]
    public void JobEndsTheProcessAndWhatItStarted()
    {
        var job = new JobObject();
        // The shell and its two sleeps make three processes, which shows Terminate reaches the
        // children as well as the process added.
        job.Add(Process.Start(new ProcessStartInfo("sh", "-c \"sleep 60 & sleep 60\"") { UseShellExecute = false }));
        Until(() => job.ProcessIds().Count == 3);
        List<int> ids = job.ProcessIds();
        Assert.Equal(3, ids.Count);
        job.Terminate();
        // Gone accepts zombies because a killed process stays in /proc until its parent collects
        // it, and the shell's parent is this test process.
        Until(() => ids.All(Gone));
        Assert.All(ids, id => Assert.True(Gone(id)));
    }

    [Fact]
    public void LogsWindowShowsTheLogWhileTheHelperWritesIt()
    {
        LocalService own = Custom("sh", "-c \"echo hello from the helper; sleep 30\"");
        own.Start();
        try
        {
            // The log file must hold the line before the window opens, so the window's first read
            // already contains it.
            Until(() => LogWindow.Read(own.LogPath).Contains("hello from the helper"));
            using var window = new LogWindow(new List<LocalService> { own }, SystemIcons.Application);
            Assert.Contains("hello from the helper", All(window).OfType<TextBox>().Single().Text);
        }
        finally { own.Stop(); }
    }

    [Fact]
    public void SettingsDialogWritesHelperIni()
    {
        string path = Ini();
        using var form = new SettingsForm(new HelperSettings(path), SystemIcons.Application);
        List<ComboBox> choices = All(form).OfType<ComboBox>().ToList();     // language, theme, device, engine, text AI
        choices[1].SelectedIndex = 1;
        choices[4].SelectedIndex = 1;
        // Shown first, because Button.PerformClick does nothing on a control that cannot be
        // selected, and hidden controls cannot be.
        form.Show();
        All(form).OfType<Button>().Single(b => b.Text == "OK").PerformClick();
        Assert.Equal(DialogResult.OK, form.DialogResult);
        var saved = new HelperSettings(path);
        Assert.Equal(("dark", "ollama"), (saved.Theme, Services.TextAi(saved).Name));
    }

    [Fact]
    public void ChineseTextComesFromTheEmbeddedTables()
    {
        // T takes the Russian and English source texts; the zh tables are expected to supply the
        // simplified and traditional forms.
        BingBongHelper.Text.Use("zh-hans");
        Assert.Equal("全部启动", BingBongHelper.Text.T("Запустить всё", "Start all"));
        BingBongHelper.Text.Use("zh-hant");
        Assert.Equal("全部啟動", BingBongHelper.Text.T("Запустить всё", "Start all"));
    }
}
