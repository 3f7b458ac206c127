/*
 * Builds requests to the ElevenLabs HTTP API through ChatClient and turns the answers into the
 * app's types. Endpoint makes the ChatEndpoint that the other public methods take. SynthesizeAsync
 * posts a JSON body and parses the returned WAV into VoiceAudio. ListVoicesAsync pages through the
 * voice list, and ListModelsAsync filters the model list. Malformed answers are rethrown as
 * ChatException with BadResponse, so callers catch one exception type.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using BingBongAI.Ai;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace BingBongAI.Voice
{
  // ElevenLabs' text to speech: speaks a line, lists the account's voices and the models that can speak.
  internal static class ElevenLabsClient
  {
    /// <summary>
    /// Fixed model ids that need no network call; ListModelsAsync asks the service for the current
    /// list instead.
    /// </summary>
    public static readonly string[] KnownModels = { "eleven_flash_v2_5", "eleven_multilingual_v2", "eleven_v3" };

    public const string DefaultBaseUrl = "https://api.elevenlabs.io";

    /// <summary>
    /// Packs the key and base URL into the ChatEndpoint that the other methods hand to ChatClient,
    /// with the second argument empty and both the Kie and Fal flags off.
    /// </summary>
    public static ChatEndpoint Endpoint(string key, string baseUrl = DefaultBaseUrl) =>
      new ChatEndpoint(baseUrl, "", key, ChatProtocol.ElevenLabs, Kie: false, Fal: false);

    // The speed is sent only when it differs from the default, held to 0.7–1.2.
    public static async Task<VoiceAudio> SynthesizeAsync(ChatEndpoint endpoint, string voiceId, string modelId, string text,
                                     string languageCode, TimeSpan timeout, CancellationToken cancel = default,
                                     float speed = 1.0f)
    {
      // Checked before any request is made, because a blank id would leave the voice segment of
      // the path empty.
      if (string.IsNullOrWhiteSpace(voiceId))
        throw new ChatException(ChatErrorKind.BadRequest, "No ElevenLabs voice chosen.");
      var body = new JObject { ["text"] = text, ["model_id"] = modelId };
      // The 0.01 tolerance treats 1.005 as the default, so it is left out. Otherwise 1.5 is
      // clamped to 1.2, 0.5 to 0.7, and 0.853 is rounded to 0.85.
      if (Math.Abs(speed - 1f) > 0.01f)
        body["voice_settings"] = new JObject { ["speed"] = Math.Round(Math.Min(1.2f, Math.Max(0.7f, speed)), 2) };
      // A blank language code is not sent, so the service picks the language itself.
      if (!string.IsNullOrWhiteSpace(languageCode)) body["language_code"] = languageCode;

      // The voice id is trimmed and escaped into the path, and the query asks for WAV at 22050 Hz.
      byte[] wav = await ChatClient.PostForBytesAsync(endpoint,
          "v1/text-to-speech/" + Uri.EscapeDataString(voiceId.Trim()) + "?output_format=wav_22050",
          body.ToString(Formatting.None), timeout, cancel).ConfigureAwait(false);
      // A FormatException from Wav.Parse becomes BadResponse, with the original kept as the inner
      // exception.
      try { return Wav.Parse(wav); }
      catch (FormatException x) { throw new ChatException(ChatErrorKind.BadResponse, "ElevenLabs did not send a WAV file: " + x.Message, x); }
    }

    public static async Task<List<VoiceInfo>> ListVoicesAsync(ChatEndpoint endpoint, CancellationToken cancel = default)
    {
      var voices = new List<VoiceInfo>();
      string token = null;
      // Each page asks for 100 voices, and the loop stops early once has_more is not true.
      for (int page = 0; page < 3; page++) // 300 at most
      {
        // The first request has no token; later ones carry the token from the previous page,
        // escaped.
        string path = "v2/voices?page_size=100" + (token != null ? "&next_page_token=" + Uri.EscapeDataString(token) : "");
        // This uses a fixed 15-second timeout for each page, separate from any caller setting.
        string json = await ChatClient.GetStringAsync(endpoint, path, TimeSpan.FromSeconds(15), cancel).ConfigureAwait(false);
        JObject answer = Parse(json);
        // A missing or non-array "voices" field is read as an empty page rather than an error.
        foreach (JToken voice in answer["voices"] as JArray ?? new JArray())
        {
          string id = (string)voice["voice_id"];
          // Entries without a voice id are skipped, since the id is what SynthesizeAsync needs.
          if (string.IsNullOrWhiteSpace(id)) continue;
          JObject labels = voice["labels"] as JObject;
          // The language comes from labels.language, or else from the first verified_languages
          // entry, or else "".
          string language = (string)labels?["language"]
                            ?? (string)(voice["verified_languages"] as JArray)?.FirstOrDefault()?["language"] ?? "";
          // The name falls back to the id and the gender to "", so no field of VoiceInfo is null.
          voices.Add(new VoiceInfo(id, (string)voice["name"] ?? id, language, (string)labels?["gender"] ?? "", IsLibraryVoice(voice)));
        }
        // A token is kept only when has_more is true, so a missing next_page_token also ends the
        // loop.
        token = (bool?)answer["has_more"] == true ? (string)answer["next_page_token"] : null;
        if (token == null) break;
      }
      // The account's own voices first, then the ones from the library.
      return voices.OrderBy(v => v.Library).ToList();
    }

    // A voice counts as the library's when it was copied from there, or when it is of a library
    // kind and not the caller's own.
    private static bool IsLibraryVoice(JToken voice)
    {
      // A sharing.status starting with "copied", in any case, marks a voice taken from the
      // library.
      string status = (string)(voice["sharing"] as JObject)?["status"] ?? "";
      if (status.StartsWith("copied", StringComparison.OrdinalIgnoreCase)) return true;
      string category = (string)voice["category"] ?? "";
      // A missing is_owner counts as not owned, so a "famous" voice without that flag is treated
      // as a library voice.
      return (category == "professional" || category == "famous" || category == "high_quality")
             && (bool?)voice["is_owner"] != true;
    }

    public static async Task<List<string>> ListModelsAsync(ChatEndpoint endpoint, CancellationToken cancel = default)
    {
      string answer = await ChatClient.GetStringAsync(endpoint, "v1/models", TimeSpan.FromSeconds(15), cancel).ConfigureAwait(false);
      try
      {
        // Only models that explicitly say false to text-to-speech are dropped; a missing flag
        // keeps the model. Blank ids are removed.
        return JArray.Parse(answer)
                     .Where(m => (bool?)m["can_do_text_to_speech"] != false)
                     .Select(m => (string)m["model_id"])
                     .Where(id => !string.IsNullOrWhiteSpace(id))
                     .ToList();
      }
      catch (JsonException x) { throw new ChatException(ChatErrorKind.BadResponse, "The ElevenLabs model list is not JSON.", x); }
    }

    /// <summary>
    /// This is used only for voice-list pages, which is why the error message names the voice list.
    /// </summary>
    private static JObject Parse(string json)
    {
      try { return JObject.Parse(json); }
      catch (JsonException x) { throw new ChatException(ChatErrorKind.BadResponse, "The ElevenLabs voice list is not JSON.", x); }
    }
  }
}
