/*
 * Serves as the BepInEx entry point. When the plugin loads, Awake binds every setting into the
 * static ConfigEntry properties, which the rest of the mod reads as shared state. It then routes
 * SecretStore warnings to this plugin's log, applies the Harmony patches under the plugin GUID and
 * starts three subsystems by name. Finally it creates one hidden, persistent GameObject carrying
 * eight watcher components. All the properties are null until Awake runs. Verbose gives other
 * classes a log call that only writes when the VerboseLogging setting is on.
 */
using System;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Game;
using BingBongAI.Net;
using BingBongAI.Pigs;
using BingBongAI.Secrets;
using BingBongAI.UI;
using BingBongAI.Voice;
using HarmonyLib;
using UnityEngine;

namespace BingBongAI
{
    // Soft dependency on the pigs mod.
    [BepInPlugin(Id, "Bing Bong AI", "0.9.1")]
    [BepInDependency("GalteTo.GuineaPigsAndTreats", BepInDependency.DependencyFlags.SoftDependency)]
    public class Plugin : BaseUnityPlugin
    {
        /// <summary>
        /// The same GUID names the Harmony instance below and, through BepInEx, the config file
        /// (GalteTo.BingBongAI.cfg). Changing it detaches every stored setting and every patch
        /// made under the old id.
        /// </summary>
        public const string Id = "GalteTo.BingBongAI";

        /// <summary>
        /// Assigned first in Awake, before any setting is bound or subsystem started; it is null
        /// until then, so nothing that can run earlier may log through it.
        /// </summary>
        internal static ManualLogSource Log { get; private set; }

