using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using UnityEngine;
using BingBongAI.Ai;
using BingBongAI.BingBong;
using BingBongAI.Game;
using BingBongAI.Voice;

namespace BingBongAI.Brain
{
    /// <summary>
    /// Asks the AI service for Bing Bong's answers and remarks, and keeps the conversation.
    /// </summary>
    internal static class BingBongBrain
    {
        // Just enough continuity that he doesn't repeat his last couple of remarks verbatim.
        private const int OwnRemarksKept = 3;
        /// <summary>
        /// Oldest first, trimmed to OwnRemarksKept after each add; cleared only by
        /// ResetConversation.
        /// </summary>
        private static readonly List<string> s_ownRemarks = new List<string>();
        private static readonly System.Random s_random = new System.Random();

        // "x-x" is a stutter in Latin text, "x… x" one in Chinese.
        private static readonly Regex s_stutter = new Regex(
            @"\b(\p{L})-\1\p{L}|([\u3400-\u9FFF])(?:…|\.{2,3}|，|、)\2", RegexOptions.IgnoreCase);

        // The game's own lines for Bing Bong, offered as his signature lines. Read from the game's
        // action the first time someone asks him, and again whenever the speech language changes.
        private static string? s_signatureLanguage;
        /// <summary>
        /// Null both before the first read and when the game gave no usable lines; either way no
        /// signature block goes into the prompt, and no new read happens until the speech language
        /// changes.
        /// </summary>
        private static List<string>? s_signatureLines;

        // The last "chosen -> loaded" model swap reported for LM Studio: one line each time that
        // changes, not one per question.
        private static string? s_lmStudioSwap;

        // When a game's subject came up last and how many questions he has kept answering from that
        // game, because a follow-up ("and then?") names none of the magic words.
        private static string? s_lastTopic;
        /// <summary>
        /// Counts follow-ups since the last question that named a game; reset to 0 whenever one
        /// does, and it stops the carry-over once it reaches FollowUpsKept.
        /// </summary>
        private static int s_followUps;

        /// <summary>
        /// How many questions deep a game stays in play without being named again: "and then?",
        /// then one more. Enough for him to go on talking; never a whole evening of the same game.
        /// </summary>
        private const int FollowUpsKept = 2;

        /// <summary>
        /// Only one exchange at a time, host-wide: set at the start of Talk and cleared in its
        /// finally, so a failed request never leaves it stuck.
        /// </summary>
        public static bool Busy { get; private set; }

        /// <summary>
        /// The provider preset the settings point at.
        /// </summary>
        /// <returns>
        /// The active AI provider preset.
        /// </returns>
        public static ProviderPreset Preset =>
            ProviderPreset.Find(Plugin.Provider.Value);

        /// <summary>
        /// The address being used: what was typed in for a typed-in provider; otherwise the preset's
        /// address for the chosen model, falling back to the preset's own address.
        /// </summary>
        /// <returns>
        /// The active AI provider base URL.
        /// </returns>
        public static string BaseUrl
        {
            get
            {
                ProviderPreset preset = Preset;
                if (preset.TypedIn)
                {
                    // Trimmed because a typed-in address with stray spaces would otherwise fail
                    // IsConfigured's whitespace test only when it is all spaces, and break the
                    // request otherwise.
                    return Plugin.BaseUrl.Value.Trim();
                }

                // A per-model address wins; with none for this model, the preset's general address
                // is used.
                return preset.BaseUrlFor(Plugin.Model.Value) ?? preset.BaseUrl;
            }
        }

        /// <summary>
        /// Wraps the current provider URL, model, key, and provider preset in a chat endpoint.
        /// </summary>
        /// <returns>
        /// The chat endpoint.
        /// </returns>
        public static ChatEndpoint Endpoint
        {
            get
            {
                ProviderPreset preset = Preset;
                string baseUrl = BaseUrl;
                // The protocol is chosen from the resolved address, so a preset whose models live
                // at different addresses can speak a different protocol for each.
                return new ChatEndpoint(baseUrl, Plugin.Model.Value.Trim(),
                    Secrets.SecretStore.Get(preset.KeyName),
                    preset.ProtocolFor(baseUrl), preset.Kie, preset.Fal);
            }
        }

