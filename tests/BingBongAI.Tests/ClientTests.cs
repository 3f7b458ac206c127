// The plug-in's clients for the outside services, each against the stand-in server by base URL: one test per
// protocol, with its error path (a refused key; nothing listening).
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Text;
using System.Threading.Tasks;
using BingBongAI.Ai;
using BingBongAI.Voice;
using Xunit;

namespace BingBongAI.Tests
{
    /// <summary>
    /// Each test calls one client against the server at Stand.Server. "key-1" is accepted and
    /// "bad-key" is refused as Unauthorized.
    /// </summary>
    public class ClientTests
    {
        /// <summary>
        /// A 60-second timeout is passed to every client call below.
        /// </summary>
        static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);
        /// <summary>
        /// Cuts the trailing "/v1" off Stand.Server, for the clients that are given a root and
        /// build their own paths.
        /// </summary>
        static string Root => Stand.Server[..^"/v1".Length];

        /// <summary>
        /// Requires the call to throw a ChatException and returns its Kind, so that each error path
        /// is compared as an enum value.
        /// </summary>
        static async Task<ChatErrorKind> Refused(Func<Task> call) => (await Assert.ThrowsAsync<ChatException>(call)).Kind;

        /// <summary>
        /// Shared by the three chat protocols: one answered request with token usage, then the same
        /// request with a refused key.
        /// </summary>
        static async Task Chat(ChatProtocol protocol)
        {
            var endpoint = new ChatEndpoint(Stand.Server, "standin-chat", "key-1", protocol);
            var messages = new[] { ChatMessage.System("Answer briefly."), ChatMessage.User("Where is the peak?") };
            var reply = await ChatClient.CompleteAsync(endpoint, messages, new ChatOptions(300, 0.5f, Wait));
            // The answer echoes the user message after "You said: ", which shows the message
            // reached the server.
            Assert.StartsWith("You said: Where is the peak?", reply.Text);
            Assert.True(reply.PromptTokens > 0 && reply.CompletionTokens > 0, $"{protocol}: token usage {reply.PromptTokens}+{reply.CompletionTokens}");
            // The with expression copies the record and changes only ApiKey, so the protocol and
            // model stay the same.
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => ChatClient.CompleteAsync(endpoint with { ApiKey = "bad-key" }, messages, new ChatOptions(300, 0.5f, Wait))));
        }

        [Fact]
        public async Task ChatOpenAiCompatibleAnswersListsModelsAndReportsFailures()
        {
            await Chat(ChatProtocol.OpenAiCompatible);
            // No key, and no protocol given, so the constructor's default protocol is used.
            var endpoint = new ChatEndpoint(Stand.Server, "standin-chat", "");
            Assert.Contains("standin-chat", await ChatClient.ListModelsAsync(endpoint));
            Assert.Contains("standin-chat", await ChatClient.LoadedLmStudioModelsAsync(endpoint));
            Assert.Equal(ChatErrorKind.Unreachable, await Refused(() => ChatClient.ListModelsAsync(endpoint with { BaseUrl = "http://127.0.0.1:9/v1" })));
        }

        // Some OpenAI-compatible servers send the token details as null.
        [Fact]
        public async Task ChatOpenAiCompatibleTakesNullTokenDetails()
        {
            // A one-shot HTTP server whose fixed JSON has "completion_tokens_details": null, to
            // check that the null is parsed without error.
            using var listener = new HttpListener();
            // Stand.FreePort provides the port, so the listener's prefix does not clash with the
            // other server.
            string root = $"http://127.0.0.1:{Stand.FreePort()}/";
            listener.Prefixes.Add(root);
            listener.Start();
            // Not awaited: it answers the first request to any path under the prefix and then
            // ends, so the client call below must be the only request.
            _ = Task.Run(async () =>
            {
                var context = await listener.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes("{\"choices\": [{\"message\": {\"role\": \"assistant\", \"content\": \"Up the ridge.\"}, \"finish_reason\": \"stop\"}], "
                    + "\"usage\": {\"prompt_tokens\": 12, \"completion_tokens\": 4, \"completion_tokens_details\": null}}");
                context.Response.ContentType = "application/json";
                await context.Response.OutputStream.WriteAsync(body);
                context.Response.Close();
            });
            // The base URL is the listener's root plus "v1", the same shape as Stand.Server.
            var reply = await ChatClient.CompleteAsync(new ChatEndpoint(root + "v1", "any", ""), new[] { ChatMessage.User("Where is the peak?") }, new ChatOptions(300, 0.5f, Wait));
            // The text must come through and the completion count must be 4, from the usage block
            // despite the null details.
            Assert.Equal(("Up the ridge.", 4), (reply.Text, reply.CompletionTokens));
        }

        [Fact]
        public Task ChatAnthropicAnswersAndRefusesABadKey() => Chat(ChatProtocol.Anthropic);

        [Fact]
        public Task ChatResponsesAnswersAndRefusesABadKey() => Chat(ChatProtocol.OpenAiResponses);

        [Fact]
        public async Task SpeechServerListsVoicesAndSpeaks()
        {
            // Speech uses the same endpoint type and server; "tts-1" is only the model name sent.
            var endpoint = new ChatEndpoint(Stand.Server, "tts-1", "key-1");
            Assert.Contains((await SpeechClient.ListVoicesAsync(endpoint)), v => v.Id == "en-us");
            var audio = await SpeechClient.SynthesizeAsync(endpoint, "en-us", "Hello scouts.", null, Wait);
            // More samples than a quarter of the sample rate means more than 0.25 s of audio.
            Assert.True(audio.Samples.Length > audio.SampleRate / 4, "a quarter second at least");
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => SpeechClient.SynthesizeAsync(endpoint with { ApiKey = "bad-key" }, "en-us", "Hi.", null, Wait)));
        }

        [Fact]
        public async Task ElevenLabsListsAndSpeaks()
        {
            // ElevenLabsClient.Endpoint takes the key and a root; the server must list at least
            // one voice and one model.
            var endpoint = ElevenLabsClient.Endpoint("key-1", Root);
            var voice = (await ElevenLabsClient.ListVoicesAsync(endpoint)).First();
            Assert.NotEmpty(await ElevenLabsClient.ListModelsAsync(endpoint));
            var audio = await ElevenLabsClient.SynthesizeAsync(endpoint, voice.Id, "eleven_flash_v2_5", "Hello scouts.", "en", Wait);
            // The decoded audio must come back at 22050 Hz.
            Assert.Equal(22050, audio.SampleRate);
            Assert.True(audio.Samples.Length > 5000);
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => ElevenLabsClient.SynthesizeAsync(ElevenLabsClient.Endpoint("bad-key", Root), voice.Id, "eleven_flash_v2_5", "Hi.", "en", Wait)));
        }

        // kie.ai and fal.ai answer with the address of the sound; it downloads as audio.
        static async Task AssertAudioAt(string url)
        {
            // Fetches the returned address and requires an audio/ media type and more than 1000
            // bytes of body.
            using var http = new HttpClient();
            using var answer = await http.GetAsync(url);
            Assert.StartsWith("audio/", answer.Content.Headers.ContentType?.MediaType);
            Assert.True((await answer.Content.ReadAsByteArrayAsync()).Length > 1000);
        }

        [Fact]
        public async Task KieRunsASpeechTask()
        {
            // kie and fal answer with an address, not samples, so success is checked by
            // downloading the sound.
            await AssertAudioAt(await KieSpeechClient.SpeakToUrlAsync(KieSpeechClient.Endpoint("key-1", Root), "elevenlabs/text-to-speech-turbo-2-5", "Rachel", "Hello scouts.", "en", Wait));
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => KieSpeechClient.SpeakToUrlAsync(KieSpeechClient.Endpoint("bad-key", Root), "elevenlabs/text-to-speech-turbo-2-5", "Rachel", "Hi.", "en", Wait)));
        }

        [Fact]
        public async Task FalSpeaksByModelPath()
        {
            await AssertAudioAt(await FalSpeechClient.SpeakToUrlAsync(FalSpeechClient.Endpoint("key-1", Root), "fal-ai/gemini-3.1-flash-tts", "Puck", "Hello scouts.", Wait));
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => FalSpeechClient.SpeakToUrlAsync(FalSpeechClient.Endpoint("bad-key", Root), "fal-ai/gemini-3.1-flash-tts", "Puck", "Hi.", Wait)));
        }

        [Fact]
        public async Task GoogleSpeaksAndTellsABadKeyFromABadRequest()
        {
            // Google's client is given the root plus "/v1beta" instead of "/v1".
            var endpoint = GoogleSpeechClient.Endpoint("key-1", Root + "/v1beta");
            var audio = await GoogleSpeechClient.SynthesizeAsync(endpoint, "gemini-3.8-flash-lite-tts", "Puck", "Hello scouts.", "cheerful", Wait);
            Assert.True(audio.Samples.Length > 5000);
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => GoogleSpeechClient.SynthesizeAsync(endpoint with { ApiKey = "bad-key" }, "gemini-3.8-flash-lite-tts", "Puck", "Hi.", null, Wait)));
            // A null model with a valid key must be classed as BadRequest, not Unauthorized, so
            // the two failures stay apart.
            Assert.Equal(ChatErrorKind.BadRequest, await Refused(() => GoogleSpeechClient.SynthesizeAsync(endpoint, null, "Puck", "Hi.", null, Wait)));
        }

        [Fact]
        public async Task TranscriptionHearsSpokenWords()
        {
            string wav = Path.Combine(Path.GetTempPath(), $"bingbong-question-{Guid.NewGuid():N}.wav");
            // espeak-ng speaks the question at 110 words a minute into a temporary WAV, which is
            // deleted once read.
            Process.Start("espeak-ng", new[] { "-v", "en-us", "-s", "110", "-w", wav, "where is the mountain" }).WaitForExit();
            byte[] question = File.ReadAllBytes(wav);
            File.Delete(wav);
            var endpoint = new ChatEndpoint(Stand.Server, "whisper-1", "key-1");
            // "en" is the language and "Bing Bong" a hint of words to expect; the refused call
            // below passes null for the hint.
            string heard = await TranscriptionClient.TranscribeAsync(endpoint, question, "en", "Bing Bong", Wait);
            // At least two of the four words must be heard, case-insensitively, to allow for
            // recognition errors.
            Assert.True(new[] { "where", "is", "the", "mountain" }.Count(heard.ToLowerInvariant().Contains) >= 2, "heard: " + heard);
            Assert.Equal(ChatErrorKind.Unauthorized, await Refused(() => TranscriptionClient.TranscribeAsync(endpoint with { ApiKey = "bad-key" }, question, "en", null, Wait)));
        }
    }
}
