// Stand-in for Unity's UnityWebRequestModule and UnityWebRequestAudioModule (UnityEngine.Networking):
// SendWebRequest downloads for real with HttpClient on a worker thread; its AsyncOperation completes on the
// main thread (from UnityHost.Frame). DownloadHandlerAudioClip decodes the body into an AudioClip: WAV
// (PCM 8/16/24/32-bit or float) here, MP3 through the NLayer package.
using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace UnityEngine.Networking
{
    public class UnityWebRequestAsyncOperation : AsyncOperation
    {
        public UnityWebRequest webRequest { get; internal set; }
    }

    public class UnityWebRequest : IDisposable
    {
        public enum Result { InProgress, Success, ConnectionError, ProtocolError, DataProcessingError }

        static readonly HttpClient s_http = new HttpClient { Timeout = Timeout.InfiniteTimeSpan };

        public string url { get; set; }
        public string method { get; set; }
        public DownloadHandler downloadHandler { get; set; }
        // Seconds; 0 waits without limit.
        public int timeout { get; set; }
        public Result result { get; private set; } = Result.InProgress;
        public string error { get; private set; }

        public UnityWebRequest(string url, string method)
        {
            this.url = url;
            this.method = method;
        }

        /// <summary>
        /// Each call starts another download on the worker pool and returns a new operation,
        /// whereas Unity throws InvalidOperationException when a request that was already sent is
        /// sent again.
        /// </summary>
        public UnityWebRequestAsyncOperation SendWebRequest()
        {
            var op = new UnityWebRequestAsyncOperation { webRequest = this };
            Task.Run(async () =>
            {
                try
                {
                    using var cts = timeout > 0 ? new CancellationTokenSource(TimeSpan.FromSeconds(timeout)) : new CancellationTokenSource();
                    using var message = new HttpRequestMessage(new HttpMethod(method), url);
                    using var response = await s_http.SendAsync(message, cts.Token).ConfigureAwait(false);
                    byte[] body = await response.Content.ReadAsByteArrayAsync(cts.Token).ConfigureAwait(false);
                    if (!response.IsSuccessStatusCode)
                    {
                        Fail(Result.ProtocolError, $"HTTP/1.1 {(int)response.StatusCode} {response.ReasonPhrase}");
                        return;
                    }
                    string problem = downloadHandler?.Receive(body);
                    if (problem != null) Fail(Result.DataProcessingError, problem);
                    else result = Result.Success;
                }
                catch (OperationCanceledException) { Fail(Result.ConnectionError, "Request timeout"); }
                catch (HttpRequestException e) { Fail(Result.ConnectionError, e.Message); }
                catch (Exception e) { Fail(Result.ConnectionError, e.Message); }
                finally { op.Finish(); }
            });
            return op;
        }

        void Fail(Result kind, string message)
        {
            error = message;
            result = kind;
        }

        /// <summary>
        /// Only the download handler is disposed: a request still in progress keeps running on its
        /// worker and later finishes its operation, whereas disposing a running request in Unity
        /// aborts it.
        /// </summary>
        public void Dispose() => downloadHandler?.Dispose();
    }

    public abstract class DownloadHandler : IDisposable
    {
        // Takes the downloaded body; returns an error text when it cannot be used.
        internal abstract string Receive(byte[] body);
        public virtual void Dispose() { }
    }

    public sealed class DownloadHandlerAudioClip : DownloadHandler
    {
        readonly string _uri;
        readonly AudioType _type;
        AudioClip _clip;

        public DownloadHandlerAudioClip(string url, AudioType audioType)
        {
            _uri = url;
            _type = audioType;
        }

        // Both are accepted; the clip is always decoded in full here.
        public bool streamAudio { get; set; }
        public bool compressed { get; set; }

        public static AudioClip GetContent(UnityWebRequest www)
            => www.downloadHandler is DownloadHandlerAudioClip h ? h._clip : throw new InvalidOperationException("The request has no DownloadHandlerAudioClip.");

        internal override string Receive(byte[] body)
        {
            try
            {
                _clip = _type switch
                {
                    AudioType.WAV => AudioDecoding.Wav(body),
                    AudioType.MPEG => AudioDecoding.Mp3(body),
                    _ => null,
                };
            }
            catch (Exception e) { return "Error decoding audio: " + e.Message; }
            if (_clip == null) return "Unsupported audio type " + _type;
            _clip.name = Path.GetFileName(new Uri(_uri).LocalPath);
            return null;
        }
    }

    public static class UnityWebRequestMultimedia
    {
        public static UnityWebRequest GetAudioClip(string uri, AudioType audioType)
            => new UnityWebRequest(uri, "GET") { downloadHandler = new DownloadHandlerAudioClip(uri, audioType) };
    }

    internal static class AudioDecoding
    {
        // RIFF/WAVE: the "fmt " chunk gives the format, the "data" chunk the interleaved samples.
        internal static AudioClip Wav(byte[] b)
        {
            if (b.Length < 12 || Encoding.ASCII.GetString(b, 0, 4) != "RIFF" || Encoding.ASCII.GetString(b, 8, 4) != "WAVE")
                throw new InvalidDataException("not a RIFF/WAVE file");
            int format = 0, channels = 0, rate = 0, bits = 0, pos = 12;
            while (pos + 8 <= b.Length)
            {
                string id = Encoding.ASCII.GetString(b, pos, 4);
                int size = BitConverter.ToInt32(b, pos + 4);
                int start = pos + 8;
                if (size < 0 || start + size > b.Length) size = b.Length - start; // streamed WAVs may leave the size unset
                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(b, start);
                    channels = BitConverter.ToUInt16(b, start + 2);
                    rate = BitConverter.ToInt32(b, start + 4);
                    bits = BitConverter.ToUInt16(b, start + 14);
                    if (format == 0xFFFE && size >= 26) format = BitConverter.ToUInt16(b, start + 24); // WAVE_FORMAT_EXTENSIBLE
                }
                else if (id == "data")
                {
                    if (channels == 0) throw new InvalidDataException("data before fmt");
                    int bytes = bits / 8, count = size / bytes;
                    var samples = new float[count - count % channels];
                    for (int i = 0; i < samples.Length; i++)
                    {
                        int at = start + i * bytes;
                        samples[i] = format == 3 && bits == 32 ? BitConverter.ToSingle(b, at)
                            : bits == 8 ? (b[at] - 128) / 128f
                            : bits == 16 ? BitConverter.ToInt16(b, at) / 32768f
                            : bits == 24 ? ((b[at] | b[at + 1] << 8 | (sbyte)b[at + 2] << 16)) / 8388608f
                            : bits == 32 ? BitConverter.ToInt32(b, at) / 2147483648f
                            : throw new InvalidDataException($"{bits}-bit samples");
                    }
                    return Clip(samples, channels, rate);
                }
                pos = start + size + (size & 1);
            }
            throw new InvalidDataException("no data chunk");
        }

        internal static AudioClip Mp3(byte[] b)
        {
            using var mpeg = new NLayer.MpegFile(new MemoryStream(b));
            var all = new MemoryStream();
            var buffer = new float[8192];
            int n;
            while ((n = mpeg.ReadSamples(buffer, 0, buffer.Length)) > 0)
            {
                var bytes = new byte[n * 4];
                Buffer.BlockCopy(buffer, 0, bytes, 0, bytes.Length);
                all.Write(bytes, 0, bytes.Length);
            }
            var samples = new float[all.Length / 4];
            Buffer.BlockCopy(all.ToArray(), 0, samples, 0, (int)all.Length);
            if (mpeg.Channels <= 0 || samples.Length == 0) throw new InvalidDataException("no MP3 frames");
            return Clip(samples, mpeg.Channels, mpeg.SampleRate);
        }

        static AudioClip Clip(float[] samples, int channels, int rate)
        {
            var clip = AudioClip.Create("", samples.Length / channels, channels, rate, false);
            clip.SetData(samples, 0);
            return clip;
        }
    }
}