        /// <summary>
        /// Each ConfigEntry property below is assigned once, in Awake, and the private setters
        /// leave every other class only able to read it; all are null before Awake, and reading
        /// .Value at the point of use picks up a value set later through the entry instead of a
        /// stale copy.
        /// </summary>
        internal static ConfigEntry<bool> AiEnabled { get; private set; }
        /// <summary>
        /// A plain string entry with no value list, so BepInEx stores whatever text the file holds;
        /// the service names in its description are not enforced here, and readers must cope with
        /// unknown or misspelled values.
        /// </summary>
        internal static ConfigEntry<string> Provider { get; private set; }
        internal static ConfigEntry<string> BaseUrl { get; private set; }
        internal static ConfigEntry<string> Model { get; private set; }
        internal static ConfigEntry<float> Temperature { get; private set; }
        internal static ConfigEntry<int> MaxReplyTokens { get; private set; }
        internal static ConfigEntry<string> Personality { get; private set; }
        internal static ConfigEntry<string> PersonalityCustom { get; private set; }
        internal static ConfigEntry<string> ReplyLength { get; private set; }
        internal static ConfigEntry<int> TimeoutSeconds { get; private set; }
        internal static ConfigEntry<bool> NoThinking { get; private set; }
        internal static ConfigEntry<bool> SendNicknames { get; private set; }
        internal static ConfigEntry<int> MemoryPairs { get; private set; }
        internal static ConfigEntry<bool> RunSummary { get; private set; }
        internal static ConfigEntry<int> PastRuns { get; private set; }
        internal static ConfigEntry<bool> Reactions { get; private set; }
        internal static ConfigEntry<int> ReactionCooldownSeconds { get; private set; }
        internal static ConfigEntry<bool> GuineaPigs { get; private set; }
        internal static ConfigEntry<bool> GameEvents { get; private set; }
        internal static ConfigEntry<int> GameEventMinutes { get; private set; }
        internal static ConfigEntry<bool> Basketball { get; private set; }
        internal static ConfigEntry<bool> ShowScoreboard { get; private set; }
        internal static ConfigEntry<bool> RealDate { get; private set; }
        internal static ConfigEntry<int> CommentatorMinutes { get; private set; }
        internal static ConfigEntry<int> CommentatorRestMinutes { get; private set; }
        internal static ConfigEntry<int> PigRemarkMinutes { get; private set; }
        /// <summary>
        /// Kept apart from LastOnlineProvider below: switching this to windows, local or off leaves
        /// the remembered online service untouched, which per its description is what the settings
        /// window returns to.
        /// </summary>
        internal static ConfigEntry<string> VoiceProvider { get; private set; }
        internal static ConfigEntry<string> WindowsVoiceId { get; private set; }
        internal static ConfigEntry<string> OnlineVoice { get; private set; }
        internal static ConfigEntry<float> VoicePitch { get; private set; }
        internal static ConfigEntry<float> VoiceVolume { get; private set; }
        internal static ConfigEntry<float> VoiceSpeed { get; private set; }
        internal static ConfigEntry<string> OpenAiSpeechModel { get; private set; }
        internal static ConfigEntry<string> OpenAiVoice { get; private set; }
        internal static ConfigEntry<string> SpeechInstructions { get; private set; }
        internal static ConfigEntry<string> ElevenModel { get; private set; }
        internal static ConfigEntry<string> ElevenVoiceId { get; private set; }
        internal static ConfigEntry<string> ElevenVoiceName { get; private set; }
        internal static ConfigEntry<string> KieSpeechModel { get; private set; }
        internal static ConfigEntry<string> KieVoiceId { get; private set; }
        internal static ConfigEntry<string> KieGeminiVoice { get; private set; }
        // Gemini voices straight from Google.
        internal static ConfigEntry<string> GoogleSpeechModel { get; private set; }
        internal static ConfigEntry<string> GoogleVoice { get; private set; }
        // fal.ai: Gemini and ElevenLabs voices through one key.
        internal static ConfigEntry<string> FalSpeechModel { get; private set; }
        internal static ConfigEntry<string> FalGeminiVoice { get; private set; }
        internal static ConfigEntry<string> FalElevenVoice { get; private set; }
        internal static ConfigEntry<bool> ElevenShowPaid { get; private set; }
        internal static ConfigEntry<string> SpeechServerUrl { get; private set; }
        internal static ConfigEntry<string> SpeechServerModel { get; private set; }
        internal static ConfigEntry<string> SpeechServerVoice { get; private set; }
        internal static ConfigEntry<string> SpeechLocalUrl { get; private set; }
        internal static ConfigEntry<string> SpeechLocalModel { get; private set; }
        internal static ConfigEntry<string> SpeechLocalVoice { get; private set; }
        // Speech recognition for spoken questions (hold the talk key).
        internal static ConfigEntry<string> ListenProvider { get; private set; }
        internal static ConfigEntry<string> ListenGroqModel { get; private set; }
        internal static ConfigEntry<string> ListenOpenAiModel { get; private set; }
        internal static ConfigEntry<string> ListenServerUrl { get; private set; }
        internal static ConfigEntry<string> ListenServerModel { get; private set; }
        internal static ConfigEntry<string> ListenLocalUrl { get; private set; }
        internal static ConfigEntry<string> ListenLocalModel { get; private set; }
        /// <summary>
        /// These three hold key names as text, not parsed or checked here, so a typo in the config
        /// file only shows up wherever the names are turned into keys.
        /// </summary>
        internal static ConfigEntry<string> SettingsKey { get; private set; }
        internal static ConfigEntry<string> AskKey { get; private set; }
        internal static ConfigEntry<string> TalkKey { get; private set; }
        internal static ConfigEntry<string> Language { get; private set; }
        internal static ConfigEntry<string> BingBongLanguage { get; private set; }
        internal static ConfigEntry<bool> ShareAi { get; private set; }
        internal static ConfigEntry<string> AddressMeAs { get; private set; }
        internal static ConfigEntry<string> CallMeBy { get; private set; }
        internal static ConfigEntry<string> MyName { get; private set; }
        internal static ConfigEntry<int> GuestMinSeconds { get; private set; }
        internal static ConfigEntry<int> GuestPerMinute { get; private set; }
        internal static ConfigEntry<bool> VerboseLogging { get; private set; }
        internal static ConfigEntry<bool> LogPrompts { get; private set; }