        /// <summary>
        /// Whether an address, a model and, where the provider needs one, a key are set.
        /// </summary>
        public static bool IsConfigured =>
            !string.IsNullOrWhiteSpace(BaseUrl)
            && !string.IsNullOrWhiteSpace(Plugin.Model.Value)
            && (!Preset.NeedsKey || Secrets.SecretStore.Has(Preset.KeyName));

        /// <summary>
        /// Whether the AI is switched on and set up.
        /// </summary>
        public static bool IsActive => Plugin.AiEnabled.Value && IsConfigured;

        /// <summary>
        /// Builds the chat options used for a model request.
        /// </summary>
        /// <returns>
        /// The chat options.
        /// </returns>
        public static ChatOptions Options
        {
            get
            {
                ProviderPreset preset = Preset;
                return new ChatOptions(
                    Plugin.MaxReplyTokens.Value,
                    Plugin.Temperature.Value,
                    TimeSpan.FromSeconds(Plugin.TimeoutSeconds.Value),
                    (Plugin.NoThinking.Value ? preset.ThinkingFor(Plugin.Model.Value) : ThinkingControl.Default),
                    preset.FoldSystemPrompt);
            }
        }

        /// <summary>
        /// Forgets the conversation: the run's memory, his own remarks and the last game asked about.
        /// </summary>
        public static void ResetConversation()
        {
            RunMemory.Reset();
            s_ownRemarks.Clear();
            // s_followUps is left as it is; with s_lastTopic null it cannot carry a game over, and
            // the next named game resets it.
            s_lastTopic = null;
            Plugin.Verbose("Bing Bong forgot the conversation (new run).");
        }

        /// <summary>
        /// Answers a squeeze of the plush; on a guest the host is asked over the network.
        /// </summary>
        public static void Squeeze(Action_AskBingBong bingBong)
        {
            var place = BingBongPlace.Of(bingBong);
            // On a guest the host's brain answers: the request goes over the network and nothing
            // is asked locally.
            if (Net.Brain.Remote)
            {
                Net.BrainNet.Ask(place, Net.AskKind.Squeeze, "");
                return;
            }

            // A held plush is asked on behalf of whoever holds it; with no item, the local player
            // is named as the asker.
            var asker = bingBong.item != null ? bingBong.item.holderCharacter! : Character.localCharacter;
            SqueezeAs(place, asker, null);
        }

        /// <summary>
        /// Asks a spoken question for this bing bong.
        /// </summary>
        public static void Ask(BingBongPlace place, string question)
        {
            // Whitespace-only questions are dropped before anything is sent or marked busy.
            question = question.Trim();
            if (question.Length == 0)
            {
                return;
            }

            if (Net.Brain.Remote)
            {
                Net.BrainNet.Ask(place, Net.AskKind.Question, question);
                return;
            }

            AskAs(place, question, Character.localCharacter, null);
        }

        /// <summary>
        /// Asks a question on the asker's behalf, answering the guest too when there is one.
        /// </summary>
        public static void AskAs(BingBongPlace place, string question, Character asker, Net.Guest? guest)
        {
            var who = ScoutNames.Of(asker);
            // Named on the host too, not only for guests: whoever asks him is named in the prompt,
            // so he can say their name back.
            Talk(place, Lang.Get("ctx.question", ("who", who), ("text", question)), guest: guest, topic: question);
        }

        /// <summary>
        /// Answers a squeeze on the asker's behalf, answering the guest too when there is one.
        /// </summary>
        public static void SqueezeAs(BingBongPlace place, Character asker, Net.Guest? guest)
        {
            var who = ScoutNames.Of(asker);
            Talk(place, Lang.Get("ctx.squeeze", ("who", who)),
                rememberAs: Lang.Get("ctx.squeeze_note", ("who", who)), guest: guest);
        }

