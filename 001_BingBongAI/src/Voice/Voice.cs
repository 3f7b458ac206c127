using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using BingBongAI.Ai;
using BingBongAI.Brain;
using BingBongAI.Secrets;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;

namespace BingBongAI.Voice;

/// <summary>
/// Which speech (question) recognition is used: off, the same online services as the chat, or an OpenAI-compatible server on the player's computer. Each service's key
/// is the one the chat uses, so nobody enters a key twice.
/// </summary>
internal static class ListenService
{
    public const string Groq = "groq", OpenAi = "openai", Server = "server", Local = "local", Off = "off";
    public const string GroqUrl = "https://api.groq.com/openai/v1", OpenAiUrl = "https://api.openai.com/v1";
    public const string ServerKey = "listen-server";
    public const int MaxSeconds = 30;

    public static readonly string[] Providers = [Groq, OpenAi, Server, Local, Off];
    public static readonly string[] OnlineProviders = [Groq, OpenAi, Server];
    public static readonly string[] GroqModels = ["whisper-large-v3-turbo", "whisper-large-v3"];
    public static readonly string[] OpenAiModels = ["gpt-transcribe", "gpt-4o-mini-transcribe"];

    public static bool IsOnline(string provider) => Array.IndexOf(OnlineProviders, provider) >= 0;
    /// <summary>
    /// An unknown or misspelt provider setting falls back to Groq instead of switching recognition
    /// off.
    /// </summary>
    public static string Provider { get { var p = Plugin.ListenProvider.Value.Trim().ToLowerInvariant(); return Array.IndexOf(Providers, p) >= 0 ? p : Groq; } }
    public static bool Enabled => Provider != Off;

    /// <summary>
    /// Any provider other than Groq or OpenAI reads the single key saved for a self-hosted server.
    /// </summary>
    public static string KeyName(string provider) => provider switch { Groq => Groq, OpenAi => OpenAi, _ => ServerKey };

    /// <summary>The address of the recognizer; a blank model or address means its default.</summary>
    public static ChatEndpoint Endpoint => Provider switch
    {
        OpenAi => new(OpenAiUrl, OrDefault(Plugin.ListenOpenAiModel.Value, OpenAiModels[0]), SecretStore.Get(KeyName(OpenAi)), ChatProtocol.OpenAiCompatible),
        Server => new(Plugin.ListenServerUrl.Value.Trim(), Plugin.ListenServerModel.Value.Trim(), SecretStore.Get(ServerKey), ChatProtocol.OpenAiCompatible),
        Local => new(Plugin.ListenLocalUrl.Value.Trim(), Plugin.ListenLocalModel.Value.Trim(), null, ChatProtocol.OpenAiCompatible),
        _ => new(GroqUrl, OrDefault(Plugin.ListenGroqModel.Value, GroqModels[0]), SecretStore.Get(KeyName(Groq)), ChatProtocol.OpenAiCompatible),
    };
    // A cleared setting is saved as an empty string, so read an empty model as unset.
    private static string OrDefault(string model, string fallback) => string.IsNullOrWhiteSpace(model) ? fallback : model.Trim();

    /// <summary>Whether recognition works right now.</summary>
    public static bool IsConfigured => Provider switch
    {
        Off => false,
        Server => !string.IsNullOrWhiteSpace(Plugin.ListenServerUrl.Value),
        Local => !string.IsNullOrWhiteSpace(Plugin.ListenLocalUrl.Value),
        var p => SecretStore.Has(KeyName(p)),
    };

    /// <summary>
    /// The microphone the game uses for voice chat, as named in the game's settings, or null
    /// when nothing is set, in which case Windows's choice is used.
    /// </summary>
    public static string? GameMicrophone
    {
        get
        {
            // Any failure here, for example settings not yet loaded, means the Windows default
            // microphone is used.
            try { var id = GameHandler.Instance?.SettingsHandler?.GetSetting<MicrophoneSetting>()?.Value.id; return string.IsNullOrWhiteSpace(id) ? null : id; }
            catch (Exception ex) { Plugin.Verbose("Could not read the game's microphone setting: " + ex.Message); return null; }
        }
    }

