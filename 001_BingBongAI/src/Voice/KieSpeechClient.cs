/*
 * Turns text into speech through kie.ai's job API and returns the URL of the finished audio file.
 * SpeakToUrlAsync chooses the request body by model family: GeminiBody for "google/" models and
 * ElevenLabsBody for all others. RunTaskAsync posts that body to createTask, then polls recordInfo
 * with a growing delay until the task succeeds, fails or runs out of time, and ResultUrl takes the
 * first URL from the result. A task that reports state "fail" becomes a ChatException whose
 * message starts with "kie.ai:", and SpeakToUrlAsync's retry filters depend on exactly that
 * prefix. The static s_skipLanguageCode flag is shared by every call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using BingBongAI.Ai;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BingBongAI.Voice
{
    /// Kie.ai's speech models: ElevenLabs and Gemini text-to-speech.
    ///
    /// Two-step protocol:
    /// - `POST /api/v1/jobs/createTask`
    /// - `GET /api/v1/jobs/recordInfo?taskId=`
    ///   → `data.resultJson` is `{"resultUrls":["…mp3"]}`; the first URL is
    ///   returned.
    internal static class KieSpeechClient
    {
        /// <summary>
        /// Default for Endpoint's baseUrl parameter.
        /// </summary>
        public const string DefaultBaseUrl = "https://api.kie.ai";

        /// The speech models offered by kie.ai.
        public static readonly string[] Models =
        {
            "elevenlabs/text-to-speech-turbo-2-5",
            "elevenlabs/text-to-speech-multilingual-v2",
            "google/gemini-3-8-flash-tts",
            "google/gemini-3-8-flash-lite-tts",
            "google/gemini-3-1-flash-tts"
        };

        /// The Gemini voice used when none is given, as `name` (which kie.ai
        /// wants, e.g. `Puck`).
        public const string DefaultGeminiVoice = "Puck";

        /// Every Gemini voice has a style of its own (Achird is "Friendly",
        /// Kore "Firm", Orus "Firm").
        public static readonly IReadOnlyList<(string Name, string Display, string Style)> GeminiVoices = new[]
        {
            ("Puck", "Puck", "Upbeat"), ("Fenrir", "Fenrir", "Excitable"), ("Zephyr", "Zephyr", "Bright"),
            ("Leda", "Leda", "Youthful"), ("Charon", "Charon", "Informative"), ("Kore", "Kore", "Firm"),
            ("Orus", "Orus", "Firm"), ("Aoede", "Aoede", "Breezy"), ("Callirrhoe", "Callirrhoe", "Easy-going"),
            ("Autonoe", "Autonoe", "Bright"), ("Enceladus", "Enceladus", "Breathy"), ("Iapetus", "Iapetus", "Clear"),
            ("Umbriel", "Umbriel", "Easy-going"), ("Algieba", "Algieba", "Smooth"), ("Despina", "Despina", "Smooth"),
            ("Erinome", "Erinome", "Clear"), ("Algenib", "Algenib", "Gravelly"), ("Rasalgethi", "Rasalgethi", "Informative"),
            ("Laomedeia", "Laomedeia", "Upbeat"), ("Achernar", "Achernar", "Soft"), ("Alnilam", "Alnilam", "Firm"),
            ("Schedar", "Schedar", "Even"), ("Gacrux", "Gacrux", "Mature"), ("Pulcherrima", "Pulcherrima", "Forward"),
            ("Achird", "Achird", "Friendly"), ("Zubenelgenubi", "Zubenelgenubi", "Casual"), ("Vindemiatrix", "Vindemiatrix", "Gentle"),
            ("Sadachbia", "Sadachbia", "Lively"), ("Sadaltager", "Sadaltager", "Knowledgeable"), ("Sulafat", "Sulafat", "Warm"),
            // …and the 3.8 family's further voices. 3.1 only has the first 30.
            ("Bodi", "Bodi", "Tutor, 3.8"), ("Lumi", "Lumi", "Tutor, 3.8"), ("Sola", "Sola", "Tutor, 3.8"), ("Varo", "Varo", "Tutor, 3.8"),
            ("Koda", "Koda", "Commercial voiceover, 3.8"), ("Nika", "Nika", "Commercial voiceover, 3.8"), ("Tavi", "Tavi", "Commercial voiceover, 3.8"), ("Zeno", "Zeno", "Commercial voiceover, 3.8"),
            ("Kira", "Kira", "Instructional, 3.8"), ("Ludo", "Ludo", "Instructional, 3.8"), ("Mako", "Mako", "Instructional, 3.8"), ("Rina", "Rina", "Instructional, 3.8"),
            ("Brio", "Brio", "Podcast, 3.8"), ("Jori", "Jori", "Podcast, 3.8"), ("Rami", "Rami", "Podcast, 3.8"), ("Veda", "Veda", "Podcast, 3.8"),
            ("Enzo", "Enzo", "Storyteller, 3.8"), ("Riko", "Riko", "Storyteller, 3.8"), ("Sami", "Sami", "Storyteller, 3.8"), ("Zali", "Zali", "Storyteller, 3.8"),
            ("Gero", "Gero", "Digital assistant, 3.8"), ("Neno", "Neno", "Digital assistant, 3.8"), ("Olin", "Olin", "Digital assistant, 3.8"), ("Tari", "Tari", "Digital assistant, 3.8"),
            ("Daro", "Daro", "Call center, 3.8"), ("Fola", "Fola", "Call center, 3.8"), ("Hali", "Hali", "Call center, 3.8"), ("Milo", "Milo", "Call center, 3.8"),
            ("Arlo", "Arlo", "Concierge, 3.8"), ("Cleo", "Cleo", "Concierge, 3.8"), ("Finn", "Finn", "Concierge, 3.8"), ("Lora", "Lora", "Concierge, 3.8"),
            ("Enya", "Enya", "Tech support, 3.8"), ("Jett", "Jett", "Tech support, 3.8"), ("Knox", "Knox", "Tech support, 3.8"), ("Nyla", "Nyla", "Tech support, 3.8"),
            ("Cruz", "Cruz", "Professional, 3.8"), ("Elio", "Elio", "Professional, 3.8"), ("Tova", "Tova", "Professional, 3.8"), ("Zuri", "Zuri", "Professional, 3.8")
        };

        /// <summary>
        /// Trims the model, then checks the prefix without regard to case, so "
        /// Google/gemini-3-1-flash-tts" counts as Gemini. Any other string, including an unknown
        /// model, takes the ElevenLabs path, and a null model throws NullReferenceException at
        /// Trim.
        /// </summary>
        public static bool IsGemini(string model) =>
            model.Trim().StartsWith("google/", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Only the 3.8 lite model maps to the full 3.8 model. Every other model maps to the lite
        /// one, and that includes the 3.1 model and the full 3.8 model itself. For example,
        /// "google/gemini-3-1-flash-tts" falls back to "google/gemini-3-8-flash-lite-tts".
        /// </summary>
        public static string GeminiSibling(string model) => model.IndexOf("gemini-3-8-flash-lite",
            StringComparison.OrdinalIgnoreCase) >= 0 ? "google/gemini-3-8-flash-tts"
            : "google/gemini-3-8-flash-lite-tts";

        /// <summary>
        /// A 3.1 model gets a new list of the first 30 GeminiVoices, from Puck through Sulafat,
        /// which stops before the group that starts at Bodi. Other Gemini models get the whole
        /// list, and non-Gemini models get the ElevenLabs Voices list.
        /// </summary>
        public static IReadOnlyList<(string Name, string Display, string Label)> VoicesFor(string model) =>
            IsGemini(model)
                ? (model.IndexOf("gemini-3-1", StringComparison.OrdinalIgnoreCase) >= 0
                    ? GeminiVoices.Take(30).ToList() : GeminiVoices)
                : Voices;

        /// <summary>
        /// Puts the key and base address into the ChatEndpoint that SpeakToUrlAsync and
        /// RunTaskAsync use. The other constructor arguments are fixed here.
        /// </summary>
        public static ChatEndpoint Endpoint(string key, string baseUrl = DefaultBaseUrl)
            => new ChatEndpoint(baseUrl, "", key, ChatProtocol.OpenAiCompatible, true, false);

        /// Creates the task, waits for it, and returns the MP3's download URL.
        /// A Gemini model that fails is tried once more, then its sibling
        /// model; an ElevenLabs request with a language code that fails is
        /// repeated without it.
        public static async Task<string> SpeakToUrlAsync(ChatEndpoint endpoint, string model, string voice,
            string text, string languageCode, TimeSpan timeout, CancellationToken cancel = default,
            string style = null, float speed = 1f, Action<string> retrying = null)
        {
            // Trimmed here because GeminiSibling, the substring checks and the "model" field of
            // the request body all use this value, and IsGemini trims only its own copy.
            model = model.Trim();
            if (IsGemini(model))
            {
                // The same model twice, then the sibling model, while enough
                // time is left. `retrying` says which model is tried next.
                var models = new[] { model, model, GeminiSibling(model) };
                // All Gemini attempts share one time budget, and each attempt gets whatever is
                // left. With a 60 s timeout and a first failure after 20 s, the second attempt
                // gets about 40 s.
                var started = DateTime.UtcNow;
                // The loop has no condition. It ends only by returning a URL or by an exception
                // that the catch filter lets through. On the third attempt, attempt + 1 < 3 is
                // false, so the sibling's failure propagates.
                for (var attempt = 0; ; attempt++)
                {
                    // Only a BadResponse whose message starts with "kie.ai:" is retried, which is
                    // the state "fail" case in RunTaskAsync, and only while more than 15 s of the
                    // budget remain. The task-id and missing-file errors start with "kie.ai " and
                    // no colon, so they propagate, as do timeouts and cancellation. A failure at
                    // 50 s of a 60 s budget leaves 10 s and is rethrown.
                    try
                    {
                        return await RunTaskAsync(endpoint, GeminiBody(models[attempt], voice, text, style),
                            timeout - (DateTime.UtcNow - started), cancel).ConfigureAwait(false);
                    }
                    catch (ChatException ex) when (attempt + 1 < models.Length
                        && ex.Kind == ChatErrorKind.BadResponse && ex.Message.StartsWith("kie.ai:", StringComparison.Ordinal)
                        && timeout - (DateTime.UtcNow - started) > TimeSpan.FromSeconds(15))
                    {
                        // Called before the next attempt with that attempt's model. After the
                        // first failure it is the same model again, and after the second it is the
                        // sibling.
                        retrying?.Invoke(models[attempt + 1]);
                    }
                }
            }

            // The language code goes only to models whose name contains "turbo", only when the
            // code is not blank and only while the shared flag is unset. For example,
            // multilingual-v2 never receives it.
            var withLanguage = !s_skipLanguageCode && !string.IsNullOrWhiteSpace(languageCode)
                && model.IndexOf("turbo", StringComparison.OrdinalIgnoreCase) >= 0;
            try
            {
                // withLanguage is false whenever SpeakToUrlAsync decides not to send a language
                // code; ElevenLabsBody then gets null and leaves the field out.
                return await RunTaskAsync(endpoint, ElevenLabsBody(model, voice, text, withLanguage ? languageCode : null, speed),
                    timeout, cancel).ConfigureAwait(false);
            }
            catch (ChatException ex) when (withLanguage
                && ex.Kind == ChatErrorKind.BadResponse && ex.Message.StartsWith("kie.ai:", StringComparison.Ordinal))
            {
                // The retry without a language code gets the full timeout again instead of what
                // remains, so the two requests together can take up to about twice the timeout. If
                // this request fails too, its exception propagates and the flag stays unset.
                var url = await RunTaskAsync(endpoint, ElevenLabsBody(model, voice, text, null, speed), timeout, cancel).ConfigureAwait(false);
                // Set only after the request without the code succeeds. The flag is static, so
                // every later ElevenLabs call in the process leaves the code out, for any model or
                // endpoint.
                s_skipLanguageCode = true;
                return url;
            }
        }

        /// Set once a request without the language code succeeded after one
        /// with it failed; from then on it goes from requests.
        private static bool s_skipLanguageCode;

        /// <summary>
        /// Stability 0.5, similarity 0.75 and style 0 are fixed here. This numeric "style" is
        /// unrelated to SpeakToUrlAsync's style text, which the ElevenLabs path does not use. Speed
        /// is clamped and then rounded to two places: 2 becomes 1.2, 0.5 becomes 0.7 and 1 stays 1.
        /// </summary>
        private static JObject ElevenLabsBody(string model, string voice, string text, string languageCode, float speed = 1f)
        {
            var input = new JObject
            {
                ["text"] = text,
                ["voice"] = voice,
                ["stability"] = 0.5,
                ["similarity_boost"] = 0.75,
                ["style"] = 0,
                // ElevenLabs' own speed control, clamped to 0.7–1.2x.
                ["speed"] = Math.Round(Math.Min(1.2f, Math.Max(0.7f, speed)), 2)
            };
            // A null code leaves the key out of the object rather than sending a JSON null.
            if (languageCode != null) input["language_code"] = languageCode;
            return new JObject { ["model"] = model, ["input"] = input };
        }

        /// Gemini's body has one speaker in `speakers` and one line in
        /// `dialogue_turns`. The 3.1 model gets a neutral accent and the style
        /// as `sample_context`; the others get the style on the line itself.
        private static JObject GeminiBody(string model, string voice, string text, string style)
        {
            // A substring test, so any model name containing "gemini-3-1" gets the 3.1 shape.
            var is31 = model.IndexOf("gemini-3-1", StringComparison.OrdinalIgnoreCase) >= 0;
            // A blank or null voice falls back to DefaultGeminiVoice, and any other voice is sent
            // trimmed. Its speaker_id has to match the turn's speaker_id on the next line, because
            // that shared id ties the line to this voice.
            var one = new JObject { ["speaker_id"] = "Speaker 1", ["voice_name"] = string.IsNullOrWhiteSpace(voice) ? DefaultGeminiVoice : voice.Trim() };
            var turn = new JObject { ["speaker_id"] = "Speaker 1", ["text"] = text };
            // The temperature is fixed at 1 and is not exposed to callers.
            var input = new JObject { ["temperature"] = 1 };
            if (is31) one["accent"] = "Neutral";
            // A blank style adds nothing for either model shape.
            if (!string.IsNullOrWhiteSpace(style))
            {
                if (is31) input["sample_context"] = style;
                else turn["style"] = style;
            }
            input["speakers"] = new JArray(one);
            input["dialogue_turns"] = new JArray(turn);
            return new JObject { ["model"] = model, ["input"] = input };
        }

        /// <summary>
        /// The time budget is measured from before the createTask POST, so it covers both creating
        /// the task and polling for it. Every failure here becomes a ChatException or, on
        /// cancellation, a TaskCanceledException from Task.Delay.
        /// </summary>
        private static async Task<string> RunTaskAsync(ChatEndpoint endpoint, JObject body, TimeSpan timeout, CancellationToken cancel)
        {
            var started = DateTime.UtcNow;
            var created = Parse(await ChatClient.PostForBytesAsync(endpoint, "api/v1/jobs/createTask",
                body.ToString(Formatting.None), timeout, cancel).ConfigureAwait(false));
            // A missing "data" object or taskId gives null through the ?. operator, so both cases
            // end in the same error below.
            string taskId = (string)created["data"]?["taskId"];
            if (string.IsNullOrWhiteSpace(taskId))
                throw new ChatException(ChatErrorKind.BadResponse, "kie.ai did not return a task id.", null);

            // The polling delay starts at 400 ms and grows by 200 ms after each poll until it
            // reaches 1.6 s: 400, 600, 800, 1000, 1200, 1400, 1600, 1600 and so on.
            var delay = TimeSpan.FromMilliseconds(400);
            while (true)
            {
                // The wait comes before each poll, so the first status request goes out 400 ms
                // after the task is created.
                await Task.Delay(delay, cancel).ConfigureAwait(false);
                // The budget is checked only between the wait and the poll. Because a single poll
                // can take up to its own 15 s, the whole call can run past the timeout by about
                // that much.
                if (DateTime.UtcNow - started > timeout)
                    throw new ChatException(ChatErrorKind.Timeout, string.Format(
                        "The kie.ai speech task took longer than {0:0} s.", timeout.TotalSeconds), null);

                // Each status request has a fixed 15 s limit of its own, regardless of how much
                // budget is left. The returned string is turned back into bytes so that it goes
                // through the same Parse and ThrowIfServiceError path as the POST.
                var status = Parse(Encoding.UTF8.GetBytes(await ChatClient.GetStringAsync(endpoint,
                    "api/v1/jobs/recordInfo?taskId=" + Uri.EscapeDataString(taskId),
                    TimeSpan.FromSeconds(15), cancel).ConfigureAwait(false)))["data"];
                // Any state other than "success" or "fail", including a missing state, means the
                // task is still running, so the loop waits and polls again.
                string state = (string)status?["state"];
                // A success without a usable URL throws a BadResponse without the "kie.ai:"
                // prefix, so SpeakToUrlAsync does not retry it.
                if (state == "success")
                    return ResultUrl((string)status?["resultJson"])
                        ?? throw new ChatException(ChatErrorKind.BadResponse, "The kie.ai speech task finished without a file.", null);
                if (state == "fail")
                {
                    // An absent failCode becomes "" so that no suffix is added. A failMsg of "bad
                    // voice" with a failCode of 422 gives "kie.ai: bad voice (code 422)", and a
                    // missing failMsg gives "kie.ai: the speech task failed".
                    string code = (string)status?["failCode"] ?? "";
                    throw new ChatException(ChatErrorKind.BadResponse, "kie.ai: " + ((string)status?["failMsg"]
                        ?? "the speech task failed") + (code.Length > 0 ? " (code " + code + ")" : ""), null);
                }
                // The delay stops growing at 1.6 s, because 1.6 s is no longer below the 1.5 s
                // limit.
                if (delay < TimeSpan.FromSeconds(1.5)) delay += TimeSpan.FromMilliseconds(200);
            }
        }

        /// <summary>
        /// Returns null rather than throwing when the result is blank, when it is not a JSON
        /// object, when it has no "resultUrls" array or when that array is empty. RunTaskAsync
        /// turns that null into its missing-file error. For example,
        /// {"resultUrls":["a.mp3","b.mp3"]} gives "a.mp3".
        /// </summary>
        private static string ResultUrl(string resultJson)
        {
            if (string.IsNullOrWhiteSpace(resultJson)) return null;
            try
            {
                return (string)(JObject.Parse(resultJson)["resultUrls"] as JArray)?.FirstOrDefault();
            }
            catch (JsonException) { return null; }
        }

        /// <summary>
        /// Decodes the bytes as UTF-8 and requires a JSON object at the root. Text that does not
        /// parse becomes a BadResponse that keeps the parser error as its inner exception and lacks
        /// the "kie.ai:" prefix, so it is never retried. The parsed object then goes to
        /// ChatClient.ThrowIfServiceError before it is returned.
        /// </summary>
        private static JObject Parse(byte[] body)
        {
            JObject parsed;
            try { parsed = JObject.Parse(Encoding.UTF8.GetString(body)); }
            catch (JsonException ex) { throw new ChatException(ChatErrorKind.BadResponse, "kie.ai's answer is not JSON.", ex); }
            ChatClient.ThrowIfServiceError(parsed);
            return parsed;
        }

        /// The ElevenLabs voices offered, with a short description of each.
        /// `name` is what the API takes; `display` what the screen shows.
        public static readonly IReadOnlyList<(string Name, string Display, string Label)> Voices = new[]
        {
            ("EkK5I93UQWFDigLMpZcX", "James", "Husky, Engaging and Bold"), ("Z3R5wn05IrDiVCyEkUrK", "Arabella", "Mysterious and Emotive"),
            ("NNl6r8mD7vthiJatiJt1", "Bradford", "Expressive"), ("YOq2y2Up4RgXP2HyXjE5", "Xavier", "Dominating, Metallic"),
            ("B8gJV1IhpuegLxdpXFOE", "Kuon", "Cheerful, Clear and Steady"), ("2zRM7PkgwBPiau2jvVXc", "Monika Sogam", "Deep and Natural"),
            ("1SM7GgM6IMuvQlz2BwM3", "Mark", "Casual, Relaxed and Light"), ("5l5f8iK3YPeGga21rQIX", "Adeline", "Feminine"),
            ("scOwDtmlUjD3prqpp97I", "Sam", "Support Agent"), ("NOpBlnGInO9m6vDvFkFC", "Spuds Oxley", "Wise"),
            ("BZgkqPqms7Kj9ulSkVzn", "Eve", "Authentic, Energetic"), ("DGzg6RaUqxGRTHSBjfgF", "Brock", "Commanding and Loud"),
            ("x70vRnQBMBu4FAYhjJbO", "Nathan", "Virtual Radio Host"), ("Sm1seazb4gs7RSlUVw7c", "Anika", "Animated, Friendly"),
            ("P1bg08DkjqiVEzOn76yG", "Viraj", "Rich and Soft"), ("qDuRKMlYmrm8trt5QyBn", "Taksh", "Calm, Serious and Smooth"),
            ("qXpMhyvQqiRxWQs4qSSB", "Horatius", "Energetic Character"), ("TX3LPaxmHKxFdv7VOQHJ", "Liam", "Energetic, Social Media"),
            ("N2lVS1w4EtoT3dr4eOWO", "Callum", "Husky Trickster"), ("FGY2WhTYpPnrIDTdsKH5", "Laura", "Enthusiast, Quirky"),
            ("kPzsL2i3teMYv0FxEYQ6", "Brittney", "Social Media Voice -"), ("UgBBYS2sOqTuMpoF3BR0", "Mark", "Natural Conversations"),
            ("hpp4J3VqNfWAUOO0d1Us", "Bella", "Professional, Bright"), ("nPczCjzI2devNBz1zQrb", "Brian", "Deep, Resonant"),
            ("uYXf8XasLslADfZ2MB4u", "Hope", "Bubbly, Gossipy and Girly"), ("gs0tAILXbY5DNrJrsM6F", "Jeff", "Classy, Resonating"),
            ("DTKMou8ccj1ZaWGBiotd", "Jamahal", "Young, Vibrant"), ("vBKc2FfBKJfcZNyEt1n6", "Finn", "Youthful, Eager"),
            ("DYkrAHD8iwork3YSUBbs", "Tom", "Conversations & Books"), ("56AoDkrOh6qfVPDXZ7Pt", "Cassidy", "Crisp, Direct and Clear"),
            ("eR40ATw9ArzDf9h3v7t7", "Addison 2.0", "Australian"), ("g6xIsTj2HwM6VR4iXFCw", "Jessica Anne Bogart", "Chatty"),
            ("lcMyyd2HUfFzxdCaC4Ta", "Lucy", "Fresh & Casual"), ("6aDn1KB0hjpdcocrUkmq", "Tiffany", "Natural and Welcoming"),
            ("Sq93GQT4X1lKDXsQcixO", "Felix", "Warm, Positive"), ("flHkNRp1BlvT73UL6gyz", "Jessica Anne Bogart", "Eloquent"),
            ("9yzdeviXkFddZ4Oz8Mok", "Lutz", "Chuckling, Giggly"), ("pPdl9cQBQq4p6mRkZy2Z", "Emma", "Adorable and Upbeat"),
            ("zYcjlYFOd3taleS0gkk3", "Edward", "Loud, Confident"), ("nzeAacJi50IvxcyDnMXa", "Marshal", "Friendly, Funny"),
            ("ruirxsoakN0GWmGNIo04", "John Morgan", "Gritty, Rugged"), ("TC0Zp7WVFzhA8zpTlRqV", "Aria", "Sultry Villain"),
            ("ljo9gAlSqKOvF6D8sOsX", "Viking Bjorn", "Epic Medieval"), ("8JVbfL6oEdmuxKn5DK2C", "Johnny Kid", "Serious and Calm"),
            ("iCrDUkL56s3C8sCRl7wb", "Hope", "Poetic, Romantic"), ("wJqPPQ618aTW29mptyoc", "Ana Rita", "Smooth, Expressive"),
            ("EiNlNiXeDU1pqqOPrYMO", "John Doe", "Deep"), ("4YYIPFl9wE5c4L2eu2Gb", "Burt Reynolds™", "Deep, Smooth"),
            ("6F5Zhi321D3Oq7v1oNT4", "Hank", "Deep and Engaging Narrator"), ("YXpFCvM1S3JbWEJhoskW", "Wyatt", "Wise Rustic Cowboy"),
            ("LG95yZDEHg6fCZdQjLqj", "Phil", "Explosive, Passionate"), ("CeNX9CMwmxDxUF5Q2Inm", "Johnny Dynamite", "Vintage Radio"),
            ("aD6riP1btT197c6dACmy", "Rachel M", "Pro British Radio"), ("mtrellq69YZsNwzUSyXh", "Rex Thunder", "Deep N Tough"),
            ("dHd5gvgSOzSfduK4CvEg", "Ed", "Late Night Announcer"), ("eVItLK1UvXctxuaRV2Oq", "Jean", "Alluring and Playful Femme"),
            ("esy0r39YPLQjOczyOib8", "Britney", "Calm and Calculative"), ("Tsns2HvNFKfGiNjllgqo", "Sven", "Emotional and Nice"),
            ("1U02n4nD6AdIZ9CjF053", "Viraj", "Smooth and Gentle"), ("AeRdCCKzvd23BpJoofzx", "Nathaniel", "Engaging, British"),
            ("LruHrtVF6PSyGItzMNHS", "Benjamin", "Deep, Warm, Calming"), ("1wGbFxmAM3Fgw63G1zZJ", "Allison", "Calm, Soothing"),
            ("hqfrgApggtO1785R4Fsn", "Theodore HQ", "Serene and Grounded"), ("MJ0RnG71ty4LH3dvNfSd", "Leon", "Soothing and Grounded")
        };
    }
}