        /// <summary>
        /// Reacts to a game event without waiting for a player question.
        /// </summary>
        // A spontaneous remark about something that just happened in the game: after a short pause,
        // so it doesn't talk over whatever the moment still had to say. Quietly ignored if he's busy
        // or the place is gone by then. `frame` is the prompt text around the event, `said` gets
        // what he ended up saying.
        public static async void React(Guid id, string eventText, float delaySeconds,
            string frame = "ctx.reaction", Action<string>? said = null)
        {
            try
            {
                // Runs on after the caller has returned (async void), so everything it needs is
                // looked up again by id after the pause rather than held.
                await Task.Delay(TimeSpan.FromSeconds(delaySeconds));
                if (Busy || !IsActive)
                {
                    return;
                }

                BingBongPlace? place = BingBongPlace.Find(id);
                if (place == null)
                {
                    return;
                }

                // Only squished when it is actually in someone's hands, so the reaction looks like
                // the game's own squeeze.
                if (place.Instance != null && place.Spot == BingBongSpot.Hand)
                {
                    AskPatch.Squish(place.Instance);
                }

                await Talk(place, Lang.Get(frame, ("event", eventText)), spontaneous: true, rememberAs: null, said: said);
            }
            catch (Exception ex)
            {
                // Spontaneity is best-effort, never allowed to break the action that triggered it.
                Plugin.Log.LogError($"Bing Bong could not react: {ex}");
            }
        }

