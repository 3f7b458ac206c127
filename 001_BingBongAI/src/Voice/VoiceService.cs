using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Threading.Tasks;
using BepInEx.Logging;
using BingBongAI.Ai;
using BingBongAI.Brain;
using BingBongAI.Secrets;
using BingBongAI.UI;
using UnityEngine;
using UnityEngine.Networking;

namespace BingBongAI.Voice
{
    /// <summary>
    /// Turns what Bing Bong says into a voice. The voice can be the computer's own (Windows), an
    /// online service under the user's own account (OpenAI, ElevenLabs, kie.ai, fal.ai, Google),
    /// or an OpenAI-compatible speech server (one the user runs elsewhere, or a local one).
    /// </summary>
    internal static class VoiceService
    {
        public const string Windows = "windows";
        public const string OpenAi = "openai";
        public const string ElevenLabs = "elevenlabs";
        public const string Kie = "kie";
        public const string Google = "google";
        public const string Fal = "fal";
        public const string Server = "server";
        public const string Local = "local";
        public const string Off = "off";
        public static readonly string[] Providers = { Windows, OpenAi, ElevenLabs, Kie, Fal, Google, Server, Local, Off };

        /// <summary>Every voice that is made somewhere else, under its own account. Windows is made here,
        /// on this computer, and the local speech server is the user's own.</summary>
        public static readonly string[] OnlineProviders = { OpenAi, ElevenLabs, Kie, Fal, Google, Server };

        /// <summary>The names the keys are kept under in the secret store.</summary>
        public const string KieKey = "kie";
        public const string ElevenLabsKey = "elevenlabs";
        public const string GoogleKey = "gemini";
        public const string FalKey = "fal";

        public static readonly string[] OpenAiModels = { "gpt-4o-mini-tts", "tts-1", "tts-1-hd" };

        // The voices the speech API publishes.
        public static readonly string[] OpenAiVoices =
        {
            "ash", "ballad", "coral", "echo", "fable", "nova", "onyx", "sage", "shimmer",
            "verse", "alloy", "marin",
        };

        /// <summary>
        /// Why there was no sound this time, for the settings screen to say. Empty when it worked.
        /// </summary>
        public static string LastError { get; private set; } = "";

        /// <summary>The names of the voices an ElevenLabs account offers, once looked up.</summary>
        public static List<VoiceInfo> ElevenVoices { get; private set; }
        public static List<string> ElevenModels { get; private set; }
        public static List<VoiceInfo> ServerVoices { get; private set; }

        /// <summary>Which of the offered voices is the chosen one.</summary>
        public static string Provider =>
            Array.IndexOf(Providers, Plugin.VoiceProvider.Value) >= 0 ? Plugin.VoiceProvider.Value : Windows;

        public static bool Enabled => Provider != Off;

        /// <summary>The kie.ai model that spoke the last line, when it was not the one asked for.</summary>
        public static string LastStandIn { get; private set; }
        static string s_serverVoicesFrom;

        static List<VoiceInfo> s_windowsVoices;
        /// <summary>
        /// The list is read once and cached. If listing failed, the empty list is cached too, and
        /// the voices are not asked for again while the game runs.
        /// </summary>
        public static List<VoiceInfo> WindowsVoices => s_windowsVoices ??= ListWindowsVoices();

        /// <summary>The voice that will speak now, in the language being spoken.</summary>
        public static VoiceInfo CurrentWindowsVoice => WindowsVoiceFor(SpeechLanguage.Current);

        /// <summary>
        /// The voice chosen for one language: one choice per language, not one for the whole machine.
        /// <c>null</c> when this machine has no voice in that language - the caller then says nothing,
        /// rather than having a voice for another language read the words.
        /// </summary>
        public static VoiceInfo WindowsVoiceFor(string language)
        {
            Dictionary<string, string> chosen = ChosenVoices();
            string prefix = LanguagePrefix(language);

            // A remembered voice is used only while its Id is still installed on this machine.
            // Otherwise another installed voice of the same language is picked.
            if (chosen.TryGetValue(prefix, out string voiceId))
            {
                VoiceInfo kept = WindowsVoices.Find(
                    (v) => string.Equals(v.Id, voiceId, StringComparison.OrdinalIgnoreCase));
                if (kept != null) return kept;
            }

            // Voices are matched by prefix only, so an "en-GB" voice can serve an "en-US" request.
            List<VoiceInfo> installed = WindowsVoices
                .Where((v) => LanguagePrefix(v.Language) == prefix).ToList();
            return installed.Count == 0 ? null : WindowsVoice.Pick(installed, prefix);
        }