    /// <summary>Starts listening for one sentence through the microphone the game uses.</summary>
    public static MicRecorder StartRecording() => MicRecorder.Start(GameMicrophone, MaxSeconds);

    /// <summary>True when what was heard is too short or too quiet to be a sentence.</summary>
    public static bool IsSilence(short[] samples)
    {
        var seconds = samples.Length / (float)MicRecorder.SampleRate;
        var (peak, rms) = MicRecorder.Loudness(samples);
        Plugin.Verbose($"Spoken question: {seconds:0.0} s, peak {peak:0.000}, level {rms:0.0000}.");
        // 0.4 s is 6400 samples at 16 kHz, and a peak of 0.01 is about 328 out of 32768. Anything
        // shorter or quieter is not sent to the recognizer.
        return seconds < 0.4f || peak < 0.01f;
    }

    /// <summary>The words, or null when there was no sentence or the recognition answer nothing usable.</summary>
    public static async Task<string?> RecognizeAsync(short[] samples, CancellationToken cancel = default)
    {
        if (IsSilence(samples)) return null;
        var endpoint = Endpoint;
        // The declared language only applies when it is the game's own; a game in English keeps
        // the detected one instead of being forced into Russian.
        var sameLanguage = SpeechLanguage.Current == Lang.Current;
        var text = await TranscriptionClient.TranscribeAsync(endpoint, Wav.Encode(samples, MicRecorder.SampleRate),
            sameLanguage ? SpeechLanguage.Iso : null, sameLanguage ? Lang.Get("listen.prompt") : null,
            TimeSpan.FromSeconds(Math.Max(15, Plugin.TimeoutSeconds.Value)), cancel);
        // Usage for recognition is counted in seconds of audio, not tokens. For example, 48000
        // samples count as 3 seconds.
        Usage.Add(Usage.Listen(Provider), 0L, 0L, samples.Length / (double)MicRecorder.SampleRate);
        Plugin.Verbose($"Heard ({endpoint.Model}): {text}");
        // An answer that is only such a phrase, or empty, is treated as nothing said.
        return TranscriptionClient.IsPhantom(text) ? null : text; // Whisper's usual answer to silence or noise.
    }
}

/// <summary>
/// Records one sentence through the microphone chosen in the game's own settings, not Windows's default,
/// using winmm's waveIn functions directly.
/// </summary>
internal sealed class MicRecorder : IDisposable
{
    public const int SampleRate = 16000;