        /// <summary>
        /// Asks the model and delivers the answer: by voice and bubble where he is, over the network,
        /// and to a guest when there is one. `topic` is what game knowledge is looked up by (a squeeze
        /// has none). `rememberAs`: null keeps the exchange out of the running conversation and only
        /// keeps his remark, "" remembers it under the user line itself, and anything else under
        /// that text.
        /// </summary>
        private static async Task Talk(BingBongPlace place, string userLine, bool spontaneous = false,
            string? rememberAs = "", Net.Guest? guest = null, Action<string>? said = null,
            string? topic = null)
        {
            // A busy guest is told so over the network; a busy local player sees a message; a
            // spontaneous remark just drops silently.
            if (Busy)
            {
                if (guest != null)
                {
                    Net.BrainNet.Refuse(guest, key: "msg.busy");
                }
                else if (!spontaneous)
                {
                    UI.Messages.Show(Lang.Get("msg.busy"));
                }
                return;
            }

            // Set before the first await, so a second call arriving while this one waits is turned
            // away.
            Busy = true;
            Guid id = place.Id;
            BingBongSpeech? speech = BingBongSpeech.For(place);
            if (!spontaneous)
            {
                if (speech != null)
                {
                    // Spontaneous remarks show no thinking indicator, so a reaction that fails or
                    // is dropped leaves no trace on screen.
                    speech.ShowThinking();
                }
                Net.BrainNet.Thinking(id);
            }

            try
            {
                var messages = BuildMessages(GameContext.Build(place), place.Template, userLine, topic);
                if (Plugin.LogPrompts.Value)
                {
                    Plugin.Log.LogInfo("Prompt:\n" + string.Join("\n---\n", messages.Select(m => $"[{m.Role}] {m.Content}")));
                }

                // LM Studio loads another model when asked for one by name, which can take minutes:
                // ask with whatever it already has loaded.
                ChatEndpoint endpoint = await BingBongBrain.WithLoadedModel(Endpoint);
                ChatReply reply = await ChatClient.CompleteAsync(endpoint, messages, Options);
                if (Plugin.LogPrompts.Value)
                {
                    Plugin.Log.LogInfo($"Raw answer ({reply.Elapsed.TotalSeconds:0.0} s, {reply.PromptTokens}+{reply.CompletionTokens} tokens): {reply.Text}");
                }
                // An answer that cleans down to nothing counts as a bad response, so it takes the
                // same error path as a failed request.
                string text = ReplyCleaner.Clean(reply.Text, Prompts.MaxChars);
                if (text.Length == 0)
                {
                    throw new ChatException(ChatErrorKind.BadResponse, "Nothing left after cleaning the answer.");
                }

                if (rememberAs == null)
                {
                    // A reaction is not part of the conversation: only the remark itself is kept,
                    // to steer him away from repeating it.
                    RememberOwnRemark(text);
                }
                else
                {
                    Remember(rememberAs.Length > 0 ? rememberAs : userLine, text);
                }
                said?.Invoke(text);

                Plugin.Verbose($"Bing Bong ({reply.Elapsed.TotalSeconds:0.0} s): {text}");

                // Without a speech bubble when he was asked, his place is looked up again now that the
                // answer is in; if he is nowhere to be found, the answer is shown as a message instead.
                // It goes over the network either way.
                AudioClip? voice = await VoiceService.SpeakAsync(text);
                // The place is looked up again by id because the plush may have been dropped,
                // pocketed or picked up while the answer was being written and voiced.
                if (speech == null)
                {
                    BingBongPlace? where = BingBongPlace.Find(id);
                    speech = where != null ? BingBongSpeech.For(where) : null;
                }
                if (speech != null)
                {
                    speech.Say(text, voice);
                }
                else
                {
                    UI.Messages.Show(Lang.Get("msg.from_pocket", ("text", text)));
                }
                // Sent even when no bubble was found locally, so other players still hear the
                // answer.
                Net.BrainNet.Answer(id, text, voice, guest);

                // Only reached on a delivered answer; failures never count a line.
                UI.Support.CountLine();
            }
            catch (ChatException ex)
            {
                Plugin.Log.LogWarning($"AI request failed ({ex.Kind}): {ex.Message}");
                if (speech != null)
                {
                    // Stops the indicator started above; without it a failed request would leave
                    // him thinking for good.
                    speech.StopThinking();
                }
                if (guest != null)
                {
                    Net.BrainNet.Refuse(guest, key: "msg.brain_failed");
                }
                if (!spontaneous)
                {
                    UI.Messages.Show(ErrorText(ex));
                }
            }
            catch (Exception ex)
            {
                // Last resort, so a bug here can't leave a game hanging.
                Plugin.Log.LogError($"Bing Bong could not answer: {ex}");
                if (speech != null)
                {
                    speech.StopThinking();
                }
                if (guest != null)
                {
                    Net.BrainNet.Refuse(guest, key: "msg.brain_failed");
                }
                if (!spontaneous)
                {
                    UI.Messages.Show(Lang.Get("msg.error.other", ("detail", ex.GetType().Name)));
                }
            }
            finally
            {
                Busy = false;
            }
        }

        /// <summary>
        /// With LM Studio, the endpoint for the model it has loaded, which may not be the chosen one.
        /// </summary>
        internal static async Task<ChatEndpoint> WithLoadedModel(ChatEndpoint endpoint)
        {
            ProviderPreset preset = Preset;
            // Only LM Studio's loaded model is checked; the id is compared as written.
            if (preset.Id != "lmstudio")
            {
                return endpoint; // Other providers serve whatever model is asked for.
            }

            List<string> loaded;
            try
            {
                loaded = await ChatClient.LoadedLmStudioModelsAsync(endpoint);
            }
            catch (ChatException ex)
            {
                // Nothing to relay from, but the chosen model may answer anyway (or say why not).
                Plugin.Verbose($"LM Studio's loaded models are unknown ({ex.Kind}): asking with the chosen model.");
                return endpoint;
            }

            // Matched ignoring case, so the chosen model's id typed in a different case still
            // counts as loaded.
            if (loaded.Any(m => string.Equals(m, endpoint.Model, StringComparison.OrdinalIgnoreCase)))
            {
                return endpoint;
            }

            // An empty list means nothing is loaded; the chosen model is named so the player knows
            // what is being loaded and why the answer is slow.
            if (loaded.Count == 0)
            {
                // Nothing loaded (yet): say so, and ask with the chosen model.
                UI.Messages.Show(Lang.Get("msg.lmstudio_loading", ("model", endpoint.Model)));
                return endpoint;
            }

            // Relay from what is already there. Only a change to WHICH model is something to say
            // about, at most once per change.
            string choice = $"{endpoint.Model} -> {loaded[0]}";
            // Reported once per distinct swap: the same swap on every later question stays quiet
            // until the pair changes.
            if (s_lmStudioSwap != choice)
            {
                s_lmStudioSwap = choice;
                Plugin.Log.LogInfo($"LM Studio has {loaded[0]} loaded, not the chosen {endpoint.Model}: answering with {loaded[0]}.");
                UI.Messages.Show(Lang.Get("msg.lmstudio_other",
                    ("model", loaded[0]), ("chosen", endpoint.Model)));
            }
            // A copy of the endpoint with only the model replaced; the address, key and protocol
            // stay the chosen provider's.
            return endpoint with { Model = loaded[0] };
        }