        /// <summary>Whether this machine has a voice for the language the player is speaking.</summary>
        public static bool HasWindowsVoiceFor(string language)
        {
            return WindowsVoices.Exists((v) => LanguagePrefix(v.Language) == LanguagePrefix(language));
        }

        public static void ChooseWindowsVoice(string language, string voiceId)
        {
            Dictionary<string, string> chosen = ChosenVoices();
            // The whole map is rewritten in the new prefix=voiceId format, so saving one choice
            // also converts any old single Id that resolved.
            chosen[LanguagePrefix(language)] = voiceId;

            Plugin.WindowsVoiceId.Value = string.Join(";", chosen.Select((pair) => pair.Key + "=" + pair.Value));
        }

        /// <summary>"en-US" and "en-GB" are one language for this.</summary>
        public static string LanguagePrefix(string language)
        {
            // Only the part before the first '-' counts, trimmed and lower-cased. For example, "
            // EN-us" gives "en".
            return language.Split('-')[0].Trim().ToLowerInvariant();
        }

        /// <summary>WindowsVoiceId, whose picker writes one <c>prefix=voiceId</c> per language. It used to hold a single Id; a
        /// value without the "=" is that old single Id, still resolved against this machine's voices.</summary>
        static Dictionary<string, string> ChosenVoices()
        {
            Dictionary<string, string> chosen = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string entry in Plugin.WindowsVoiceId.Value.Split(';'))
            {
                string trimmed = entry.Trim();
                if (trimmed.Length == 0) continue;

                int equals = trimmed.IndexOf('=');
                // equals > 0 requires a non-empty key. An entry that starts with "=" falls through
                // and is looked up as an old single Id.
                if (equals > 0)
                {
                    // Later entries for the same prefix overwrite earlier ones. Keys compare
                    // without regard to case.
                    chosen[trimmed.Substring(0, equals).Trim()] = trimmed.Substring(equals + 1).Trim();
                    continue;
                }

                // The old format: a single voice Id, filed under its own voice's language.
                VoiceInfo voice = WindowsVoices.Find(
                    (v) => string.Equals(v.Id, trimmed, StringComparison.OrdinalIgnoreCase));
                // An old single Id that is not installed on this machine is dropped, and so is not
                // written back by ChooseWindowsVoice.
                if (voice != null)
                {
                    chosen[LanguagePrefix(voice.Language)] = trimmed;
                }
            }
            return chosen;
        }
        static readonly HashSet<string> s_warnedLanguages = new HashSet<string>();

        /// <summary>Whether Bing Bong speaks over a speech server that answers to the OpenAI-compatible speech
        /// protocol, either the remote one or the local one.</summary>
        public static bool IsSpeechServer(string provider) => provider == Server || provider == Local;

        /// <summary>The name the speech server's key is kept under in the secret store.</summary>
        public const string SpeechServerKey = "speech-server";

        /// <summary>Whether the voice is one that is made somewhere else, under an account.</summary>
        public static bool IsOnline(string provider)
        {
            return Array.IndexOf(OnlineProviders, provider) >= 0;
        }

        /// <summary>The model Fal.ai synthesizes with: the one written in the setting, or the default.</summary>
        public static string FalModel =>
            string.IsNullOrWhiteSpace(Plugin.FalSpeechModel.Value)
                ? FalSpeechClient.Models[0] : Plugin.FalSpeechModel.Value.Trim();

        /// <summary>Where Gemini speech is asked for, with the key it is asked with.</summary>
        public static ChatEndpoint GoogleEndpoint =>
            GoogleSpeechClient.Endpoint(SecretStore.Get(GoogleKey), "https://generativelanguage.googleapis.com/v1beta");

        /// <summary>The model Google speech is synthesized with: the one written in the setting, or the default.</summary>
        public static string GoogleModel =>
            string.IsNullOrWhiteSpace(Plugin.GoogleSpeechModel.Value)
                ? GoogleSpeechClient.Models[0] : Plugin.GoogleSpeechModel.Value.Trim();

