using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Game;
using BingBongAI.Net;
using BingBongAI.UI;
using BepInEx;
using ExitGames.Client.Photon;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongAI.Net
{
    /// <summary>
    /// One player runs the brain and the others send their questions over, as Photon events;
    /// this class encodes, decodes and listens to those, and knows nothing about how anything
    /// is answered.
    /// </summary>
    internal static class BrainNet
    {
        /// <summary>
        /// Event codes 190 to 195 must stay one contiguous block, because OnEvent drops anything
        /// outside AskCode to BoardCode before reading it.
        /// </summary>
        private const byte AskCode = 190;
        private const byte ThinkingCode = 191;
        private const byte AnswerCode = 192;
        private const byte RefusedCode = 193;
        private const byte RemarkCode = 194;
        private const byte BoardCode = 195;

        /// <summary>The version of these messages; anything else is not read.</summary>
        private const byte ProtocolVersion = 1;

        /// <summary>
        /// The longest question taken from a guest; anything longer is cut.
        /// </summary>
        private const int MaxQuestionChars = 300;

        /// <summary>
        /// The largest spoken question worth decoding.
        /// </summary>
        private const int MaxAudioBytes = 96 * 1024;

        /// <summary>How long a question waits for an answer before we give up on it.</summary>
        private const float AnswerTimeoutSeconds = 60f;

        /// <summary>What the answer's voice is sent at.</summary>
        private const int AnswerBitrate = 20000;

        /// <summary>What a guest's question is sent at - speech we transcribe.</summary>
        private const int QuestionBitrate = 16000;

        // Remarks the others may say out loud, with the chance that they do.
        private static readonly Dictionary<string, float> s_remarks = new Dictionary<string, float>
        {
            ["event.capybara"] = 0.70f,
            ["event.capybara_mirage"] = 0.85f,
            ["event.capybara_serenade"] = 0.90f,
        };

        /// <summary>
        /// Only grows; a request number is matched against s_pending and against the number echoed
        /// back in an answer or refusal.
        /// </summary>
        private static int s_nextRequest;

        /// <summary>
        /// What we have asked of the brain and still expect an answer to: which place is waiting,
        /// and since when.
        /// </summary>
        private static readonly Dictionary<int, (Guid Place, float Since)> s_pending = new Dictionary<int, (Guid, float)>();

        /// <summary>
        /// What each guest has asked for lately, so the brain can be left alone.
        /// </summary>
        private static readonly Dictionary<int, List<float>> s_guestAsks = new Dictionary<int, List<float>>();

        /// <summary>
        /// The refusals a player can be told about; anything else reads as a failure.
        /// </summary>
        private static readonly HashSet<string> s_refusals = new HashSet<string>
        {
            "msg.busy", "msg.brain_slow_down", "msg.brain_failed",
            "msg.brain_no_listen", "msg.not_heard", "msg.listen_gone", "msg.brain_moved",
        };

        /// <summary>Have we a question out to the brain, still waiting to be answered?</summary>
        public static bool HasPending => s_pending.Count > 0;

        /// <summary>Start listening, once, when the network is there to listen on.</summary>
        public static void Init()
        {
            // Safe to call every tick: it returns until a networking client exists, then
            // subscribes exactly once.
            if (s_listening || PhotonNetwork.NetworkingClient == null) return;
            PhotonNetwork.NetworkingClient.EventReceived += OnEvent;
            s_listening = true;
        }

        private static bool s_listening;

        /// <summary>Ask the brain something about what is on screen.</summary>
        public static void Ask(BingBongPlace place, AskKind kind, string text, byte[]? audio = null)
        {
            // With no brain, or when we are the brain, there is nobody to ask over the network, so
            // nothing is marked as waiting.
            var brain = Brain.Current;
            if (brain == null || brain.IsLocal) return;

            int request = ++s_nextRequest;
            // Recorded before sending, so Tick can time the request out even if the send never
            // leaves the machine.
            s_pending[request] = (place.Id, Time.time);
            BingBongSpeech.For(place).ShowThinking();

            Plugin.Verbose($"Asking the brain ({brain.NickName}): {kind}, {text.Length} letters, {(audio != null ? audio.Length : 0)} bytes of voice.");
            Send(AskCode, new object[]
            {
                ProtocolVersion,
                request,
                place.Id.ToByteArray(),
                (byte)kind,
                text,
                audio ?? Array.Empty<byte>(),
            }, brain.ActorNumber);
        }

        /// <summary>
        /// Ask by voice: the recording is what gets sent. A brain that is not listening refuses
        /// it, and says so.
        /// </summary>
        public static async void AskByVoice(BingBongPlace place, short[] samples, int rate)
        {
            try
            {
                // PCM shorts map to floats in [-1, 1); for example 16384 becomes 0.5 and -32768
                // becomes -1.
                float[] floats = samples.Select(s => s / 32768f).ToArray();
                // 16 kbps is speech we only transcribe; answers go at 20.
                byte[] audio = await Task.Run(() => VoiceCodec.Encode(floats, rate, QuestionBitrate));
                // A voice question carries empty text; the brain fills in the question from what
                // it hears.
                Ask(place, AskKind.Voice, "", audio);
            }
            catch (Exception e)
            {
                Plugin.Log.LogWarning("Could not send the spoken question: " + e.Message);
                Messages.Show(Lang.Get("msg.error.other", ("detail", e.GetType().Name)));
            }
        }

        /// <summary>
        /// Send a remark to the brain, which may say it out loud.
        /// </summary>
        public static void Remark(Guid bingBong, string key, params (string Name, string Value)[] args)
        {
            var brain = Brain.Current;
            // Only remark keys listed in s_remarks are sent, matching what OnRemark will accept on
            // the other side.
            if (brain == null || brain.IsLocal || !s_remarks.ContainsKey(key)) return;

            // Pairs are flattened to name, value, name, value, because Photon carries a string[]
            // but not tuples.
            string[] values = args.SelectMany(a => new[] { a.Name, a.Value }).ToArray();
            Send(RemarkCode, new object[] { ProtocolVersion, bingBong.ToByteArray(), key, values }, brain.ActorNumber);
        }

        /// <summary>Give up on anything the brain has stopped answering.</summary>
        public static void Tick()
        {
            float now = Time.time;
            // The list is copied with ToList because entries are removed from s_pending while
            // looping.
            foreach (var pending in s_pending.Where(p => now - p.Value.Since > AnswerTimeoutSeconds).ToList())
            {
                s_pending.Remove(pending.Key);
                StopThinking(pending.Value.Place);
                Messages.Show(Lang.Get("msg.brain_silent"));
            }
        }

        /// <summary>Tell the other modded players that the brain is working on an answer.</summary>
        public static void Thinking(Guid bingBong)
        {
            // Sent to the others only, so the brain's own machine never receives its own thinking
            // notice.
            if (!Brain.ForRoom || Brain.ModdedOthers() == 0) return;
            Send(ThinkingCode, new object[] { ProtocolVersion, bingBong.ToByteArray() }, null);
        }

        /// <summary>
        /// Send the answer out for the others to say, with its voice and, if a guest asked, what
        /// was heard from them.
        /// </summary>
        public static async void Answer(Guid bingBong, string text, AudioClip? voice, Guest? guest)
        {
            if (!Brain.ForRoom || Brain.ModdedOthers() == 0) return;
            try
            {
                byte[] audio = Array.Empty<byte>();
                if (voice != null && voice.samples > 0)
                {
                    // GetData needs room for every channel, so a stereo clip of 1000 samples fills
                    // 2000 floats.
                    float[] data = new float[voice.samples * voice.channels];
                    voice.GetData(data, 0);
                    // Channels and rate are copied out first because the encode runs on a worker
                    // thread, where the clip should not be touched.
                    int channels = voice.channels;
                    int rate = voice.frequency;
                    audio = await Task.Run(() => VoiceCodec.Encode(VoiceCodec.ToMono(data, channels), rate, AnswerBitrate));
                }

                Send(AnswerCode, new object[]
                {
                    ProtocolVersion,
                    guest?.Actor ?? 0,
                    guest?.Request ?? 0,
                    bingBong.ToByteArray(),
                    text,
                    audio,
                    guest?.Heard ?? "",
                }, null);
                Plugin.Verbose($"Answer sent to the lobby: {text.Length} letters, {audio.Length} bytes of voice.");
            }
            catch (Exception e) { Plugin.Log.LogWarning("Could not send the answer to the lobby: " + e.Message); }
        }

        /// <summary>Turn a request down, so the guest is not left waiting.</summary>
        public static void Refuse(Guest guest, string key)
        {
            Plugin.Verbose($"Refused actor {guest.Actor}'s request {guest.Request}: {key}");
            Send(RefusedCode, new object[] { ProtocolVersion, guest.Request, key }, guest.Actor);
        }

        /// <summary>Is this guest within their numbers, right now?</summary>
        private static bool Allowed(int actor)
        {
            float now = Time.time;
            if (!s_guestAsks.TryGetValue(actor, out var times))
                s_guestAsks[actor] = times = new List<float>();
            // Only asks within the last 60 seconds count, which makes GuestPerMinute a rolling
            // minute.
            times.RemoveAll(t => now - t > AnswerTimeoutSeconds);

            // Two limits apply: a minimum gap since the last ask, and a cap on asks in the window.
            // An ask is recorded only once both pass.
            if (times.Count > 0 && now - times[times.Count - 1] < Plugin.GuestMinSeconds.Value)
                return false;
            if (times.Count >= Plugin.GuestPerMinute.Value)
                return false;

            times.Add(now);
            return true;
        }

        private static async void OnAsk(int sender, object[] data)
        {
            // Every field is type-checked, because this comes from another player's machine and
            // anything may arrive.
            if (data.Length < 6 || data[1] is not int request || data[2] is not byte[] id || id.Length != 16 || data[3] is not byte kind || data[4] is not string text || data[5] is not byte[] audio)
                return;

            var guest = new Guest(sender, request, "");
            // The checks run in this order so the guest always gets a refusal rather than silence:
            // no brain first, then rate limit, then busy.
            if (!Brain.ForRoom || !BingBongAI.Brain.BingBongBrain.IsActive) { Refuse(guest, "msg.brain_moved"); return; }
            if (!Allowed(sender)) { Refuse(guest, "msg.brain_slow_down"); return; }
            if (BingBongAI.Brain.BingBongBrain.Busy) { Refuse(guest, "msg.busy"); return; }

            var place = BingBongPlace.Find(new Guid(id));
            var player = PhotonNetwork.CurrentRoom?.GetPlayer(sender);
            var asker = player != null ? PlayerHandler.GetPlayerCharacter(player) : null;
            if (place == null || asker == null) { Refuse(guest, "msg.listen_gone"); return; }

            text = text.Trim();
            // For example, a 450-letter question keeps only its first 300 letters after trimming.
            if (text.Length > MaxQuestionChars) text = text[..MaxQuestionChars];

            switch ((AskKind)kind)
            {
                case AskKind.Question:
                    // An empty question is dropped without a refusal, so that guest waits until
                    // their own timeout.
                    if (text.Length > 0) BingBongAI.Brain.BingBongBrain.AskAs(place, text, asker, guest);
                    break;
                case AskKind.Squeeze:
                    BingBongAI.Brain.BingBongBrain.SqueezeAs(place, asker, guest);
                    break;
                case AskKind.Voice:
                    // Empty or oversized audio is likewise dropped without a refusal.
                    if (audio.Length == 0 || audio.Length > MaxAudioBytes) break;
                    if (!Voice.ListenService.Enabled || !Voice.ListenService.IsConfigured)
                    { Refuse(guest, "msg.brain_no_listen"); break; }
                    try
                    {
                        var (wave, rate) = await Task.Run(() => VoiceCodec.Decode(audio));
                        // Samples are clamped before the cast, because a decoded value above 1.0
                        // would otherwise wrap around as a short.
                        short[] pcm = VoiceCodec.Resample(wave, rate, Voice.MicRecorder.SampleRate).Select(f => (short)Mathf.Clamp(f * 32767f, -32768, 32767)).ToArray();
                        string heard = await Voice.ListenService.RecognizeAsync(pcm);
                        if (string.IsNullOrWhiteSpace(heard)) { Refuse(guest, "msg.not_heard"); break; }

                        Plugin.Log.LogInfo($"Heard from {player!.NickName}: {heard}");
                        // The guest is copied with what was heard, so the answer can show the
                        // asker the words that were understood.
                        BingBongAI.Brain.BingBongBrain.AskAs(place, heard, asker, guest with { Heard = heard });
                    }
                    catch (Exception e)
                    {
                        Plugin.Log.LogWarning("A guest's spoken question failed: " + e.Message);
                        Refuse(guest, "msg.brain_failed");
                    }
                    break;
            }
        }

        /// <summary>
        /// A remark sent to us, to say here with the chance it is given. One we do not know is
        /// left unsaid.
        /// </summary>
        private static void OnRemark(int sender, object[] data)
        {
            if (!Brain.ForRoom) return;
            if (data.Length < 4 || data[1] is not byte[] id || id.Length != 16 ||
                data[2] is not string key || !s_remarks.TryGetValue(key, out float chance) ||
                data[3] is not string[] pairs)
                return;

            var args = new List<(string Name, object Value)>();
            // At most 4 name and value pairs are read, and an odd last name is ignored. Each value
            // is cut to 60 letters.
            for (int i = 0; i + 1 < pairs.Length && i < 8; i += 2)
                args.Add((pairs[i], pairs[i + 1].Length > 60 ? pairs[i + 1][..60] : pairs[i + 1]));

            var place = BingBongPlace.Find(new Guid(id));
            if (place != null)
                Reactions.TryCapybaraRemark(chance, place.Id, Lang.Get(key, args.ToArray()));
        }

        private static void OnEvent(EventData photonEvent)
        {
            // Only our own event codes.
            byte code = photonEvent.Code;
            // Other mods and the game share this event stream, so foreign codes must be ignored
            // quietly.
            if (code is < AskCode or > BoardCode) return;

            try
            {
                // Only messages in our protocol version.
                if (photonEvent.CustomData is not object[] data || data.Length == 0 || data[0] is not byte version || version != ProtocolVersion)
                    return;

                int sender = photonEvent.Sender;
                switch (code)
                {
                    case AskCode: OnAsk(sender, data); break;
                    case RemarkCode: OnRemark(sender, data); break;

                    case ThinkingCode:
                        if (FromBrain(sender) && data.Length >= 2 && data[1] is byte[] id && id.Length == 16
                            && BingBongPlace.Find(new Guid(id)) is { } place)
                            BingBongSpeech.For(place).ShowThinking();
                        break;

                    case AnswerCode:
                        if (FromBrain(sender)) OnAnswer(data);
                        break;

                    case RefusedCode:
                        if (FromBrain(sender)) OnRefused(data);
                        break;

                    case BoardCode:
                        if (FromBrain(sender)) OnBoard(data);
                        break;
                }
            }
            catch (Exception e)
            {
                // One message we cannot read must not take the rest of them down with it.
                Plugin.Log.LogWarning($"A Bing Bong message (code {code}) could not be read: {e.Message}");
            }
        }

        /// <summary>Only the brain, and not ourselves, may send these.</summary>
        private static bool FromBrain(int sender)
        {
            var brain = Brain.Current;
            // Also rejects our own actor number, so the brain never acts on its own broadcasts.
            return brain != null && brain.ActorNumber == sender && !brain.IsLocal;
        }

        private static async void OnAnswer(object[] data)
        {
            if (data.Length < 7 || data[1] is not int actor || data[2] is not int request || data[3] is not byte[] id || id.Length != 16 || data[4] is not string text || data[5] is not byte[] audio || data[6] is not string heard)
                return;

            var place = new Guid(id);
            // It is only ours if we asked and are still waiting - it may be an answer to
            // somebody else's question entirely.
            bool forUs = PhotonNetwork.LocalPlayer != null && actor == PhotonNetwork.LocalPlayer.ActorNumber && s_pending.Remove(request);
            if (forUs && heard.Length > 0)
                Messages.Show(Lang.Get("msg.heard", ("text", heard)));

            AudioClip? clip = null;
            // Voice is decoded only up to 768 KB; anything larger is spoken as text without a
            // clip.
            if (audio.Length > 0 && audio.Length <= 768 * 1024)
            {
                // Voice this machine cannot decode leaves the answer as text alone.
                try
                {
                    var (wave, rate) = await Task.Run(() => VoiceCodec.Decode(audio));
                    if (wave.Length > 0) clip = Voice.VoiceService.LobbyClip(wave, rate);
                }
                catch (Exception e)
                {
                    Plugin.Log.LogWarning($"The voice of a Bing Bong answer could not be read: {e.Message}");
                }
            }

            // If the place is gone, the text is still shown as a message rather than lost.
            if (BingBongPlace.Find(place) is { } found)
                BingBongSpeech.For(found).Say(text, clip);
            else
                Messages.Show(Lang.Get("msg.from_pocket", ("text", text)));

            Support.CountLine();
        }

        /// <summary>Show the Bing Bong's game to the other modded players.</summary>
        public static void SendBoard(BoardState state)
        {
            if (!Brain.ForRoom || Brain.ModdedOthers() == 0) return;
            var players = state.Players;
            Send(BoardCode, new object[]
            {
                ProtocolVersion,
                state.Anchor, state.Facing, state.Scale,
                state.BingBong.ToByteArray(), state.Elapsed, state.Final,
                players.Select(p => p.Name).ToArray(),
                players.Select(p => p.Colour).ToArray(),
                players.Select(p => p.Made).ToArray(),
                players.Select(p => p.Shots).ToArray(),
                players.Select(p => p.Streak).ToArray(),
            }, null);
        }

        /// <summary>See <see cref="SendBoard"/>. Sent whole, so a dropped notice costs nothing.</summary>
        private static void OnBoard(object[] data)
        {
            if (data.Length < 12 || data[1] is not Vector3 anchor || data[2] is not Vector3 facing
                || data[3] is not float scale || data[4] is not byte[] id || id.Length != 16
                || data[5] is not float elapsed || data[6] is not bool final
                || data[7] is not string[] names || data[8] is not int[] colours
                || data[9] is not int[] made || data[10] is not int[] shots || data[11] is not int[] streak)
                return;

            // At most 8 players are shown, and every array must hold at least that many entries or
            // the whole board is ignored.
            int count = Math.Min(8, names.Length);
            if (colours.Length < count || made.Length < count || shots.Length < count || streak.Length < count) return;
            var players = Enumerable.Range(0, count)
                .Select(i => new BoardPlayer(names[i].Length > 40 ? names[i][..40] : names[i], colours[i], made[i], shots[i], streak[i]))
                .ToList();
            HoloBoard.Show(new BoardState(anchor, facing, scale, new Guid(id), elapsed, final, players));
        }

        private static void OnRefused(object[] data)
        {
            // A refusal for a request we are not waiting on, or one that has already timed out, is
            // ignored.
            if (data.Length < 3 || data[1] is not int request || data[2] is not string key || !s_pending.TryGetValue(request, out var pending))
                return;
            s_pending.Remove(request);
            StopThinking(pending.Place);
            // An unknown key becomes the generic failure, so a sender cannot make any other text
            // appear.
            Messages.Show(s_refusals.Contains(key) ? Lang.Get(key) : Lang.Get("msg.brain_failed"));
        }

        private static void StopThinking(Guid id)
        {
            if (BingBongPlace.Find(id) is { } place)
                BingBongSpeech.For(place).StopThinking();
        }

        private static void Send(byte code, object[] content, int? target)
        {
            if (!Brain.InRoom) return;

            // With a target, only that actor receives the event; without one it goes to everyone
            // but us.
            var options = target is int actor
                ? new RaiseEventOptions { TargetActors = new[] { actor } }
                : new RaiseEventOptions { Receivers = ReceiverGroup.Others };
            PhotonNetwork.RaiseEvent(code, content, options, SendOptions.SendReliable);
        }
    }

    /// <summary>
    /// Ticks the brain and the messages waiting on it, once a second, on every player's machine.
    /// </summary>
    internal sealed class BrainWatcher : MonoBehaviour
    {
        private float _next;

        private void Update()
        {
            // Throttles the work to about once a second instead of every frame.
            if (Time.time < _next) return;
            _next = Time.time + 1f;
            try { BrainNet.Init(); Brain.Tick(); BrainNet.Tick(); }
            catch (Exception e) { Plugin.Verbose("Brain tick failed: " + e.Message); }
        }
    }
}