        /// <summary>
        /// Tests the configured AI provider with a short live request.
        /// </summary>
        public static Task<ChatReply> TestAsync(ChatEndpoint endpoint) =>
            ChatClient.CompleteAsync(endpoint, new[] { ChatMessage.System(Prompts.System), ChatMessage.User(Lang.Get("ctx.test") + LanguageNote()) }, Options);

        /// <summary>
        /// Everything the model may see: the instruction (his signature lines, earlier runs, this
        /// run's memory, his own recent remarks, game knowledge and what is happening where Bing
        /// Bong is), then the conversation so far, then the question or squeeze itself.
        /// </summary>
        private static List<ChatMessage> BuildMessages(string situation, Action_AskBingBong? bingBong, string userLine,
            string? topic)
        {
            string system = Prompts.System;

            // Three of his signature lines at random, unless one of his last few replies already
            // stuttered or used one of them.
            IReadOnlyList<string>? signature = SignatureLines(bingBong!);
            if (signature != null && !UsedCatchphraseLately(signature))
            {
                // A random three each time; with fewer lines all of them are offered, in random
                // order.
                string quoted = string.Join(" / ",
                    signature.OrderBy(_ => s_random.Next()).Take(3).Select(l => $"«{l}»"));
                system += "\n\n" + Lang.Get("ctx.signature", ("lines", quoted));
            }

            // What happened in the runs before this one, from memories.json.
            if (Plugin.PastRuns.Value > 0)
            {
                // PastRuns keeps them newest first, so these are the most recent count runs.
                var recent = new List<PastRuns.Run>(PastRuns.Recent(Plugin.PastRuns.Value));
                var lines = recent.Select(run => Lang.Get("ctx.past_run", ("date", run.Date), ("summary", run.Summary))).ToList();
                if (lines.Count > 0)
                {
                    system += "\n\n" + Lang.Get("ctx.past_runs", ("runs", string.Join("\n", lines)));
                }
            }

            // What THIS run has been so far (see RunMemory), and his own remarks from earlier THIS
            // run, so he doesn't repeat them.
            if (RunMemory.Summary.Length > 0)
            {
                system += "\n\n" + Lang.Get("ctx.run_memory", ("summary", RunMemory.Summary));
            }
            if (s_ownRemarks.Count > 0)
            {
                system += "\n\n" + Lang.Get("ctx.own_remarks",
                    ("lines", string.Join(" / ", s_ownRemarks.Select(r => "«" + r + "»"))));
            }

            // For the expert personality: what he knows about a game the question names, and for a
            // couple of follow-up questions after that, when they do not name it again.
            if (Prompts.Personality == Prompts.Expert && topic != null)
            {
                // Up to 4 facts, looked up only by the expert personality and only when there is a
                // topic; a squeeze has none.
                string? facts = GameKnowledge.For(topic, 4);
                if (facts != null)
                {
                    // A question that names a game on its own starts a new follow-up chain.
                    s_lastTopic = topic;
                    s_followUps = 0;
                }
                else if (s_lastTopic != null && s_followUps < FollowUpsKept)
                {
                    s_followUps++;
                    // The remembered subject is prefixed to the new question, so "and then?" still
                    // finds that game's facts.
                    facts = GameKnowledge.For(s_lastTopic + " " + topic, 4);
                }
                if (facts != null)
                {
                    system += "\n\n" + facts;
                }
            }

            // The situation goes last in the instruction, nearest the conversation, after all the
            // memory blocks.
            system += "\n\n" + situation;

            var messages = new List<ChatMessage> { ChatMessage.System(system) };
            messages.AddRange(RunMemory.History);
            // The language note rides on the final user line only, not on the earlier history.
            messages.Add(ChatMessage.User(userLine + LanguageNote()));
            return messages;
        }