        /// <summary>The speed setting, held between half and twice the normal pace.</summary>
        public static float Speed => Mathf.Clamp(Plugin.VoiceSpeed.Value, 0.5f, 2f);

        /// <summary>The same speed as a Windows voice rate, from -10 to 10, on a logarithmic curve.</summary>
        public static int WindowsRate(float speed)
        {
            // This is log base 3 of the speed, times 10. Speed 2 gives 6.31 → 6, speed 0.5 gives
            // −6, and speed 1 gives 0.
            return Mathf.Clamp(Mathf.RoundToInt(10f * Mathf.Log(speed) / Mathf.Log(3f)), -10, 10);
        }

        /// <summary>A few words added to the voice's instructions when the speed is set faster or slower.</summary>
        static string SpeedHint => Speed > 1.04f ? " " + Lang.Get("voice.style_faster")
                                 : Speed < 0.96f ? " " + Lang.Get("voice.style_slower")
                                 : "";

        /// <summary>What the voice is told about saying the words: the instructions written in the setting, or
        /// the default ones when the setting is blank.</summary>
        static string SpeakingStyle
        {
            get
            {
                string told = Plugin.SpeechInstructions.Value.Trim();
                return told.Length > 0 ? told : Lang.Get("voice.instructions_default");
            }
        }

