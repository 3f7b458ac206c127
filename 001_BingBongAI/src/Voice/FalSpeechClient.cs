/*
 * Sends text-to-speech requests to fal.ai, where the model id is also the request path, and
 * returns the URL of the finished audio instead of the sound. IsGemini picks one of two body
 * shapes. Gemini bodies carry a prompt, a voice and an optional style. ElevenLabs bodies carry
 * text, a voice and a clamped speed. VoicesFor and the default voice constants match each model
 * family with its voice list, borrowing the Gemini list from KieSpeechClient. This class does not
 * fetch the audio at the URL.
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
  // fal.ai serves Gemini and ElevenLabs speech behind one endpoint. The answer is a download link
  // rather than the sound.
  internal static class FalSpeechClient
  {
    /// <summary>
    /// These ids are posted to as paths under the base URL, and their wording decides the body
    /// shape in SpeakToUrlAsync.
    /// </summary>
    public static readonly string[] Models =
    {
      "fal-ai/gemini-3.8-flash-lite-tts",
      "fal-ai/gemini-3.8-flash-tts",
      "fal-ai/gemini-3.1-flash-tts",
      "fal-ai/elevenlabs/tts/turbo-v2.5",
      "fal-ai/elevenlabs/tts/multilingual-v2",
      "fal-ai/elevenlabs/tts/eleven-v3",
    };

    /// <summary>
    /// This is a case-insensitive substring test, so "fal-ai/gemini-3.8-flash-tts" is true and
    /// "fal-ai/elevenlabs/tts/eleven-v3" is false.
    /// </summary>
    public static bool IsGemini(string model) => model.IndexOf("gemini", StringComparison.OrdinalIgnoreCase) >= 0;

    // Gemini models take the first 30 of the Gemini voices; the ElevenLabs ones take their own list.
    public static IReadOnlyList<(string id, string name, string note)> VoicesFor(string model) =>
      IsGemini(model) ? KieSpeechClient.GeminiVoices.Take(30).ToList() : ElevenVoices;

    public const string DefaultBaseUrl = "https://fal.run";
    /// <summary>
    /// Substituted when the caller passes a blank voice to a Gemini model.
    /// </summary>
    public const string DefaultGeminiVoice = "Puck";
    /// <summary>
    /// Substituted when the caller passes a blank voice to an ElevenLabs model.
    /// </summary>
    public const string DefaultElevenVoice = "Rachel";

    /// <summary>
    /// The id and the name are the same here, because fal.ai takes the voice's name as its "voice"
    /// value.
    /// </summary>
    public static readonly IReadOnlyList<(string id, string name, string note)> ElevenVoices = new[]
    {
      ("Rachel", "Rachel", "Calm, female"),
      ("Aria", "Aria", "Expressive, female"),
      ("Sarah", "Sarah", "Soft, female"),
      ("Laura", "Laura", "Upbeat, female"),
      ("Alice", "Alice", "Confident, British female"),
      ("Matilda", "Matilda", "Friendly, female"),
      ("Jessica", "Jessica", "Expressive, young female"),
      ("Lily", "Lily", "Warm, British female"),
      ("Charlotte", "Charlotte", "Seductive, female"),
      ("River", "River", "Confident, neutral"),
      ("Roger", "Roger", "Confident, male"),
      ("Charlie", "Charlie", "Natural, Australian male"),
      ("George", "George", "Warm, British male"),
      ("Callum", "Callum", "Intense, male"),
      ("Liam", "Liam", "Articulate, young male"),
      ("Will", "Will", "Friendly, young male"),
      ("Eric", "Eric", "Friendly, male"),
      ("Chris", "Chris", "Casual, male"),
      ("Brian", "Brian", "Deep, male"),
      ("Daniel", "Daniel", "Authoritative, British male"),
      ("Bill", "Bill", "Trustworthy, older male"),
    };

    /// <summary>
    /// Unlike the other speech endpoints, this one uses the OpenAI-compatible protocol with the Fal
    /// flag on.
    /// </summary>
    public static ChatEndpoint Endpoint(string key, string baseUrl = DefaultBaseUrl) =>
      new ChatEndpoint(baseUrl, "", key, ChatProtocol.OpenAiCompatible, Kie: false, Fal: true);

    // Returns the audio's address.
    public static async Task<string> SpeakToUrlAsync(ChatEndpoint endpoint, string model, string voice,
                                     string text, TimeSpan timeout, CancellationToken cancel = default,
                                     string style = null, float speed = 1.0f)
    {
      // The model is trimmed first, because it is both tested for family and used as the request
      // path.
      model = model.Trim();
      JObject body;
      if (IsGemini(model))
      {
        body = new JObject { ["prompt"] = text,
                             ["voice"] = string.IsNullOrWhiteSpace(voice) ? DefaultGeminiVoice : voice.Trim() };
        // Only 3.1 models are asked for WAV. For example, "fal-ai/gemini-3.1-flash-tts" gets
        // output_format while the 3.8 models send none.
        if (model.IndexOf("gemini-3.1", StringComparison.OrdinalIgnoreCase) >= 0) body["output_format"] = "wav";
        // Style is used only on this branch, and speed is ignored for Gemini models.
        if (!string.IsNullOrWhiteSpace(style)) body["style_instructions"] = style;
      }
      else
      {
        // The speed is sent even at 1.0, unlike ElevenLabsClient, which leaves out the default.
        // For example, 2.0 becomes 1.2.
        body = new JObject { ["text"] = text,
                             ["voice"] = string.IsNullOrWhiteSpace(voice) ? DefaultElevenVoice : voice.Trim() };
        // eleven-v3 gets no speed.
        if (model.IndexOf("eleven-v3", StringComparison.OrdinalIgnoreCase) < 0)
          body["speed"] = Math.Round(Math.Min(1.2f, Math.Max(0.7f, speed)), 2);
      }
      // The trimmed model id is the path, so "fal-ai/elevenlabs/tts/turbo-v2.5" is posted under
      // the base URL.
      byte[] answer = await ChatClient.PostForBytesAsync(endpoint, model, body.ToString(Formatting.None), timeout, cancel).ConfigureAwait(false);
      JObject found;
      // The raw answer is decoded as UTF-8 before parsing, because PostForBytesAsync returns
      // bytes.
      try { found = JObject.Parse(Encoding.UTF8.GetString(answer)); }
      catch (JsonException x) { throw new ChatException(ChatErrorKind.BadResponse, "fal.ai: the answer is not JSON.", x); }
      // A missing audio object gives null through ?., which the blank check then reports as no
      // audio.
      string url = (string)found["audio"]?["url"];
      if (string.IsNullOrWhiteSpace(url))
        throw new ChatException(ChatErrorKind.BadResponse, "fal.ai: no audio in the answer.");
      return url;
    }
  }
}
