/*
 * Runs a local HTTP server that turns text into WAV speech with Piper voices, answering in the
 * shape of OpenAI's speech API. Main reads the command-line options, checks that the voice folder
 * has voices and that the first one loads, then accepts connections and gives each one to a
 * thread-pool worker. Serve reads one request per connection with ReadHead and ReadExactly, hands
 * it to Handle to route, and writes an HTTP/1.0 response before closing the connection. The shared
 * lock on s_speaking lets only one synthesis run at a time, while other requests are still read
 * and answered in parallel.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace BingBongVoice {
    /// Piper voices served over HTTP with the shape of OpenAI's speech API, so the game can ask for
    /// speech without any cloud service. One request speaks at a time.
    static class Program {
        /// <summary>
        /// Set once in Main before any connection is accepted; after that the worker threads only
        /// read it.
        /// </summary>
        static Voices s_voices = null;
        static readonly object s_speaking = new object();
        /// <summary>
        /// The raised MaxJsonLength keeps the serializer's default size limit from rejecting long
        /// speech requests.
        /// </summary>
        static readonly JavaScriptSerializer s_json = new JavaScriptSerializer { MaxJsonLength = int.MaxValue };

        static int Main(string[] args) {
            // Standard output and error share one auto-flushing UTF-8 writer with no byte-order
            // mark, so log lines show up at once and in the order they were written.
            StreamWriter output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
            Console.SetOut(output);
            Console.SetError(output);
            Dictionary<string, string> options = Options(args);
            string folder;
            if (!options.TryGetValue("voices", out folder)) {
                Console.WriteLine("Piper voices with OpenAI's speech API, for Bing Bong AI.");
                Console.WriteLine("BingBongVoice.exe --voices <folder with *.onnx and *.onnx.json> [--port 8000] [--host 127.0.0.1]");
                // Exit code 2 means the --voices option was missing; every other startup failure
                // below returns 1.
                return 2;
            }
            string value;
            string host = options.TryGetValue("host", out value) ? value : "127.0.0.1";
            int parsed;
            int port = options.TryGetValue("port", out value) && int.TryParse(value, out parsed) ? parsed : 8000;

            s_voices = new Voices(Path.GetFullPath(folder));
            List<Dictionary<string, object>> available = s_voices.Available();
            if (available.Count == 0) {
                Console.WriteLine("No Piper voices in " + s_voices.Folder + ": put a .onnx file and its .onnx.json there.");
                return 1;
            }

            // load the engine and the first voice now, so a missing runtime shows before the game asks
            try {
                Espeak.Initialize();
                // Loading the first listed voice makes a broken voice fail at startup rather than
                // on the first request.
                s_voices.Get((string)available[0]["id"]);
            } catch (Exception error) when (error is DllNotFoundException || error is BadImageFormatException ||
                                            error is TypeInitializationException) {
                // GetBaseException digs through a TypeInitializationException to the underlying
                // load error, such as the missing native DLL.
                Console.WriteLine("Could not load the voice engine: " + error.GetBaseException().Message);
                Console.WriteLine("It needs the Microsoft Visual C++ Redistributable (x64): https://aka.ms/vs/17/release/vc_redist.x64.exe");
                return 1;
            } catch (Exception error) {
                Console.WriteLine("Could not load the voice: " + error.Message);
                return 1;
            }

            TcpListener listener;
            try {
                // IPAddress.Parse only accepts a literal address, so a host name like "localhost"
                // gives a FormatException and ends up in the message below.
                listener = new TcpListener(IPAddress.Parse(host), port);
                listener.Start();
            } catch (Exception error) when (error is SocketException || error is FormatException) {
                Console.WriteLine(string.Format("Cannot listen on {0}:{1}: {2}", host, port, error.Message));
                return 1;
            }

            Console.WriteLine(string.Format("Piper for Bing Bong AI: http://{0}:{1}/v1", host, port));
            Console.WriteLine("Voices: " + string.Join(", ", available.Select(voice =>
                string.Format("{0} ({1})", voice["id"], voice["language"]))));
            Console.WriteLine("Leave this window open while playing; close it (or Ctrl+C) to stop.");
            // The loop never ends; the process stops only when it is closed or interrupted.
            while (true) {
                TcpClient client = listener.AcceptTcpClient();
                ThreadPool.QueueUserWorkItem(_ => Serve(client));
            }
        }

        /// "--name value" and "--name=value", names without case.
        static Dictionary<string, string> Options(string[] args) {
            // If an option is given twice, the later value wins, e.g. "--port 1 --port 2" gives
            // port "2".
            Dictionary<string, string> options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            for (int index = 0; index < args.Length; index++) {
                if (!args[index].StartsWith("--", StringComparison.Ordinal)) continue;
                string option = args[index].Substring(2);
                int equals = option.IndexOf('=');
                if (equals >= 0) options[option.Substring(0, equals)] = option.Substring(equals + 1);
                else if (index + 1 < args.Length) options[option] = args[++index];
            }
            return options;
        }

        static void Serve(TcpClient client) {
            using (client) {
                try {
                    // A client that stalls for 30 seconds during a read gets an IOException, which
                    // the catch below absorbs.
                    client.ReceiveTimeout = 30000;
                    NetworkStream stream = client.GetStream();
                    (string method, string target, Dictionary<string, string> headers) = ReadHead(stream);
                    if (method == null) return;
                    byte[] body = Array.Empty<byte>();
                    string header;
                    int length;
                    // A missing, unparsable, zero or negative Content-Length leaves the body
                    // empty.
                    if (headers.TryGetValue("content-length", out header) && int.TryParse(header, out length) && length > 0) {
                        string expect;
                        if (headers.TryGetValue("expect", out expect) &&
                            expect.Equals("100-continue", StringComparison.OrdinalIgnoreCase))
                            Write(stream, Encoding.ASCII.GetBytes("HTTP/1.1 100 Continue\r\n\r\n"));
                        body = ReadExactly(stream, length);
                    }
                    (int code, byte[] content, string type) = Handle(method, target, body);
                    StringBuilder head = new StringBuilder();
                    // The response always says HTTP/1.0 with "Connection: close", so each
                    // connection carries exactly one request.
                    head.Append("HTTP/1.0 ").Append(code).Append(' ').Append(Reason(code)).Append("\r\n");
                    head.Append("Content-Type: ").Append(type).Append("\r\n");
                    head.Append("Content-Length: ").Append(content.Length).Append("\r\n");
                    head.Append("Connection: close\r\n\r\n");
                    Write(stream, Encoding.ASCII.GetBytes(head.ToString()));
                    Write(stream, content);
                } catch (Exception error) when (error is IOException || error is SocketException ||
                                                error is ObjectDisposedException) {
                    // the game hung up; nothing to answer
                }
            }
        }

        static (int, byte[], string) Handle(string method, string target, byte[] body) {
            // The query string and trailing slashes are removed and a leading "/v1" is cut off, so
            // "/v1/audio/speech/?x=1" and "/audio/speech" both become "/audio/speech".
            string path = target.Split('?')[0].TrimEnd('/');
            string route = path.StartsWith("/v1/", StringComparison.Ordinal) ? path.Substring(3) : path;
            if (method == "GET") {
                if (route == "/audio/voices")
                    return Json(200, new Dictionary<string, object> { ["voices"] = s_voices.Available() });
                if (route == "/models") {
                    Dictionary<string, object> models = new Dictionary<string, object>();
                    models["object"] = "list";
                    models["data"] = new[] {
                        new Dictionary<string, object> { ["id"] = "piper", ["object"] = "model" }
                    };
                    return Json(200, models);
                }
                return Fail(404, "Not found: " + target);
            }
            if (method != "POST") return Fail(501, "Unsupported method (" + method + ")");
            if (route != "/audio/speech") return Fail(404, "Not found: " + target);

            Dictionary<string, object> request;
            try {
                string text = Encoding.UTF8.GetString(body);
                // An empty body is parsed as "{}", which then fails as empty input. Valid JSON
                // that is not an object, such as an array, fails the cast and is also answered
                // with 400.
                request = s_json.DeserializeObject(text.Length > 0 ? text : "{}") as Dictionary<string, object>
                          ?? throw new ArgumentException();
            } catch (ArgumentException) {
                return Fail(400, "The request body is not JSON.");
            } catch (InvalidOperationException) {
                return Fail(400, "The request body is not JSON.");
            }
            string input = Field(request, "input").Trim();
            if (input.Length == 0) return Fail(400, "'input' is empty.");

            try {
                (string id, PiperVoice voice) = s_voices.Get(Field(request, "voice"));
                float speed = 1f;
                object requested;
                if (request.TryGetValue("speed", out requested) && requested != null) {
                    float given = Convert.ToSingle(requested, CultureInfo.InvariantCulture);
                    // A speed of 0 counts as not given and keeps 1.
                    if (given != 0f) speed = given;
                }
                // The speed is clamped to 0.25 through 4, so 10 becomes 4.
                speed = Math.Min(4f, Math.Max(0.25f, speed));
                // The length scale is the voice's own scale divided by the speed: with a scale of
                // 1 and speed 2 it is 0.5, which means shorter, faster speech. At speed 1, null is
                // passed instead of a scale.
                float? lengthScale = speed != 1f ? voice.LengthScale / speed : (float?)null;
                // The stopwatch starts before the lock, so the logged time includes any wait for
                // another request to finish speaking.
                Stopwatch watch = Stopwatch.StartNew();
                byte[] wav;
                lock (s_speaking) {
                    wav = voice.Wav(input, lengthScale);
                }
                // The length is worked out as a 44-byte header followed by 2 bytes per sample. For
                // example, 88244 bytes at 22050 Hz gives (88244 − 44) / 44100 = 2.0 s.
                double seconds = (wav.Length - 44) / (2d * voice.SampleRate);
                Console.WriteLine(string.Format(CultureInfo.InvariantCulture,
                    "{0}: {1} letters, {2:0.0} s of speech in {3:0.00} s",
                    id, input.Length, seconds, watch.Elapsed.TotalSeconds));
                return (200, wav, "audio/wav");
            } catch (KeyNotFoundException error) {
                // A KeyNotFoundException's message is sent as it is, without the "Piper could not
                // say that" prefix used for other failures.
                return Fail(500, error.Message);
            } catch (Exception error) {
                return Fail(500, "Piper could not say that: " + error.Message);
            }
        }

        static string Field(Dictionary<string, object> request, string name) {
            object value;
            if (!request.TryGetValue(name, out value) || value == null) return "";
            // Non-string values are converted with the invariant culture, so a number like 3
            // becomes "3".
            return Convert.ToString(value, CultureInfo.InvariantCulture) ?? "";
        }

        static (int, byte[], string) Json(int code, object value) {
            return (code, Encoding.UTF8.GetBytes(s_json.Serialize(value)), "application/json");
        }

        /// <summary>
        /// Logs the error with a two-space indent and answers with OpenAI's error shape,
        /// {"error":{"message":...}}.
        /// </summary>
        static (int, byte[], string) Fail(int code, string message) {
            Console.WriteLine(string.Format("  error {0}: {1}", code, message));
            return Json(code, new Dictionary<string, object> {
                ["error"] = new Dictionary<string, object> { ["message"] = message }
            });
        }

        static string Reason(int code) {
            switch (code) {
                case 200: return "OK";
                case 400: return "Bad Request";
                case 404: return "Not Found";
                case 501: return "Not Implemented";
                // Only the codes Handle produces are listed; 500 and any other code fall to the
                // default.
                default: return "Internal Server Error";
            }
        }

        /// The request line and headers, up to the blank line; no method when the request is unusable.
        static (string, string, Dictionary<string, string>) ReadHead(NetworkStream stream) {
            Dictionary<string, string> headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            List<byte> bytes = new List<byte>();
            // Reads one byte at a time so nothing past the blank line is consumed; the body stays
            // in the stream for ReadExactly. After 64 KiB without a blank line, whatever has
            // arrived is parsed as is.
            while (bytes.Count < 65536) {
                int next = stream.ReadByte();
                // If the connection closes before the head ends, the method comes back null, and
                // Serve returns without answering.
                if (next < 0) return (null, "", headers);
                bytes.Add((byte)next);
                int count = bytes.Count;
                if (count >= 4 && bytes[count - 4] == '\r' && bytes[count - 3] == '\n' &&
                    bytes[count - 2] == '\r' && bytes[count - 1] == '\n') break;
            }
            string[] lines = Encoding.ASCII.GetString(bytes.ToArray()).Split(new[] { "\r\n" }, StringSplitOptions.None);
            string[] requestLine = lines[0].Split(' ');
            if (requestLine.Length < 2) return (null, "", headers);
            foreach (string line in lines.Skip(1)) {
                int colon = line.IndexOf(':');
                // Lines without a colon, or starting with one, are ignored. A repeated header
                // keeps its last value.
                if (colon > 0) headers[line.Substring(0, colon).Trim()] = line.Substring(colon + 1).Trim();
            }
            // The method is upper-cased, so "post" is routed like "POST"; the target is returned
            // unchanged.
            return (requestLine[0].ToUpperInvariant(), requestLine[1], headers);
        }

        static byte[] ReadExactly(NetworkStream stream, int size) {
            // grow with what actually arrives rather than with what the header announces
            using (MemoryStream buffer = new MemoryStream()) {
                // Reads in chunks of at most 80 KiB.
                byte[] chunk = new byte[Math.Min(size, 81920)];
                while (buffer.Length < size) {
                    int got = stream.Read(chunk, 0, (int)Math.Min(chunk.Length, size - buffer.Length));
                    // This IOException is caught in Serve, which then closes the connection
                    // without a response.
                    if (got <= 0) throw new IOException("The connection closed before the whole request came.");
                    buffer.Write(chunk, 0, got);
                }
                return buffer.ToArray();
            }
        }

        static void Write(NetworkStream stream, byte[] bytes) {
            stream.Write(bytes, 0, bytes.Length);
        }
    }
}