        /// <summary>
        /// Speaks a line aloud, or returns nothing when speech is switched off, the provider fails, or
        /// there is no voice for the language. The caller plays the returned clip.
        /// </summary>
        public static async Task<AudioClip> SpeakAsync(string text)
        {
            // Blank text is never sent to a provider, and no usage is booked for it.
            if (!Enabled || string.IsNullOrWhiteSpace(text)) return null;

            // No Windows voice for this language: say nothing rather than have a voice for
            // another language read the words. Online voices speak the words themselves.
            if (Provider == Windows && CurrentWindowsVoice == null)
            {
                LastError = Lang.Get("voice.no_language_voice", ("lang", SpeechLanguage.NativeName(SpeechLanguage.Current)));
                // Tell the player once per language, not every line - a session is many turns.
                if (s_warnedLanguages.Add(SpeechLanguage.Current)) Messages.Show(LastError);
                return null;
            }

            AudioClip clip;
            try
            {
                if (Provider == Kie)
                {
                    string kieModel = Plugin.KieSpeechModel.Value.Trim();
                    bool kieGemini = KieSpeechClient.IsGemini(kieModel);
                    Stopwatch kieWatch = Stopwatch.StartNew();
                    string kieUsed = kieModel;
                    // LastStandIn is cleared at the start of every kie.ai line, so it only ever
                    // describes the latest one.
                    LastStandIn = null;
                    try
                    {
                        ChatEndpoint endpoint = KieSpeechClient.Endpoint(SecretStore.Get(KieKey), "https://api.kie.ai");
                        // When the task fails, the client may try again with another model; the log
                        // says which one it was.
                        string url = await KieSpeechClient.SpeakToUrlAsync(endpoint, kieModel,
                            (kieGemini ? Plugin.KieGeminiVoice : Plugin.KieVoiceId).Value.Trim(), text,
                            SpeechLanguage.Iso, TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value), default,
                            kieGemini ? SpeakingStyle + SpeedHint : null, Speed,
                            (next) =>
                            {
                                // The callback runs before each retry. kieUsed is updated here so
                                // the log and LastStandIn name the model that finally answered. A
                                // retry on the same model logs "once more".
                                Plugin.Log.LogInfo($"kie.ai voice {kieUsed}: the task failed after {kieWatch.Elapsed.TotalSeconds:0.0} s, trying {(next == kieUsed ? "once more" : next)}.");
                                kieUsed = next;
                            });
                        if (kieUsed != kieModel) LastStandIn = kieUsed;
                        double kieTask = kieWatch.Elapsed.TotalSeconds;
                        // The query string is cut off before the extension is checked, so a signed
                        // URL ending in ".wav?token=…" is still read as WAV. Gemini models on
                        // kie.ai are always treated as WAV, and everything else is treated as
                        // MPEG.
                        AudioType kieType = kieGemini || url.Split('?')[0].EndsWith(".wav", StringComparison.OrdinalIgnoreCase)
                            ? AudioType.WAV : AudioType.MPEG;
                        AudioClip downloaded;
                        try
                        {
                            downloaded = await DownloadClipAsync(url, kieType,
                                TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value));
                        }
                        catch (ChatException failure) when (failure.Kind == ChatErrorKind.Unreachable)
                        {
                            // The task already ran, so a failed download gets one more try.
                            Plugin.Log.LogInfo($"kie.ai voice: the download failed ({failure.Message}), trying once more.");
                            await Task.Delay(500);
                            downloaded = await DownloadClipAsync(url, kieType,
                                TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value));
                        }
                        Plugin.Log.LogInfo($"kie.ai voice {kieUsed}: task {kieTask:0.0} s, with download {kieWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        LastError = "";
                        // The downloaded clip goes through FromClip and then ToClip, so it is
                        // levelled and sized like the voices synthesized here.
                        return Spent(text, ToClip(FromClip(downloaded)));
                    }
                    catch (ChatException)
                    {
                        Plugin.Log.LogInfo($"kie.ai voice {kieModel}: failed after {kieWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        // The log line is written and the exception is rethrown, so the shared
                        // handlers below still set LastError.
                        throw;
                    }
                }
                if (Provider == Fal)
                {
                    Stopwatch falWatch = Stopwatch.StartNew();
                    string falModel = FalModel;
                    bool falGemini = FalSpeechClient.IsGemini(falModel);
                    try
                    {
                        string url = await FalSpeechClient.SpeakToUrlAsync(
                            FalSpeechClient.Endpoint(SecretStore.Get(FalKey), "https://fal.run"),
                            falModel,
                            (falGemini ? Plugin.FalGeminiVoice : Plugin.FalElevenVoice).Value.Trim(),
                            text, TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value), default,
                            falGemini ? SpeakingStyle + SpeedHint : null, Speed);
                        double falTask = falWatch.Elapsed.TotalSeconds;
                        AudioClip downloaded = await DownloadClipAsync(url,
                            falGemini ? AudioType.WAV : AudioType.MPEG,
                            TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value));
                        Plugin.Log.LogInfo($"fal.ai voice {falModel}: {falTask:0.0} s, with download {falWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        LastError = "";
                        return Spent(text, ToClip(FromClip(downloaded)));
                    }
                    catch (ChatException)
                    {
                        Plugin.Log.LogInfo($"fal.ai voice {falModel}: failed after {falWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        throw;
                    }
                }
                if (Provider == Google)
                {
                    Stopwatch googleWatch = Stopwatch.StartNew();
                    string googleModel = GoogleModel;
                    try
                    {
                        VoiceAudio googled = await GoogleSpeechClient.SynthesizeAsync(GoogleEndpoint, googleModel,
                            Plugin.GoogleVoice.Value.Trim(), text, SpeakingStyle + SpeedHint,
                            TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value), default);
                        Plugin.Log.LogInfo($"Google voice {googleModel}: {googleWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        LastError = "";
                        return Spent(text, ToClip(googled));
                    }
                    catch (ChatException)
                    {
                        Plugin.Log.LogInfo($"Google voice {googleModel}: failed after {googleWatch.Elapsed.TotalSeconds:0.0} s, {text.Length} letters.");
                        throw;
                    }
                }
                // The kie.ai, fal.ai and Google branches each return directly. Only the remaining
                // providers reach here, and only this path sets clip for the return at the end.
                VoiceAudio audio = await SynthesizeAsync(text);
                LastError = "";
                clip = Spent(text, ToClip(audio));
            }
            catch (ChatException failure) when (Provider == Google
                && failure.Message.IndexOf("location is not supported", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The region is refused, not the account, so it gets its own words.
                LastError = Lang.Get("voice.google_region");
                Plugin.Log.LogWarning($"Bing Bong's voice failed ({failure.Kind}): {failure.Message}");
                return null;
            }
            catch (ChatException failure) when (failure.Message.IndexOf("library voices", StringComparison.OrdinalIgnoreCase) >= 0)
            {
                // The chosen ElevenLabs voice is a library voice the account's plan cannot use.
                // It gets its own words rather than the network ones.
                LastError = Lang.Get("voice.eleven_library_error");
                Plugin.Log.LogWarning($"Bing Bong's voice failed ({failure.Kind}): {failure.Message}");
                return null;
            }
            catch (ChatException failure)
            {
                // The speech-server and OpenAI errors are explained against the endpoint that was
                // called, so the text can name its URL or model.
                LastError = IsSpeechServer(Provider) || Provider == OpenAi
                    ? BingBongBrain.ErrorText(failure, SpeechEndpoint(Provider))
                    : Provider == Google
                        ? BingBongBrain.ErrorText(failure, GoogleEndpoint)
                        : BingBongBrain.ErrorText(failure);
                Plugin.Log.LogWarning($"Bing Bong's voice failed ({failure.Kind}): {failure.Message}");
                return null;
            }
            catch (Exception failure)
            {
                LastError = failure.Message;
                Plugin.Log.LogWarning($"Bing Bong's voice failed: {failure.Message}");
                return null;
            }
            return clip;
        }

