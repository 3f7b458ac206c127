/*
 * Calls the Gemini API's interactions path with a model, a voice and an optional style, and turns
 * the answer into VoiceAudio. SynthesizeAsync builds the nested JSON body and reports rejected
 * keys as Unauthorized. AudioData then pulls the base64 audio out of the answer's steps. Decoded
 * bytes that start with a RIFF header go to Wav.Parse; any others go to FromPcm as raw 16-bit mono
 * samples at PcmRate. The voice lists come from KieSpeechClient.GeminiVoices.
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
  // Google's own speech models, reached through the Interactions endpoint: one text in, one audio
  // answer out.
  internal static class GoogleSpeechClient
  {
  /// <summary>
  /// Sent as the body's "model" field. The 3.1 id also limits the voice list in VoicesFor.
  /// </summary>
  public static readonly string[] Models =
  {
    "gemini-3.8-flash-lite-tts",
    "gemini-3.8-flash-tts",
    "gemini-3.1-flash-tts-preview",
  };

    /// <summary>
    /// The whole Gemini voice list is shared with KieSpeechClient, so changes there show up here.
    /// </summary>
    public static IReadOnlyList<(string id, string name, string note)> Voices => KieSpeechClient.GeminiVoices;

    // The 3.1 preview takes the first 30 voices; the other models take them all.
    public static IReadOnlyList<(string id, string name, string note)> VoicesFor(string model) =>
      model.IndexOf("gemini-3.1", StringComparison.OrdinalIgnoreCase) < 0 ? Voices : Voices.Take(30).ToList();

    /// <summary>
    /// SynthesizeAsync adds "interactions" to this base.
    /// </summary>
    public const string DefaultBaseUrl = "https://generativelanguage.googleapis.com/v1beta";
    private const int PcmRate = 24000;   // raw answers are 24 kHz mono 16-bit

    public static ChatEndpoint Endpoint(string key, string baseUrl = DefaultBaseUrl) =>
      new ChatEndpoint(baseUrl, "", key, ChatProtocol.Google, Kie: false, Fal: false);

    // The text goes in as it is spoken; the style rides along as an annotation.
    public static async Task<VoiceAudio> SynthesizeAsync(ChatEndpoint endpoint, string model, string voice,
                                 string text, string style, TimeSpan timeout, CancellationToken cancel = default)
    {
      // The text is passed unchanged; the style goes in as a speech_metadata annotation on the
      // same input part, so it is not mixed into the spoken words.
      var input = new JObject { ["type"] = "text", ["text"] = text };
      if (!string.IsNullOrWhiteSpace(style)) input["annotations"] = new JArray
        { new JObject { ["type"] = "speech_metadata", ["style"] = style.Trim() } };
      // The input part is wrapped in a user_input turn. The answer is requested as audio/wav, and
      // a blank voice becomes "Puck".
      var body = new JObject
      {
        ["model"] = model,
        ["input"] = new JArray { new JObject { ["type"] = "user_input", ["content"] = new JArray { input } } },
        ["response_format"] = new JObject { ["type"] = "audio", ["mime_type"] = "audio/wav" },
        ["generation_config"] = new JObject
        {
          ["speech_config"] = new JArray
          {
            new JObject { ["voice"] = string.IsNullOrWhiteSpace(voice) ? "Puck" : voice.Trim() },
          },
        },
      };
      byte[] answer;
      // Only BadRequest errors whose message holds either key-rejection phrase are remapped; every
      // other ChatException passes through unchanged.
      try { answer = await ChatClient.PostForBytesAsync(endpoint, "interactions", body.ToString(Formatting.None), timeout, cancel).ConfigureAwait(false); }
      // A bad key comes back as a bad request; it is reported as unauthorized.
      catch (ChatException x) when (x.Kind == ChatErrorKind.BadRequest
                                    && (x.Message.IndexOf("API key not valid", StringComparison.OrdinalIgnoreCase) >= 0
                                        || x.Message.IndexOf("API_KEY_INVALID", StringComparison.OrdinalIgnoreCase) >= 0))
      { throw new ChatException(ChatErrorKind.Unauthorized, x.Message, x); }
      // The base64 text found by AudioData is decoded here into bytes, which may be a WAV file or
      // headerless samples.
      byte[] pcm = Convert.FromBase64String(AudioData(answer));
      // At least 12 bytes and a leading "RIFF" send the bytes to Wav.Parse. For example, 48,000
      // bytes without a header become 24,000 samples, one second at 24 kHz.
      try { return pcm.Length >= 12 && Encoding.ASCII.GetString(pcm, 0, 4) == "RIFF" ? Wav.Parse(pcm) : FromPcm(pcm); }
      catch (FormatException x) { throw new ChatException(ChatErrorKind.BadResponse, "Google did not send a WAV file: " + x.Message, x); }
    }

    // The last audio data among the interaction's model outputs.
    private static string AudioData(byte[] answer)
    {
      JObject found;
      try { found = JObject.Parse(Encoding.UTF8.GetString(answer)); }
      catch (JsonException x) { throw new ChatException(ChatErrorKind.BadResponse, "Google's answer is not JSON.", x); }
      // Steps of type model_output are searched for audio parts, and the last non-empty data wins.
      // Missing arrays count as empty.
      string data = (found["steps"] as JArray ?? new JArray())
                    .Where(step => (string)step["type"] == "model_output")
                    .SelectMany(step => step["content"] as JArray ?? new JArray())
                    .Where(content => (string)content["type"] == "audio")
                    .Select(content => (string)content["data"])
                    .LastOrDefault(value => !string.IsNullOrEmpty(value));
      return data ?? throw new ChatException(ChatErrorKind.BadResponse, "Google's answer has no audio.");
    }

    private static VoiceAudio FromPcm(byte[] pcm)
    {
      // Each sample takes two bytes, so an odd trailing byte is dropped. BitConverter reads each
      // pair in the machine's byte order.
      float[] samples = new float[pcm.Length / 2];
      for (int i = 0; i < samples.Length; i++)
        samples[i] = BitConverter.ToInt16(pcm, i * 2) / 32768f;
      // The result is always one channel at PcmRate, since raw answers carry no header to say
      // otherwise.
      return new VoiceAudio(samples, 1, PcmRate);
    }
  }
}