    // The layouts of WAVEINCAPSW, WAVEFORMATEX and WAVEHDR as winmm expects them.
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct WaveInCaps { public ushort wMid, wPid; public uint vDriverVersion; [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szPname; public uint dwFormats; public ushort wChannels, wReserved1; }
    /// <summary>
    /// Pack = 2 matches WAVEFORMATEX's native packing. Without it, default alignment would pad the
    /// struct and winmm would read the wrong size.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, Pack = 2)]
    private struct WaveFormat { public ushort wFormatTag, nChannels; public uint nSamplesPerSec, nAvgBytesPerSec; public ushort nBlockAlign, wBitsPerSample, cbSize; }
    private struct WaveHeader { public nint lpData; public uint dwBufferLength, dwBytesRecorded; public nint dwUser; public uint dwFlags, dwLoops; public nint lpNext, reserved; }

    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInGetNumDevs();
    [System.Runtime.InteropServices.DllImport("winmm.dll", EntryPoint = "waveInGetDevCapsW", CharSet = System.Runtime.InteropServices.CharSet.Unicode)] private static extern uint waveInGetDevCaps(nuint deviceId, out WaveInCaps caps, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInOpen(out nint handle, uint deviceId, ref WaveFormat format, nint callback, nint instance, uint flags);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInPrepareHeader(nint handle, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInUnprepareHeader(nint handle, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInAddBuffer(nint handle, nint header, uint size);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInStart(nint handle);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInReset(nint handle);
    [System.Runtime.InteropServices.DllImport("winmm.dll")] private static extern uint waveInClose(nint handle);

    private nint _handle, _header, _data;
    private bool _prepared;
    private static readonly uint s_headerSize = (uint)System.Runtime.InteropServices.Marshal.SizeOf<WaveHeader>();
    /// <summary>
    /// The offset of dwFlags is taken from the marshalled layout, so IsFull can read the flag winmm
    /// writes into the unmanaged header without copying the whole struct.
    /// </summary>
    private static readonly int s_flagsOffset = System.Runtime.InteropServices.Marshal.OffsetOf<WaveHeader>("dwFlags").ToInt32();
    private readonly int _bytes;
    private readonly DateTime _started;

    public string DeviceName { get; }
    public TimeSpan Elapsed => DateTime.UtcNow - _started;
    /// <summary>True once the full allowance has been recorded and recording stopped.</summary>
    public bool IsFull => _header != IntPtr.Zero && (Marshal.ReadInt32(_header, s_flagsOffset) & DoneFlag) != 0;

    public static MicRecorder Start(string? preferredDevice, int maxSeconds)
    {
        // Checked first so a computer with no input device gets a plain message instead of a winmm
        // open error.
        if (waveInGetNumDevs() == 0) throw new InvalidOperationException("Windows sees no microphone.");
        var device = FindDevice(preferredDevice, out var name);
        // 16-bit mono PCM at 16 kHz. That is 2 bytes per sample and 32000 bytes per second, and
        // the block align and byte rate must agree with it.
        var format = new WaveFormat { wFormatTag = 1, nChannels = 1, nSamplesPerSec = SampleRate, nAvgBytesPerSec = SampleRate * 2, nBlockAlign = 2, wBitsPerSample = 16 };
        // Flag 4 makes winmm open exactly the device at that index. The mapper id is opened with
        // no flags, so Windows picks the device itself.
        Check(waveInOpen(out var handle, device, ref format, IntPtr.Zero, IntPtr.Zero, device == WaveMapper ? 0 : WaveMapped), "open");
        return new MicRecorder(handle, maxSeconds, name);
    }

    /// <summary>The microphones Windows knows.</summary>
    public static List<string> Devices()
    {
        var names = new List<string>();
        var count = waveInGetNumDevs();
        for (uint i = 0; i < count; i++)
            if (waveInGetDevCaps(i, out var caps, (uint)Marshal.SizeOf<WaveInCaps>()) == 0) names.Add(caps.szPname ?? "");
        return names;
    }

    private MicRecorder(nint handle, int maxSeconds, string deviceName)
    {
        _handle = handle; DeviceName = deviceName;
        // The buffer holds the whole allowance at once. With 30 seconds that is 16000 * 2 * 30 =
        // 960000 bytes, and at least one second is always allocated.
        _bytes = SampleRate * 2 * Math.Max(1, maxSeconds);
        try
        {
            _data = Marshal.AllocHGlobal(_bytes);
            _header = Marshal.AllocHGlobal((int)s_headerSize);
            // Every other field starts at zero, so dwFlags is clear before the header is prepared.
            Marshal.StructureToPtr(new WaveHeader { lpData = _data, dwBufferLength = (uint)_bytes }, _header, false);
            Check(waveInPrepareHeader(_handle, _header, s_headerSize), "prepare");
            // Recorded before the later steps, so Release knows to unprepare the header if adding
            // the buffer or starting fails.
            _prepared = true;
            Check(waveInAddBuffer(_handle, _header, s_headerSize), "add buffer");
            Check(waveInStart(_handle), "start");
            _started = DateTime.UtcNow;
        }
        catch { Release(); throw; }
    }

    /// <summary>Stops recording and returns the sentence recorded so far.</summary>
    public short[] Stop()
    {
        // An already stopped or released recorder yields no samples.
        if (_handle == IntPtr.Zero) return [];
        // Resetting stops recording and hands the buffer back, so dwBytesRecorded is final before
        // it is read.
        waveInReset(_handle);
        var header = Marshal.PtrToStructure<WaveHeader>(_header);
        // Capped at the buffer size so the copy never reads past the allocated memory.
        var bytes = (int)Math.Min(header.dwBytesRecorded, (uint)_bytes);
        // Two bytes per sample. An odd trailing byte is dropped.
        var samples = new short[bytes / 2];
        Marshal.Copy(_data, samples, 0, samples.Length);
        // After this the handle is zero, so a later Stop returns an empty array and Dispose does
        // nothing.
        Release();
        return samples;
    }

    /// <summary>The peak and RMS level of the samples, each from 0 to 1.</summary>
    public static (float Peak, float Rms) Loudness(short[] samples)
    {
        if (samples.Length == 0) return (0, 0);
        int peak = 0; double sum = 0;
        // Cast to int before Abs: Math.Abs on the short -32768 would overflow, and as an int it
        // becomes 32768, a peak of exactly 1.
        foreach (var s in samples) { var a = Math.Abs((int)s); if (a > peak) peak = a; sum += (double)s * s; }
        // Scaled by 32768, the largest magnitude a 16-bit sample has, so both values fall in 0 to
        // 1.
        return (peak / 32768f, (float)(Math.Sqrt(sum / samples.Length) / 32768));
    }

    public void Dispose() => Release();

    private void Release()
    {
        if (_handle != IntPtr.Zero)
        {
            waveInReset(_handle);
            // A prepared header must be unprepared before the device is closed. The flag keeps an
            // unprepared header from being passed.
            if (_prepared) waveInUnprepareHeader(_handle, _header, s_headerSize);
            waveInClose(_handle);
            _handle = IntPtr.Zero;
        }
        _prepared = false;
        if (_header != IntPtr.Zero) Marshal.FreeHGlobal(_header);
        if (_data != IntPtr.Zero) Marshal.FreeHGlobal(_data);
        // Zeroing the pointers makes a second Release free nothing twice.
        _header = _data = IntPtr.Zero;
    }

    /// <summary>The device whose name matches the start of the game's, or the reverse, or Windows's choice.</summary>
    private static uint FindDevice(string? preferred, out string name)
    {
        name = "";
        // With no preferred name, the mapper is used and the name stays empty.
        if (string.IsNullOrWhiteSpace(preferred)) return WaveMapper;
        var devices = Devices();
        for (int i = 0; i < devices.Count; i++)
        {
            var d = devices[i].Trim();
            // Both directions, because Windows cuts device names short and either name may be
            // the longer one.
            if (d.Length > 0 && (preferred.StartsWith(d, StringComparison.OrdinalIgnoreCase) || d.StartsWith(preferred.Trim(), StringComparison.OrdinalIgnoreCase)))
            { name = d; return (uint)i; }
        }
        return WaveMapper;
    }

    private static void Check(uint result, string step)
    {
        if (result == 0) return;
        var why = result switch { 2 => "no such microphone", 4 => "the microphone is busy", 6 => "no driver for the microphone", 7 => "out of memory", 32 => "the microphone cannot record in 16 kHz mono", _ => "error " + result };
        throw new InvalidOperationException("Microphone " + step + ": " + why + ".");
    }
    private const uint WaveMapper = 0xFFFFFFFF, WaveMapped = 4, DoneFlag = 1; // WHDR_DONE
}

/// <summary>
/// Logs which microphones the game and Windows see, and which one the game uses, whenever that changes.
/// </summary>
internal sealed class MicWatch : MonoBehaviour
{
    private string _last = "";
    private const float CheckSeconds = 5;
    private float _next;

    private void Update()
    {
        // The lists are checked at most once every five seconds, not every frame.
        if (Time.time < _next) return;
        _next = Time.time + CheckSeconds;
        try
        {
            var names = string.Join(" | ", Microphone.devices);
            var now = $"game sees [{names}], uses '{ListenService.GameMicrophone ?? "(default)"}'";
            // Only a change is logged, so an unchanged setup writes one line in all.
            if (now == _last) return;
            _last = now;
            Plugin.Log.LogInfo($"Microphones: {now}; Windows has [{string.Join(" | ", MicRecorder.Devices())}].");
        }
        catch (Exception ex) { Plugin.Verbose("Could not list the microphones: " + ex.Message); }
    }
}

/// <summary>A spoken voice: its samples, channel count and sample rate.</summary>
internal sealed record VoiceAudio(float[] Samples, int Channels, int SampleRate)
{
    /// <summary>
    /// Samples are interleaved, so frames = samples / channels. For example, 48000 samples in 2
    /// channels at 24000 Hz last 1 second. A zero channel count or rate is read as 1 to avoid
    /// dividing by zero.
    /// </summary>
    public float Seconds => (float)Samples.Length / Math.Max(1, Channels) / Math.Max(1, SampleRate);
}

/// <summary>
/// Speaks with any OpenAI-compatible speech endpoint - one may be run on the player's own
/// computer - and asks it which voices it has.
/// </summary>
internal static class SpeechClient
{
    /// <summary>Speaks the text in the given voice and returns the decoded WAV.</summary>
    public static async Task<VoiceAudio> SynthesizeAsync(ChatEndpoint endpoint, string voice, string text, string instructions, TimeSpan timeout, CancellationToken cancel = default, float speed = 1)
    {
        var request = new JObject
        {
            ["model"] = endpoint.Model,
            ["input"] = text,
            ["voice"] = voice,
            ["response_format"] = "wav",
        };
        if (!string.IsNullOrWhiteSpace(instructions)) request["instructions"] = instructions;
        // Speed is only sent when it differs from 1 by more than 0.01, and it is rounded to two
        // decimals. So 1.005 is left out and 1.257 is sent as 1.26.
        if (Math.Abs(speed - 1) > 0.01f) request["speed"] = Math.Round(speed, 2);

        var wav = await ChatClient.PostForBytesAsync(endpoint, "audio/speech", request.ToString(Formatting.None), timeout, cancel).ConfigureAwait(false);
        try { return Wav.Parse(wav); }
        catch (System.FormatException ex) { throw new ChatException(ChatErrorKind.BadResponse, "The speech server did not send a WAV file: " + ex.Message, ex); }
    }

    /// <summary>The voices the server says it has.</summary>
    public static async Task<List<VoiceInfo>> ListVoicesAsync(ChatEndpoint endpoint, CancellationToken cancel = default)
    {
        var body = await ChatClient.GetStringAsync(endpoint, "audio/voices", TimeSpan.FromSeconds(10), cancel).ConfigureAwait(false);
        JToken root;
        try { root = JToken.Parse(body); }
        catch (JsonException ex) { throw new ChatException(ChatErrorKind.BadResponse, "The voice list is not JSON.", ex); }

        // Some servers send a bare array; others an object holding it under "voices" or "data".
        var entries = root as JArray
                      ?? (root as JObject)?["voices"] as JArray
                      ?? (root as JObject)?["data"] as JArray
                      ?? new JArray();
        var voices = new List<VoiceInfo>();
        foreach (var entry in entries)
        {
            // A bare string entry is its own id. An object is searched for "id", then "voice_id",
            // then "name".
            var id = entry is JValue ? (string?)entry : (string?)entry["id"] ?? (string?)entry["voice_id"] ?? (string?)entry["name"];
            // Entries with no usable id are skipped, not listed with an empty name.
            if (string.IsNullOrWhiteSpace(id)) continue;
            var name = (string?)(entry as JObject)?["name"] ?? id;
            var language = (string?)(entry as JObject)?["language"] ?? "";
            voices.Add(new VoiceInfo(id, name, language, "", false));
        }
        return voices;
    }
}

/// <summary>Turns speech into what was said, through any OpenAI-compatible transcription endpoint.</summary>
internal static class TranscriptionClient
{
    /// <summary>Fields a server refused, per address, model and field, so they are left out from then on.</summary>
    private static readonly HashSet<string> s_refused = [];

    /// <summary>Phrases the recognizer makes up from silence or noise.</summary>
    private static readonly string[] s_phantoms =
    [
        // Russian.
        "субтитр", "examplesubber", "продолжение следует", "подписывайтесь на канал", "спасибо за просмотр",
        // English and subtitle credits.
        "amara.org", "thanks for watching", "thank you for watching", "subtitles by", "please subscribe",
    ];

    /// <summary>
    /// Sends a recording to OpenAI-compatible transcription endpoint (Groq's is compatible), and
    /// reads the words out of the answer.
    /// </summary>
    public static async Task<string> TranscribeAsync(ChatEndpoint endpoint, byte[] wav, string? language,
        string? prompt, TimeSpan timeout, CancellationToken cancel = default)
    {
        // gpt-transcribe models are not sent a language.
        if (endpoint.Model.StartsWith("gpt-transcribe", StringComparison.OrdinalIgnoreCase)) language = null;

        // A new form is built on every attempt, so a retry never resends a form already sent. At
        // most two refused fields are dropped, which allows three attempts in all.
        for (int attempt = 0; ; attempt++)
        {
            // A model that has already refused a field is asked without it from the first try.
            var sendLanguage = !string.IsNullOrWhiteSpace(language) && !Refused(endpoint, "language");
            var sendPrompt = !string.IsNullOrWhiteSpace(prompt) && !Refused(endpoint, "prompt");
            var form = new MultipartFormDataContent();
            var file = new ByteArrayContent(wav);
            file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
            Add(form, file, "file", "question.wav");
            if (!string.IsNullOrWhiteSpace(endpoint.Model)) Add(form, new StringContent(endpoint.Model), "model");
            Add(form, new StringContent("json"), "response_format");
            if (sendLanguage) Add(form, new StringContent(language!), "language");
            if (sendPrompt) Add(form, new StringContent(prompt!), "prompt");

            try
            {
                var body = await ChatClient.PostFormAsync(endpoint, "audio/transcriptions", form, timeout, cancel).ConfigureAwait(false);
                return ReadText(body);
            }
            catch (ChatException ex) when (attempt < 2 && ex.Kind == ChatErrorKind.BadRequest && (sendLanguage && Mentions(ex, "language") || sendPrompt && Mentions(ex, "prompt")))
            {
                // When the message names both fields, the language is dropped first. The prompt
                // goes on the next attempt if it is refused again.
                Refuse(endpoint, sendLanguage && Mentions(ex, "language") ? "language" : "prompt");
            }
        }
    }

    private static void Add(MultipartFormDataContent form, HttpContent content, string name, string? fileName = null)
    {
        // Names and file names are quoted, since some servers do not read an unquoted form-data
        // name.
        content.Headers.ContentDisposition = new ContentDispositionHeaderValue("form-data") { Name = "\"" + name + "\"", FileName = fileName != null ? "\"" + fileName + "\"" : null };
        form.Add(content);
    }

    /// <summary>True when the recognizer invented something from silence or noise.</summary>
    public static bool IsPhantom(string text)
    {
        var words = text.Trim().Trim('.', '!', '?', '…', ' ', '"', '«', '»').ToLowerInvariant();
        // The match is on a substring anywhere in the text, so a real sentence containing one of
        // these phrases is also discarded.
        return words.Length == 0 || s_phantoms.Any(words.Contains);
    }

    private static string ReadText(string body)
    {
        var trimmed = body.Trim();
        // A body that is not JSON is taken as plain text, which is what servers send when they
        // answer in text format.
        if (!trimmed.StartsWith("{", StringComparison.Ordinal)) return OneLine(trimmed); // response_format "text"

        JObject root;
        try { root = JObject.Parse(trimmed); }
        catch (JsonException ex) { throw new ChatException(ChatErrorKind.BadResponse, "The recognition answer is not JSON.", ex); }
        // Runs before the text lookup, so a service's own error message is reported instead of "no
        // text".
        ChatClient.ThrowIfServiceError(root);
        if (root["text"] is not JValue text) throw new ChatException(ChatErrorKind.BadResponse, "The recognition answer has no text.");
        return OneLine((string?)text ?? "");
    }

    /// <summary>
    /// Splitting on null splits on any whitespace, so line breaks and repeated spaces become single
    /// spaces.
    /// </summary>
    private static string OneLine(string text) => string.Join(" ", text.Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));

    /// <summary>
    /// Trailing slashes are trimmed so "…/v1" and "…/v1/" share one refusal record. The model is
    /// part of the key because a refusal applies only to that model.
    /// </summary>
    private static string RefusedKey(ChatEndpoint endpoint, string field) => endpoint.BaseUrl.Trim().TrimEnd('/') + "|" + endpoint.Model + "|" + field;
    /// <summary>
    /// The set is locked because recognitions may run on several threads at once.
    /// </summary>
    private static bool Refused(ChatEndpoint endpoint, string field) { lock (s_refused) return s_refused.Contains(RefusedKey(endpoint, field)); }
    private static void Refuse(ChatEndpoint endpoint, string field) { lock (s_refused) s_refused.Add(RefusedKey(endpoint, field)); }

    /// <summary>A service names a rejected field in its message; those fields are only hints.</summary>
    private static bool Mentions(Exception e, string word) => e.Message.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0;
}