        /// <summary>Looks up the voices and models of the ElevenLabs account, and picks a first voice when none
        /// is chosen yet. Returns null when it worked, or the error to show.</summary>
        public static async Task<string> LoadElevenLabsAsync()
        {
            try
            {
                ChatEndpoint endpoint = ElevenEndpoint;
                List<VoiceInfo> voices = await ElevenLabsClient.ListVoicesAsync(endpoint);
                // The models are a nice-to-have: without them the list of voices still counts.
                List<string> models = null;
                try { models = await ElevenLabsClient.ListModelsAsync(endpoint); }
                catch (ChatException failure) { Plugin.Verbose("ElevenLabs models not listed: " + failure.Message); }
                ElevenVoices = voices;
                // An empty model list is stored as null, the same as a failed lookup, so callers
                // test for null only.
                ElevenModels = models != null && models.Count > 0 ? models : null;
                // A first voice is written only when none is set yet, so a user's choice is never
                // replaced by a later lookup.
                if (string.IsNullOrWhiteSpace(Plugin.ElevenVoiceId.Value) && voices.Count > 0)
                {
                    // The account's own voices before the shared library's.
                    VoiceInfo pick = voices.Find((v) => !v.Library) ?? voices[0];
                    Plugin.ElevenVoiceId.Value = pick.Id;
                    Plugin.ElevenVoiceName.Value = pick.Name;
                }
                return null;
            }
            catch (ChatException failure)
            {
                return BingBongBrain.ErrorText(failure);
            }
        }

        /// <summary>Asks the speech server for the voices it offers. Returns null when it worked, or the text
        /// to show.</summary>
        public static async Task<string> LoadServerVoicesAsync()
        {
            try
            {
                ChatEndpoint endpoint = SpeechEndpoint(Provider == Local ? Local : Server);
                ServerVoices = await SpeechClient.ListVoicesAsync(endpoint);
                // The base URL is recorded only on success, so a failed lookup leaves
                // CurrentServerVoices empty.
                s_serverVoicesFrom = endpoint.BaseUrl;
                return null;
            }
            catch (ChatException failure)
            {
                // A server with no list to give is the common case, not an error to shout:
                // many only ever speak the voice in their own configuration.
                ServerVoices = null;
                // A server with no voice list answers NotFound, and that gets a gentler message
                // than other failures.
                return failure.Kind == ChatErrorKind.NotFound
                    ? Lang.Get("voice.server_no_list")
                    : BingBongBrain.ErrorText(failure, SpeechEndpoint(Provider));
            }
        }

        /// <summary>The voices a voice server offers, once the list has come back and only while the
        /// endpoint it came from is still the one being asked.</summary>
        public static List<VoiceInfo> CurrentServerVoices =>
            s_serverVoicesFrom == SpeechEndpoint(Provider == Local ? Local : Server).BaseUrl
                ? ServerVoices : null;

        /// <summary>
        /// The endpoint voice synthesis speaks through: a speech server (a remote one, or one on the
        /// user's own computer), or the user's own OpenAI account.
        /// </summary>
        public static ChatEndpoint SpeechEndpoint(string provider)
        {
            switch (provider)
            {
                case OpenAi:
                    return new ChatEndpoint("https://api.openai.com/v1", Plugin.OpenAiSpeechModel.Value.Trim(),
                        SecretStore.Get(OpenAi), ChatProtocol.OpenAiCompatible, false)
;
                case Local:
                    return new ChatEndpoint(Plugin.SpeechLocalUrl.Value.Trim(), Plugin.SpeechLocalModel.Value.Trim(),
                        null, ChatProtocol.OpenAiCompatible, false);
                default:
                    return new ChatEndpoint(Plugin.SpeechServerUrl.Value.Trim(), Plugin.SpeechServerModel.Value.Trim(),
                        SecretStore.Get(SpeechServerKey), ChatProtocol.OpenAiCompatible, false);
            }
        }