        /// <summary>
        /// Names the language to answer in when the speech language differs from the game's
        /// language: the language's name, its native name and how to answer in it, added after the
        /// user's line. Nothing at all when the two agree.
        /// </summary>
        private static string LanguageNote()
        {
            string sayIn = SpeechLanguage.Current;
            // Empty when the speech language matches the game's, so nothing is added in the usual
            // case.
            return sayIn == Lang.Current ? ""
                : "\n\n" + Lang.Get("ctx.answer_in",
                    ("answer_in", Lang.Get("speech.in." + sayIn)),
                    ("native", SpeechLanguage.NativeName(sayIn)),
                    ("itself", SpeechLanguage.AnswerInItself(sayIn))).TrimEnd();
        }

        /// <summary>
        /// Keeps his own remark, only the last OwnRemarksKept of them.
        /// </summary>
        private static void RememberOwnRemark(string text)
        {
            s_ownRemarks.Add(text);
            // A while rather than an if keeps the cap even if the list somehow grew past it.
            while (s_ownRemarks.Count > OwnRemarksKept)
            {
                s_ownRemarks.RemoveAt(0);
            }
        }

        /// <summary>
        /// Keeps the exchange in this run's memory.
        /// </summary>
        private static void Remember(string userLine, string answer)
        {
            RunMemory.Remember(userLine, answer);
        }

        // Checks his last three replies in the conversation: a stutter, or any signature line he
        // has already said (four CJK characters or six letters at least), counts. Matched after
        // folding, so casing and trailing punctuation don't hide it.

        /// <summary>
        /// Whether one of his last replies stuttered or repeated a signature line.
        /// </summary>
        private static bool UsedCatchphraseLately(IReadOnlyList<string> lines)
        {
            // Short lines are dropped so common words don't count as a catchphrase; e.g. a
            // 5-letter line is ignored, a 4-character CJK line kept.
            List<string> phrases = lines.Select(Fold).Where(p => p.Length >= (Regex.IsMatch(p, "[\u3400-\u9FFF]") ? 4 : 6)).ToList();
            // Only his own last three replies count, newest first; the questions are not checked.
            return RunMemory.History
                .Where(m => m.Role == "assistant")
                .Reverse()
                .Take(3)
                .Any(m => s_stutter.IsMatch(m.Content) || phrases.Any(Fold(m.Content).Contains));
        }

        /// <summary>
        /// Reads signature lines from configured or external data.
        /// </summary>
        /// <returns>
        /// The computed signature lines.
        /// </returns>
        private static List<string>? SignatureLines(Action_AskBingBong bingBong)
        {
            string language = SpeechLanguage.Current;
            if (s_signatureLanguage == language)
            {
                return s_signatureLines;
            }

            // Set before the read, so a failed or empty read is not tried again until the language
            // changes.
            s_signatureLanguage = language;
            s_signatureLines = null;
            try
            {
                // The game's subtitles for his responses, in the game's language, cleaned up.
                var lines = (bingBong.responses ?? Array.Empty<Action_AskBingBong.BingBongResponse>())
                    .Where(r => r != null && !string.IsNullOrEmpty(r.subtitleID))
                    .Select(r => LocalizedText.GetText(r.subtitleID, SpeechLanguage.Game))
                    .Select(line => ReplyCleaner.Clean(line ?? "", 120))
                    .Where(line => line.Length > 0 && !line.StartsWith("LOC:", StringComparison.Ordinal))
                    .Distinct()
                    .Take(14)
                    .ToList();
                if (lines.Count > 0)
                {
                    s_signatureLines = lines;
                }
                Plugin.Verbose("Bing Bong's game lines: " +
                    (lines.Count > 0 ? string.Join(" / ", lines.Select(l => "«" + l + "»")) : "(none)"));
            }
            catch (Exception ex)
            {
                Plugin.Log.LogWarning("Could not read Bing Bong's game lines: " + ex.Message);
            }
            return s_signatureLines;
        }

