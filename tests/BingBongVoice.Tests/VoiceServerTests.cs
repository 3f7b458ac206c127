/*
 * Integration tests that run BingBongVoice.exe under Mono with a tiny voice folder and talk to it
 * over HTTP on loopback. The Server fixture starts one process for the whole test class, collects
 * its stdout on a background reader and waits for the startup banner before any test runs. Each
 * test then calls endpoints through Call, and Dispose kills the process. Start-up failures are
 * checked with separate short runs through Run, one of which reuses the fixture's port to force a
 * busy-port error.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Xunit;

namespace BingBongVoice.Tests {

    /// BingBongVoice.exe started under Mono as the helper starts it, with the tiny voice the build makes in stubs/voice/bin.
    public sealed class Server : IDisposable {
        public static readonly string Here = AppDomain.CurrentDomain.BaseDirectory;
        public static readonly string VoiceFolder = Path.GetFullPath(Path.Combine(Here, "../../../../../stubs/voice/bin"));
        /// <summary>
        /// Taken once from FreePort; Call and the busy-port test both rely on the fixture holding
        /// this port.
        /// </summary>
        public readonly int Port = FreePort();
        public readonly StringBuilder Output = new StringBuilder();
        readonly Process _process;

        public Server() {
            _process = Start("--voices", VoiceFolder, "--port", Port.ToString());
            // The handler runs on a reader thread, so its appends and WaitFor's reads share the
            // Output lock.
            _process.OutputDataReceived += (_, e) => { lock (Output) Output.AppendLine(e.Data); };
            _process.BeginOutputReadLine();
            // Waits up to 30 s (300 tries of 100 ms) for the banner, and the assert fails the
            // fixture if it never appears.
            Assert.True(WaitFor("Piper for Bing Bong AI"), "the server did not start");
        }

        public static Process Start(params string[] args) {
            // Each argument is wrapped in double quotes so folder paths with spaces stay one
            // argument.
            ProcessStartInfo start = new ProcessStartInfo("mono", "\"" + Path.Combine(Here, "BingBongVoice.exe") + "\" " + string.Join(" ", Array.ConvertAll(args, a => "\"" + a + "\""))) {
                UseShellExecute = false, RedirectStandardOutput = true
            };
            return Process.Start(start);
        }

        public static (int Code, string Output) Run(params string[] args) {
            using (Process process = Start(args)) {
                // Reading stdout to the end before WaitForExit keeps a full output pipe from
                // stalling the child.
                string output = process.StandardOutput.ReadToEnd();
                process.WaitForExit();
                return (process.ExitCode, output);
            }
        }

        public static int FreePort() {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        public bool WaitFor(string text) {
            for (int tries = 0; tries < 300; tries++) {
                lock (Output) if (Output.ToString().Contains(text)) return true;
                Thread.Sleep(100);
            }
            return false;
        }

        public (int Code, byte[] Body) Call(string method, string path, string body = null) {
            HttpWebRequest request = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            request.Method = method;
            if (body != null) {
                byte[] bytes = Encoding.UTF8.GetBytes(body);
                request.ContentType = "application/json";
                using (Stream stream = request.GetRequestStream()) stream.Write(bytes, 0, bytes.Length);
            }
            HttpWebResponse response;
            try {
                response = (HttpWebResponse)request.GetResponse();
            } catch (WebException error) when (error.Response is HttpWebResponse failed) {
                response = failed;
            }
            using (response)
            using (MemoryStream content = new MemoryStream()) {
                response.GetResponseStream().CopyTo(content);
                return ((int)response.StatusCode, content.ToArray());
            }
        }

        public void Dispose() {
            _process.Kill();
            _process.Dispose();
        }
    }

    public class VoiceServerTests : IClassFixture<Server> {
        readonly Server _server;

        public VoiceServerTests(Server server) {
            _server = server;
        }

        [Fact]
        public void StartErrors_UsageNoVoicesAndBusyPort() {
            (int code, string output) = Server.Run();
            Assert.Equal(2, code);
            Assert.Contains("--voices <folder", output);

            string empty = Path.Combine(Path.GetTempPath(), Path.GetRandomFileName());
            Directory.CreateDirectory(empty);
            (code, output) = Server.Run("--voices", empty);
            Directory.Delete(empty);
            Assert.Equal(1, code);
            Assert.Contains("No Piper voices in", output);

            (code, output) = Server.Run("--voices", Server.VoiceFolder, "--port", _server.Port.ToString());
            Assert.Equal(1, code);
            Assert.Contains("Cannot listen on 127.0.0.1:" + _server.Port, output);
        }

        [Fact]
        public void VoicesAndModels_ListTheVoice() {
            (int code, byte[] body) = _server.Call("GET", "/v1/audio/voices");
            Assert.Equal(200, code);
            Assert.Contains("{\"id\":\"en_US-tiny-x_low\",\"name\":\"tiny\",\"language\":\"en-US\"}", Encoding.UTF8.GetString(body));
            (code, body) = _server.Call("GET", "/v1/models");
            Assert.Equal(200, code);
            Assert.Contains("\"id\":\"piper\"", Encoding.UTF8.GetString(body));
        }

        [Fact]
        public void Speech_GivesMonoWavAsLongAsTheText() {
            (int code, byte[] shortWav) = _server.Call("POST", "/v1/audio/speech", "{\"model\":\"tts-1\",\"input\":\"Hello there.\",\"voice\":\"\"}");
            Assert.Equal(200, code);
            (code, byte[] longWav) = _server.Call("POST", "/v1/audio/speech", "{\"input\":\"Hello there, climber. Shall we go up the mountain together?\"}");
            Assert.Equal(200, code);
            foreach (byte[] wav in new[] { shortWav, longWav }) {
                Assert.Equal("RIFF", Encoding.ASCII.GetString(wav, 0, 4));
                Assert.Equal("WAVEfmt ", Encoding.ASCII.GetString(wav, 8, 8));
                // Offsets in the 44-byte WAV header: 22 holds the channel count, 34 the bits per
                // sample, and 40 the data length, which must equal every byte after the header.
                Assert.Equal(1, BitConverter.ToInt16(wav, 22));
                Assert.Equal(16, BitConverter.ToInt16(wav, 34));
                Assert.Equal(wav.Length - 44, BitConverter.ToInt32(wav, 40));
            }
            // More text must give more than twice the audio of the short sentence.
            Assert.True(longWav.Length > 2 * shortWav.Length);
            // 12 is the character count of "Hello there."; WaitFor is needed because the log line
            // comes through the asynchronous reader.
            Assert.True(_server.WaitFor("en_US-tiny-x_low: 12 letters, "), _server.Output.ToString());
            Assert.Contains(" s of speech in ", _server.Output.ToString());
        }

        [Fact]
        public void BadRequests_EmptyInputAndUnknownPath() {
            (int code, byte[] body) = _server.Call("POST", "/v1/audio/speech", "{\"input\":\"  \"}");
            Assert.Equal(400, code);
            Assert.Contains("{\"error\":{\"message\":\"\\u0027input\\u0027 is empty.\"}}", Encoding.UTF8.GetString(body));
            // Unknown paths give 404 for both GET and POST.
            Assert.Equal(404, _server.Call("GET", "/v1/nothing").Code);
            Assert.Equal(404, _server.Call("POST", "/v1/audio/nothing", "{\"input\":\"hi\"}").Code);
        }
    }
}