        public static ChatEndpoint ElevenEndpoint =>
            ElevenLabsClient.Endpoint(SecretStore.Get(ElevenLabsKey), "https://api.elevenlabs.io");

        static async Task<VoiceAudio> SynthesizeAsync(string text)
        {
            TimeSpan timeout = TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value);
            switch (Provider)
            {
                case OpenAi:
                    return await SpeechClient.SynthesizeAsync(SpeechEndpoint(OpenAi), Plugin.OpenAiVoice.Value.Trim(),
                        text, SpeakingStyle, timeout, default, Speed);
                case ElevenLabs:
                    // A blank ElevenLabs voice Id stops here, before any request is sent, with a
                    // message asking the user to choose a voice.
                    if (string.IsNullOrWhiteSpace(Plugin.ElevenVoiceId.Value))
                    {
                        throw new InvalidOperationException(Lang.Get("voice.need_voice"));
                    }
                    return await ElevenLabsClient.SynthesizeAsync(ElevenEndpoint, Plugin.ElevenVoiceId.Value,
                        Plugin.ElevenModel.Value.Trim(), text, SpeechLanguage.Iso, timeout, default, Speed);
                case Server:
                    return await SpeechClient.SynthesizeAsync(SpeechEndpoint(Server),
                        Plugin.SpeechServerVoice.Value.Trim(), text, null, timeout, default, Speed);
                case Local:
                    return await SpeechClient.SynthesizeAsync(SpeechEndpoint(Local),
                        Plugin.SpeechLocalVoice.Value.Trim(), text, null, timeout, default, Speed);
                default:
                    // Windows is also the fallback for any provider not handled above. With no
                    // voice for the language it passes an empty Id, though SpeakAsync already
                    // returns early in that case.
                    return await WindowsVoice.SynthesizeAsync(text, CurrentWindowsVoice?.Id ?? "",
                        WindowsRate(Speed), default);
            }
        }

        /// <summary>The RMS level every clip is brought to before the volume setting is applied.</summary>
        const float SpeechLevel = 0.15f;

        /// <summary>A clip from mono samples heard in the lobby, levelled like every other voice.</summary>
        public static AudioClip LobbyClip(float[] samples, int rate)
            => ToClip(new VoiceAudio(samples, 1, rate));

        /// <summary>Books what a line cost so the usage limit counts it, and returns the clip for the caller to play.</summary>
        static AudioClip Spent(string text, AudioClip clip)
        {
            // Usage is booked only after a clip exists, by letters sent and seconds of audio
            // produced. Failed lines are never counted.
            BingBongAI.Ai.Usage.Add(BingBongAI.Ai.Usage.Voice(Provider), text.Length, 0, clip.length);
            return clip;
        }

        /// <summary>An AudioClip over the samples, so anything that speaks can share this one path rather than
        /// each working out its own minimum sample count and sample rate.</summary>
        static AudioClip ToClip(VoiceAudio audio)
        {
            ApplyVolume(audio.Samples, Plugin.VoiceVolume.Value);
            // Frames are samples per channel. Math.Max(1, ...) keeps the division and
            // AudioClip.Create valid when the channel count or the sample array is zero, because
            // Unity refuses a clip of length 0.
            int frames = audio.Samples.Length / Math.Max(1, audio.Channels);
            AudioClip clip = AudioClip.Create("BingBongVoice", Math.Max(1, frames),
                Math.Max(1, audio.Channels), audio.SampleRate, false);
            clip.SetData(audio.Samples, 0);
            return clip;
        }

        /// <summary>
        /// Levels the samples so every voice plays at the same loudness before the volume setting.
        /// RMS is measured over the samples above the noise floor, and the gain is held between a
        /// quarter and 6 times: a genuinely quiet recording stays quiet rather than being inflated.
        /// </summary>
        static void ApplyVolume(float[] samples, float volume)
        {
            // Only samples louder than 0.003 are counted, so silence before and after the words
            // does not drag the average down. For example, a line that is half silence and half
            // speech at 0.05 RMS measures 0.05, not about 0.035.
            double sum = 0;
            int s = 0;
            foreach (float x in samples)
            {
                if (Math.Abs(x) > 0.003f)
                {
                    sum += (double)x * x;
                    s++;
                }
            }
            // When no sample rises above the floor, s stays 0 and the RMS is taken as 0, so there
            // is no division by zero.
            float rms = s > 0 ? (float)Math.Sqrt(sum / s) : 0f;
            // The gain is SpeechLevel / rms, held between 0.25 and 6, then multiplied by the
            // volume setting. For example, rms 0.05 gives 0.15 / 0.05 = 3, and at volume 0.8 that
            // is 2.4. An rms of 0.01 would ask for 15 but gets 6. An rms at or below 0.001 keeps a
            // gain of 1, so near-silent audio is not blown up into noise.
            float gain = (rms > 0.001f ? Mathf.Clamp(SpeechLevel / rms, 0.25f, 6f) : 1f) * volume;

            // Beyond the knee the signal is folded in a smooth curve up to a peak of 1.0
            // rather than being cut off at full scale.
            const float knee = 0.7f;
            for (int i = 0; i < samples.Length; i++)
            {
                float v = samples[i] * gain;
                float abs = Math.Abs(v);
                // Samples at or below the knee pass through unchanged. Above it, the curve
                // approaches 1.0 but never reaches it. For example, 1.0 becomes 0.7 + 0.3 *
                // tanh(1) ≈ 0.928, and 2.0 becomes about 0.7 + 0.3 * tanh(4.33) ≈ 0.9995.
                if (abs > knee)
                {
                    // Math.Sign keeps the fold symmetric, so negative peaks are bent the same way
                    // as positive ones.
                    v = Math.Sign(v)
                        * (knee + (1f - knee) * (float)Math.Tanh((abs - knee) / (1f - knee)));
                }
                samples[i] = v;
            }
        }



        static Task<AudioClip> DownloadClipAsync(string url, AudioType type, TimeSpan timeout)
        {
            TaskCompletionSource<AudioClip> done = new TaskCompletionSource<AudioClip>();
            UnityWebRequest request = UnityWebRequestMultimedia.GetAudioClip(url, type);
            DownloadHandlerAudioClip handler = (DownloadHandlerAudioClip)request.downloadHandler;
            // The clip is decoded in full and left uncompressed, so that FromClip can read every
            // sample with GetData before levelling.
            handler.streamAudio = false;
            handler.compressed = false;
            // UnityWebRequest takes whole seconds. Casting to int truncates, and the floor of 5
            // seconds keeps a short setting from becoming 0 or a time too short for any download.
            request.timeout = Math.Max(5, (int)timeout.TotalSeconds);
            // The task completes only from this callback. Every path sets either a result or an
            // exception, and the catch covers a failure of GetContent itself.
            request.SendWebRequest().completed += (_) =>
            {
                try
                {
                    if (request.result != UnityWebRequest.Result.Success)
                    {
                        // A failed download is reported as Unreachable, which is the kind the
                        // kie.ai path checks for before it retries.
                        done.SetException(new ChatException(ChatErrorKind.Unreachable,
                            "Could not download the voice: " + request.error));
                    }
                    else
                    {
                        done.SetResult(DownloadHandlerAudioClip.GetContent(request));
                    }
                }
                catch (Exception failure)
                {
                    done.SetException(failure);
                }
                finally
                {
                    // The request is disposed only after GetContent has taken the clip out of it.
                    // Disposing it earlier would lose the data.
                    request.Dispose();
                }
            };
            return done.Task;
        }
        static VoiceAudio FromClip(AudioClip clip)
        {
            float[] samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            // Only the downloaded clips come here, and their samples are all that is kept.
            UnityEngine.Object.Destroy(clip);
            return new VoiceAudio(samples, clip.channels, clip.frequency);
        }

        static List<VoiceInfo> ListWindowsVoices()
        {
            try
            {
                List<VoiceInfo> all = WindowsVoice.ListVoices();
                Plugin.Log.LogInfo("Windows voices: " + string.Join(", ",
                    all.ConvertAll((v) => WindowsVoice.ShortName(v.Name) + " (" + v.Language + ")")));
                return all;
            }
            catch (Exception failure)
            {
                Plugin.Log.LogWarning("Could not list Windows voices: " + failure.Message);
                return new List<VoiceInfo>();
            }
        }
    }

}