        /// <summary>
        /// Runs once when BepInEx creates the plugin component. The order is deliberate: Log first,
        /// then all bindings, then the hooks and watchers that read those settings, then the
        /// startup report.
        /// </summary>
        private void Awake()
        {
            Log = Logger;
            // Config.Bind returns the value stored under this section and key when the .cfg file
            // has it, and writes the default only when it is missing; a new default therefore
            // reaches only installs without a stored value, while renaming the section or key
            // starts a fresh entry and leaves the old value unread.
            AiEnabled = Config.Bind("AI", "Enabled", true, "Bing Bong answers through the AI. Off = the normal random voice lines.");
            // The key Provider is bound again under Voice and Listen; BepInEx identifies an entry
            // by section and key together, so these are three separate settings, as are
            // OpenAiModel, OwnServerUrl, OwnServerModel, LocalUrl and LocalModel, each appearing
            // in both Voice and Listen.
            Provider = Config.Bind("AI", "Provider", "deepseek",
                "Which service the settings window shows: deepseek, claude, gemini, gemma, glm, xai (Grok), "
                + "openai, openrouter, groq (not Grok: open models), mistral, kie, fal, server (another online service), lmstudio, ollama or custom (another program on this PC).");
            BaseUrl = Config.Bind("AI", "BaseUrl", "https://api.deepseek.com", "Address of the AI's API (usually ends in /v1). Used only for server (own server), custom and openrouter; the ready-made services always use their own address.");
            Model = Config.Bind("AI", "Model", "deepseek-flash", "Model name as the service calls it.");
            // With an AcceptableValueRange, BepInEx clamps an out-of-range value to the nearest
            // bound, so a Temperature of 2.0 in the file is read as 1.5 and -1 as 0.
            Temperature = Config.Bind("AI", "Temperature", 0.9f, new ConfigDescription("How playful and unpredictable the answers are.", new AcceptableValueRange<float>(0f, 1.5f)));
            // Same clamping: a MaxReplyTokens of 50 is raised to 100 and 20000 lowered to 8000, so
            // callers never see a value outside 100 to 8000.
            MaxReplyTokens = Config.Bind("AI", "MaxReplyTokens", 1000, new ConfigDescription("Upper limit of tokens per answer. Bing Bong is told to be brief; models that 'think' first need room for the thinking.", new AcceptableValueRange<int>(100, 8000)));
            Personality = Config.Bind("AI", "Personality", "smart", "Bing Bong's character: smart (a clever, witty companion), naive (a cheerful little simpleton), snarky (teasing but "
                + "kind), coward (scared of everything), grumpy (grumbles but cares), storyteller (legends and parables), seadog (an old sailor), teacher (speaks simply and explains words, for learning the speech language), expert (knows the game, with notes from its data) or custom (your own text below).");
            PersonalityCustom = Config.Bind("AI", "PersonalityCustom", "", "Your own description of Bing Bong's character, used when Personality = custom.");
            ReplyLength = Config.Bind("AI", "ReplyLength", "normal", "How long his answers are: short (1-2 sentences), normal (1-3) or long (up to 5).");
            TimeoutSeconds = Config.Bind("AI", "TimeoutSeconds", 60, new ConfigDescription("How long to wait for an answer.", new AcceptableValueRange<int>(5, 300)));
            NoThinking = Config.Bind("AI", "NoThinking", true,
                "Ask models that 'think' before answering to skip it or keep it short (each service has its own switch): "
                + "answers come several times faster. Services that do not understand it are asked again without it.");
            // The lower bound of 1 means at least one question/answer pair is always kept word for
            // word, however the file is edited.
            MemoryPairs = Config.Bind("AI", "MemoryPairs", 12, new ConfigDescription("How many recent question/answer pairs Bing Bong remembers word for word. Older ones are folded into a short memory of the whole run. More = longer word-for-word memory, but longer requests.", new AcceptableValueRange<int>(1, 100)));
            RunSummary = Config.Bind("AI", "RunSummary", true,
                "Fold the older conversation into a short memory of the whole run (one small extra request every few answers). Off = older pairs are simply forgotten.");
            // Unlike MemoryPairs, zero is allowed here and per its description means no earlier
            // runs are remembered; the upper bound is 20.
            PastRuns = Config.Bind("AI", "PastRuns", 1,
                new ConfigDescription("How many earlier runs Bing Bong remembers (their short memories, kept in %APPDATA%\\BingBongAI). 0 = none.", new AcceptableValueRange<int>(0, 20)));
            SendNicknames = Config.Bind("AI", "SendNicknames", false, "Also send the scouts' nicknames to the AI service. Off = Bing Bong tells scouts apart by colour only.");
            Reactions = Config.Bind("AI", "Reactions", true, "Bing Bong speaks up on his own when he is held over a fire, cooked, thrown hard, falls far or lands in water. Only the game of the scout who did it reacts.");
            // The 20-second gap between any two reactions named in the description is not part of
            // this entry, whose range goes down to 15 seconds.
            ReactionCooldownSeconds = Config.Bind("AI", "ReactionCooldownSeconds", 60,
                new ConfigDescription("Pause between two reactions of the same kind (fire, throws and falls, water); any two reactions are at least 20 s apart.", new AcceptableValueRange<int>(15, 900)));
            GuineaPigs = Config.Bind("AI", "GuineaPigs", true, "With our mod 'Guinea Pigs and Their Treats' installed: Bing Bong knows the pigs near him and now and then speaks about them (in hands, a pocket or a backpack). Without that mod this does nothing.");
            PigRemarkMinutes = Config.Bind("AI", "PigRemarkMinutes", 10, new ConfigDescription("At most one remark about the guinea pigs per this many minutes.", new AcceptableValueRange<int>(2, 60)));
            GameEvents = Config.Bind("AI", "GameEvents", true, "Bing Bong now and then speaks up about the game: a scout passes out, comes to, dies or is brought back, a campfire is lit, the scouts reach a new stage.");
            GameEventMinutes = Config.Bind("AI", "GameEventMinutes", 4, new ConfigDescription("At most one remark about the game's events per this many minutes.", new AcceptableValueRange<int>(1, 30)));
            // Here the property name and the stored key differ (BasketballCommentator), as with
            // ShowScoreboard/Scoreboard, OnlineVoice/LastOnlineProvider,
            // WindowsVoiceId/WindowsVoice, ElevenShowPaid/ElevenShowLibraryVoices,
            // SpeechInstructions/OpenAiInstructions and the SpeechServer/OwnServer entries; code
            // uses the property and the file the key, so the property can be renamed freely but
            // renaming the key orphans stored values.
            Basketball = Config.Bind("AI", "BasketballCommentator", true, "When the scouts throw the basketball at a hoop, Bing Bong comments like a sports broadcast.");
            RealDate = Config.Bind("AI", "RealDate", true, "Tell the AI today's real date and time (the brain's clock), so it knows what year it is.");
            ShowScoreboard = Config.Bind("AI", "Scoreboard", true, "Show Bing Bong's holographic scoreboard next to the hoop during a basketball game (each player's own setting).");
            CommentatorMinutes = Config.Bind("AI", "CommentatorMinutes", 4, new ConfigDescription("After this many minutes of commenting Bing Bong takes a break.", new AcceptableValueRange<int>(1, 15)));
            CommentatorRestMinutes = Config.Bind("AI", "CommentatorRestMinutes", 3, new ConfigDescription("How long the commentator's break lasts, in minutes.", new AcceptableValueRange<int>(1, 30)));
            VoiceProvider = Config.Bind("Voice", "Provider", "windows",
                "Bing Bong's voice: windows (the voices built into Windows, no setup), openai (needs the OpenAI key), "
                + "elevenlabs (needs an ElevenLabs key), kie (ElevenLabs and Gemini voices through kie.ai, needs a kie.ai key), "
                + "fal (Gemini and ElevenLabs voices through fal.ai, needs a fal.ai key), google (Gemini voices from Google "
                + "directly, needs the Gemini key), server (another online speech service with OpenAI's /audio/speech API), "
                + "local (a speech server on this PC) or off (subtitles only).");
            OnlineVoice = Config.Bind("Voice", "LastOnlineProvider", "openai", "The online voice service the settings window comes back to (openai, elevenlabs, kie, fal, google or server).");
            // One string carries the choice for every language, as language=path pairs joined by
            // ';'; nothing here splits or validates it, so whatever writes or reads it must keep
            // that format.
            WindowsVoiceId = Config.Bind("Voice", "WindowsVoice", "", "Windows voice per language, as language=registry path separated by ';' (picked in the settings window). A language without a choice gets the best installed voice for it, a male one if there is one.");
            // Clamped to 0.5 to 2; 1 plays the voice unchanged, and the default of 1.25 is the
            // raised setting the description calls a squeaky toy.
            VoicePitch = Config.Bind("Voice", "Pitch", 1.25f, new ConfigDescription("How high (and fast) he sounds: 1 = the voice as it is, 1.25 = a squeaky toy.", new AcceptableValueRange<float>(0.5f, 2f)));
            VoiceVolume = Config.Bind("Voice", "Volume", 1.0f, new ConfigDescription("Bing Bong's voice volume on top of the game's sound volume: 1 = 100%.", new AcceptableValueRange<float>(0.1f, 2f)));
            VoiceSpeed = Config.Bind("Voice", "Speed", 1.0f,
                new ConfigDescription("How fast Bing Bong speaks, 1 = normal. Every voice service applies what it can (ElevenLabs 0.7-1.2; Gemini gets it as a hint). The pitch already speeds him up a little.", new AcceptableValueRange<float>(0.5f, 2f)));
            OpenAiSpeechModel = Config.Bind("Voice", "OpenAiModel", "gpt-4o-mini-tts", "OpenAI speech model.");
            OpenAiVoice = Config.Bind("Voice", "OpenAiVoice", "ash", "OpenAI voice name.");
            SpeechInstructions = Config.Bind("Voice", "OpenAiInstructions", "", "How OpenAI's voice should speak. Empty = a cheerful, slightly squeaky plush toy (in the mod's language).");
            ElevenModel = Config.Bind("Voice", "ElevenLabsModel", "eleven_flash_v2_5", "ElevenLabs model: eleven_flash_v2_5 is the fastest, eleven_multilingual_v2 and eleven_v3 sound richer.");
            ElevenVoiceId = Config.Bind("Voice", "ElevenLabsVoice", "", "ElevenLabs voice id (picked in the settings window).");
            ElevenVoiceName = Config.Bind("Voice", "ElevenLabsVoiceName", "", "Name of that voice, for the settings window.");
            KieSpeechModel = Config.Bind("Voice", "KieModel", "google/gemini-3-8-flash-tts",
                "kie.ai speech model: google/gemini-3-8-flash-tts, google/gemini-3-8-flash-lite-tts, google/gemini-3-1-flash-tts, "
                + "elevenlabs/text-to-speech-turbo-2-5 or elevenlabs/text-to-speech-multilingual-v2.");
            KieVoiceId = Config.Bind("Voice", "KieVoice", "9yzdeviXkFddZ4Oz8Mok", "kie.ai ElevenLabs voice id (picked in the settings window).");
            ElevenShowPaid = Config.Bind("Voice", "ElevenShowLibraryVoices", false, "Also list ElevenLabs Voice Library voices, which only paid plans can use through the API.");
            KieGeminiVoice = Config.Bind("Voice", "KieGeminiVoice", "Puck", "kie.ai Gemini voice name (Puck, Fenrir, Zephyr...; picked in the settings window).");
            GoogleSpeechModel = Config.Bind("Voice", "GoogleModel", "gemini-3.8-flash-lite-tts", "Google's Gemini speech model (Provider = google): "
                + "gemini-3.8-flash-lite-tts (faster, cheaper) or gemini-3.8-flash-tts (more expressive).");
            GoogleVoice = Config.Bind("Voice", "GoogleVoice", "Puck", "Google's Gemini voice name (Provider = google): Puck, Kore, Charon...; picked in the settings window.");
            FalSpeechModel = Config.Bind("Voice", "FalModel", "fal-ai/gemini-3.1-flash-tts",
                "fal.ai speech model (Provider = fal): fal-ai/gemini-3.8-flash-lite-tts, fal-ai/gemini-3.8-flash-tts, "
                + "fal-ai/gemini-3.1-flash-tts, fal-ai/elevenlabs/tts/turbo-v2.5, fal-ai/elevenlabs/tts/multilingual-v2 "
                + "or fal-ai/elevenlabs/tts/eleven-v3.");
            FalGeminiVoice = Config.Bind("Voice", "FalGeminiVoice", "Puck", "fal.ai Gemini voice name (Puck, Kore, Charon...; picked in the settings window).");
            FalElevenVoice = Config.Bind("Voice", "FalElevenVoice", "Rachel", "fal.ai ElevenLabs voice name (Rachel, Aria, Roger...; picked in the settings window).");
            SpeechServerUrl = Config.Bind("Voice", "OwnServerUrl", "", "Address of another online speech service with OpenAI's /audio/speech API (usually ends in /v1).");
            SpeechServerModel = Config.Bind("Voice", "OwnServerModel", "tts-1", "Model name that service expects.");
            SpeechServerVoice = Config.Bind("Voice", "OwnServerVoice", "", "Voice name that service expects.");
            SpeechLocalUrl = Config.Bind("Voice", "LocalUrl", "http://localhost:8000/v1",
                "Address of a speech server on this PC with OpenAI's API: Piper through tools/PiperServer/piper_server.py "
                + "(port 8000, Russian voices), speaches (port 8000), AllTalk (port 7851, XTTS speaks Russian)...");
            SpeechLocalModel = Config.Bind("Voice", "LocalModel", "tts-1", "Model name the local speech server expects.");
            SpeechLocalVoice = Config.Bind("Voice", "LocalVoice", "", "Voice name the local speech server expects.");
            ListenProvider = Config.Bind("Listen", "Provider", "groq",
                "Speech recognition for spoken questions (hold the talk key while holding Bing Bong): groq, openai, "
                + "server (another online service with OpenAI's /audio/transcriptions API), local (a Whisper server on this PC) "
                + "or off (questions by text only).");
            ListenGroqModel = Config.Bind("Listen", "GroqModel", "whisper-large-v3-turbo", "Groq's recognition model.");
            ListenOpenAiModel = Config.Bind("Listen", "OpenAiModel", "gpt-transcribe", "OpenAI's recognition model.");
            ListenServerUrl = Config.Bind("Listen", "OwnServerUrl", "", "Address of another online recognition service with OpenAI's /audio/transcriptions API (usually ends in /v1).");
            ListenServerModel = Config.Bind("Listen", "OwnServerModel", "", "Model that service expects.");
            ListenLocalUrl = Config.Bind("Listen", "LocalUrl", "http://localhost:8080/v1",
                "Address of a Whisper server on this PC: whisper.cpp's whisper-server started with --inference-path /v1/audio/transcriptions (port 8080), or speaches (port 8000).");
            ListenLocalModel = Config.Bind("Listen", "LocalModel", "", "Model the local server expects (whisper.cpp ignores it).");
            SettingsKey = Config.Bind("Controls", "SettingsKey", "F6", "Opens the Bing Bong AI settings. Unity Input System key names, e.g. F6, F7, Numpad5.");
            AskKey = Config.Bind("Controls", "AskKey", "T", "While holding Bing Bong: opens the box to type a question.");
            TalkKey = Config.Bind("Controls", "TalkKey", "Y", "While holding Bing Bong: hold it and speak, let go to ask out loud (recognition is set up on the Microphone tab). Y is free in the game's default controls.");
            Language = Config.Bind("General", "Language", "auto", "Language of the mod's texts and settings window: 'auto' follows the game; or a code such as ru, en.");
            BingBongLanguage = Config.Bind("General", "BingBongLanguage", "auto", "The language Bing Bong speaks: 'auto' follows the game; or any of the game's languages (en, fr, it, de, es, es-419, pt-br, ru, uk, zh-hans, zh-hant, ja, ko, pl, tr), e.g. to practise one.");
            AddressMeAs = Config.Bind("General", "AddressMeAs", "any", "How Bing Bong speaks to and about you: he, she, or any (no gender). Teammates' games with the mod see it too, so the lobby's brain knows; it goes to the AI service with your nickname.");
            // Empty text has a meaning of its own here (defer to the lobby brain's SendNicknames),
            // so an empty value must not be treated as missing and replaced by the default.
            CallMeBy = Config.Bind("General", "CallMeBy", "nick", "How Bing Bong calls you, any of: name, nick, colour (comma-separated). More than one: mostly by name, sometimes by nickname, by colour only now and then as a joke. Empty: as the lobby's brain decides (its SendNicknames).");
            // The 20-letter limit in the description is not enforced by this entry, which has no
            // range and accepts any text.
            MyName = Config.Bind("General", "MyName", "", "Your name for Bing Bong when CallMeBy has 'name' (up to 20 letters). Goes to the AI service and to teammates' games.");
            // Per its description, turning this off makes only the local player use the AI; the
            // keys stay local either way.
            ShareAi = Config.Bind("Coop", "ShareAi", true, "Teammates with this mod ask Bing Bong through your AI and everyone hears the answers (you are the lobby's 'brain'). Your keys never leave your computer. Off: only you use your AI.");
            // With the defaults, the 4-second gap alone would allow up to 15 questions a minute,
            // so GuestPerMinute (8) is the limit a steady stream of questions hits first, about
            // one every 7.5 seconds.
            GuestMinSeconds = Config.Bind("Coop", "GuestMinSeconds", 4, new ConfigDescription("A teammate's next question is taken no sooner than this many seconds after their last.", new AcceptableValueRange<int>(1, 60)));
            GuestPerMinute = Config.Bind("Coop", "GuestPerMinute", 8, new ConfigDescription("At most this many questions a minute from each teammate.", new AcceptableValueRange<int>(1, 30)));
            VerboseLogging = Config.Bind("Debug", "VerboseLogging", false, "Write extra diagnostic messages to the BepInEx log.");
            // Off by default because it writes every prompt and raw answer to the log file.
            LogPrompts = Config.Bind("Debug", "LogPrompts", false, "Write every prompt and raw answer to the BepInEx log (never the key). For tuning Bing Bong's character.");

            // Set after Log exists and before any subsystem starts, so warnings SecretStore raises
            // from here on reach this plugin's log.
            SecretStore.LogWarning = message => Log.LogWarning(message);
            // The Harmony instance is named by Id, and Harmony groups patches by that owner id, so
            // UnpatchAll with the same id would remove exactly these patches.
            GameHooks.PatchAll(new Harmony(Id));
            // The global:: path is needed because inside Plugin the bare name Reactions resolves
            // to the ConfigEntry<bool> property above, not the Brain.Reactions type; each Start
            // call gets a label and an Init method group, and all three run after the patches are
            // applied.
            GameHooks.Start("Reactions", global::BingBongAI.Brain.Reactions.Init);
            // A soft dependency does not stop this plugin from loading, so this line also runs
            // when the guinea pig mod is not installed.
            GameHooks.Start("PigsLink", PigsLink.Init);
            GameHooks.Start("BrainNet", BrainNet.Init);

            // One holder carries every watcher, so they share a lifetime and a single object to
            // find in a debugger.
            var holder = new GameObject("BingBongAI");
            // Keeps the holder and its components alive across scene loads; without it the
            // watchers would be destroyed at the first scene change.
            DontDestroyOnLoad(holder);
            // Hides the holder from the scene hierarchy and keeps Unity from saving it with a
            // scene or unloading it as an unused asset.
            holder.hideFlags = HideFlags.HideAndDontSave;
            // Because the holder is active, AddComponent runs each component's Awake and OnEnable
            // at once, in the order of these lines; this order does not fix the order of their
            // Update calls.
            holder.AddComponent<Hotkeys>();
            holder.AddComponent<RunTracker>();
            holder.AddComponent<BingBongWatcher>();
            holder.AddComponent<PigWatcher>();
            holder.AddComponent<GameWatcher>();
            holder.AddComponent<BrainWatcher>();
            holder.AddComponent<MicWatch>();
            holder.AddComponent<SupportWatcher>();

            // Comes last so the report reflects the finished startup; Name and Version are the
            // properties at the end of the class, not the attribute's values.
            Log.LogInfo($"Plugin {Name} {Version} is loaded! AI: {(BingBongBrain.IsConfigured ? "configured" : "not configured yet")}.");
        }

        /// <summary>
        /// Lets other classes write diagnostics without checking the setting themselves; it must
        /// not be called before Awake binds VerboseLogging, which is null until then.
        /// </summary>
        internal static void Verbose(string message)
        {
            // The check happens only here, so a caller's interpolated message is still built when
            // logging is off; wrap expensive messages in their own check of VerboseLogging.Value.
            if (VerboseLogging.Value)
            {
                // Verbose messages go out at Info level, so with the setting on they appear
                // alongside ordinary log lines.
                Log.LogInfo(message);
            }
        }

        /// <summary>
        /// These repeat the literals in the BepInPlugin attribute, which must be compile-time
        /// constants and so cannot read these properties; change the name or version in both places
        /// together.
        /// </summary>
        public static string Name => "Bing Bong AI";
        public static string Version => "0.9.1";
    }
}