        /// <summary>
        /// Folds case and 'ё', and trims spaces and punctuation, so an answer and a game line match
        /// even where casing or punctuation differ.
        /// </summary>
        /// <returns>
        /// The folded text.
        /// </returns>
        internal static string Fold(string text) =>
            text.ToLowerInvariant().Replace('ё', 'е').Trim(' ', '.', '!', '?', '…', ',', '。', '！', '？', '，', '、', '～');

        /// <summary>
        /// The user-facing reason for a failed request.
        /// </summary>
        /// <returns>
        /// The error text.
        /// </returns>
        public static string ErrorText(ChatException e) => ErrorText(e, Endpoint);

        /// <summary>
        /// The user-facing reason for a failed request.
        /// </summary>
        /// <returns>
        /// The error text.
        /// </returns>
        public static string ErrorText(ChatException e, ChatEndpoint endpoint)
        {
            // Only the host and port are shown; an address that does not parse is shown as typed.
            string host = Uri.TryCreate(endpoint.BaseUrl, UriKind.Absolute, out Uri? uri) ? uri.Authority : endpoint.BaseUrl;
            // The settings key the player should check, named in the messages below.
            string keyName = Plugin.SettingsKey.Value.ToUpperInvariant();
            string text = e.Kind switch
            {
                ChatErrorKind.Unreachable => Lang.Get(endpoint.IsLocal ? "msg.error.unreachable_local" : "msg.error.unreachable", ("host", host)),
                ChatErrorKind.Timeout => Lang.Get("msg.error.timeout"),
                ChatErrorKind.Unauthorized => Lang.Get("msg.error.unauthorized", ("key", keyName)),
                ChatErrorKind.NoBalance => Lang.Get("msg.error.no_balance"),
                // A wrong model id is a 404 on the very first question, so say plainly what to do;
                // an address that is not a ready-made one may be wrong as well.
                ChatErrorKind.NotFound => Lang.Get("msg.error.not_found", ("model", endpoint.Model), ("key", keyName)) +
                    (ProviderPreset.IsReadyMade(endpoint.BaseUrl) ? "" : " " + Lang.Get("msg.error.not_found_address")),
                ChatErrorKind.RateLimited => Lang.Get("msg.error.rate_limited"),
                ChatErrorKind.ServerError => Lang.Get("msg.error.server"),
                ChatErrorKind.Refused => Lang.Get("msg.error.refused"),
                _ => Lang.Get("msg.error.other", ("detail", e.Message)),
            };
            // "HTTP 404: {...}" would otherwise tell the player nothing and show raw JSON.
            if (e.Kind is ChatErrorKind.NotFound or ChatErrorKind.BadRequest or ChatErrorKind.ServerError)
            {
                // The "HTTP 404:" prefix is dropped; anything starting with "<" is taken as an
                // HTML page and not shown.
                string detail = System.Text.RegularExpressions.Regex.Replace(e.Message, @"^HTTP \d+:\s*", "").Trim();
                if (detail.Length > 0 && !detail.StartsWith("<", StringComparison.Ordinal))
                {
                    // Cut to 157 characters plus an ellipsis, so the added detail never runs past
                    // 158 characters.
                    text += " " + Lang.Get("msg.error.service_says", ("detail", detail.Length > 160 ? detail.Substring(0, 157) + "…" : detail));
                }
            }
            return text;
        }
    }
}
