using System.Linq;
using BingBongAI.Ai;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Net;
using BingBongAI.UI;
using BingBongAI.Voice;
using Photon.Realtime;
using UnityEngine;
using UnityEngine.InputSystem;

namespace BingBongAI;

/// <summary>
/// Hotkeys to get a question to a BingBong in front of you: one opens a
/// window to type in, another listens to what you say while it is held,
/// a third opens the settings window. Each answer is spoken by the
/// BingBong you picked: always the right one, even with several on the map.
/// </summary>
internal sealed class Hotkeys : MonoBehaviour
{
    /// <summary>
    /// A press shorter than this is read as a slip of the finger and never sent.
    /// </summary>
    private const float MinTalkSeconds = 0.35f;
    /// <summary>
    /// Search radius for a lying BingBong, in world units.
    /// </summary>
    private const float TalkDistance = 25f;

    /// <summary>
    /// A Key read fresh from its config entry on every use, so rebinding it in
    /// the settings window (or editing the .cfg) takes effect at once.
    /// </summary>
    private sealed class ParsedKey(System.Func<string> setting, Key fallback)
    {
        private string _parsedName;
        private Key _key;

        public bool WasPressed(Keyboard keyboard) => keyboard[Current].wasPressedThisFrame;
        public bool IsHeld(Keyboard keyboard) => keyboard[Current].isPressed;

        /// <summary>
        /// Parsed again only when the setting's text changes; an unknown name
        /// falls back to the default key.
        /// </summary>
        private Key Current
        {
            get
            {
                string name = setting();
                // Reference comparison of the new string against the old one, so setting the same
                // text again does not parse or warn again.
                if (name != _parsedName)
                {
                    _parsedName = name;
                    // Case-insensitive and trimmed, so " f6 " gives Key.F6; an empty name or
                    // "None" falls back like an unknown name, and so does a number, which names no key.
                    if (!int.TryParse(name, out _) && System.Enum.TryParse(name.Trim(), true, out Key key) && key != Key.None)
                    {
                        _key = key;
                    }
                    else
                    {
                        _key = fallback;
                        // Logged once for each change of the text, not on every frame.
                        Plugin.Log.LogWarning($"Unknown key '{name}', using {fallback}.");
                    }
                }
                return _key;
            }
        }
    }

    private readonly ParsedKey _settings = new(() => Plugin.SettingsKey.Value, Key.F6);
    private readonly ParsedKey _ask = new(() => Plugin.AskKey.Value, Key.T);
    private readonly ParsedKey _talk = new(() => Plugin.TalkKey.Value, Key.Y);

    /// <summary>The BingBong being talked into, by its network id: survives it meanwhile moving in a hand or around a corner.</summary>
    private System.Guid _talkId;
    /// <summary>The open microphone while the talk key is held.</summary>
    private MicRecorder _recorder;

    private void Update()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;

        // Letting go of the talk key, or a full recording, sends what has
        // been said.
        if (_recorder != null)
        {
            // While a recording is open, every other key is ignored until it is sent.
            if (!_talk.IsHeld(keyboard) || _recorder.IsFull)
            {
                FinishRecording();
            }
            // Returning here also swallows the talk key's own press in the frame the recording
            // ends, so a new recording cannot start in that frame.
            return;
        }

        if (_settings.WasPressed(keyboard))
        {
            // Closing is always allowed, but opening only when no other window has the input.
            if (SettingsWindow.IsOpen)
            {
                SettingsWindow.CloseWindow();
            }
            else if (!AnyOtherWindowBlocks())
            {
                SettingsWindow.Toggle();
            }
            return;
        }

        bool askPressed = _ask.WasPressed(keyboard);
        bool talkPressed = _talk.WasPressed(keyboard);
        // Needing a locked cursor keeps the keys from firing while a menu or the chat has the
        // mouse.
        if ((!askPressed && !talkPressed) || AnyOtherWindowBlocks() || Cursor.lockState != CursorLockMode.Locked) return;

        // Some held items use the mouse wheel themselves (the guidebook, the
        // binoculars, the scout cannon, the rope spool): while one is in your
        // hands, the key is left to that item.
        if (askPressed && HandsScroll()) return;

        // The BingBong in your hands, or one lying at your feet.
        BingBongPlace place = BingBongPlace.OfLocalScout() ?? LyingNearby();
        if (place == null)
        {
            if (Plugin.AiEnabled.Value)
            {
                Messages.Show(Lang.Get("msg.no_bingbong", ("m", TalkDistance)));
            }
            return;
        }

        if (!Plugin.AiEnabled.Value)
        {
            (string, object)[] args = [("key", Plugin.SettingsKey.Value.ToUpperInvariant()),
                ("tab", Lang.Get("settings.tab_behaviour")), ("setting", Lang.Get("settings.enabled"))];
            Photon.Realtime.Player host = Net.Brain.Current;
            // In a lobby where another player is the brain, the message names that player, because
            // only their setting counts.
            Messages.Show(host != null && !host.IsLocal
                ? Lang.Get("msg.ai_off_lobby", [.. args, ("who", Net.Brain.NameOf(host))])
                : Lang.Get("msg.ai_off", args));
            return;
        }

        // A remote brain needs no local setup, because the question is answered in the host's
        // game.
        if (!BingBongBrain.IsConfigured && !Net.Brain.Remote)
        {
            Messages.Show(Lang.Get("msg.not_configured",
                ("key", Plugin.SettingsKey.Value.ToUpperInvariant())));
            return;
        }

        if (askPressed)
        {
            AskWindow.Open(place.Id);
        }
        else
        {
            StartRecording(place);
        }
    }

    private void OnDisable()
    {
        _recorder?.Dispose();
        _recorder = null;
    }

    private BingBongPlace TalkedBingBong() => BingBongPlace.Find(_talkId);

    private void StartRecording(BingBongPlace place)
    {
        string key = Plugin.SettingsKey.Value.ToUpperInvariant();
        // These local speech checks are skipped when another game does the recognition.
        if (!Net.Brain.Remote && !ListenService.Enabled)
        {
            Messages.Show(Lang.Get("msg.listen_off", ("key", key)));
            return;
        }
        if (!Net.Brain.Remote && !ListenService.IsConfigured)
        {
            Messages.Show(Lang.Get("msg.listen_not_configured", ("key", key)));
            return;
        }

        try
        {
            _recorder = ListenService.StartRecording();
            Plugin.Verbose($"Listening on '{(_recorder.DeviceName.Length > 0 ? _recorder.DeviceName : "Windows default")}'.");
        }
        catch (System.Exception ex)
        {
            // No microphone, exclusive mode, muted...
            Plugin.Log.LogWarning($"Could not start the microphone: {ex.Message}");
            Messages.Show(Lang.Get("msg.mic_failed", ("detail", ex.Message)));
            return;
        }

        // Kept only once the microphone is open, so a failed start leaves no talk target behind.
        _talkId = place.Id;
        // No squish yet: the audio may not be enough speech to count. The
        // squish happens when the question really goes out, in FinishRecording.
        BingBongSpeech.For(place).ShowListening();
    }

    /// <summary>
    /// Ends the recording and turns it into a question: here by speech
    /// recognition, or, when another player's game is the brain, by sending
    /// the sound there.
    /// </summary>
    private async void FinishRecording()
    {
        // Cleared before any await, so Update cannot call this a second time for the same
        // recording.
        MicRecorder recorder = _recorder;
        _recorder = null;
        BingBongSpeech speech = null;
        try
        {
            // Shorter than MinTalkSeconds: almost certainly a slip, not a question.
            bool tooShort = recorder.Elapsed.TotalSeconds < MinTalkSeconds;
            short[] pcm = recorder.Stop();

            // Looked up by id, because the BingBong may have changed hands or been destroyed while
            // the key was held.
            BingBongPlace onRecord = TalkedBingBong();
            if (onRecord != null) speech = BingBongSpeech.For(onRecord);

            if (tooShort)
            {
                if (speech != null) speech.StopThinking();
                Messages.Show(Lang.Get("msg.hold_to_talk",
                    ("talk", Plugin.TalkKey.Value.ToUpperInvariant())));
                return;
            }

            if (Net.Brain.Remote)
            {
                // The host's game holds the key and decides. If the BingBong is
                // gone by now, say so rather than guess another one.
                if (onRecord == null)
                {
                    Messages.Show(Lang.Get("msg.listen_gone"));
                    return;
                }
                // The microphone heard nothing worth sending: say that here
                // rather than spending the host's quota on silence.
                if (ListenService.IsSilence(pcm))
                {
                    if (speech != null) speech.StopThinking();
                    Messages.Show(Lang.Get("msg.not_heard"));
                    return;
                }
                BrainNet.AskByVoice(onRecord, pcm, MicRecorder.SampleRate);
                return;
            }

            // The thinking state is shown only once the recognition request really goes out.
            if (speech != null) speech.ShowThinking();
            string heard = await ListenService.RecognizeAsync(pcm);
            if (heard == null)
            {
                if (speech != null) speech.StopThinking();
                Messages.Show(Lang.Get("msg.not_heard"));
                return;
            }

            Messages.Show(Lang.Get("msg.heard", ("text", heard)));

            // The question goes to the BingBong that was listened into, looked
            // up again since it may have moved while the text came back.
            onRecord = TalkedBingBong();
            if (onRecord == null)
            {
                if (speech != null) speech.StopThinking();
                Messages.Show(Lang.Get("msg.listen_gone"));
                return;
            }
            // The squish plays only when a question is really accepted, with the toy held and the
            // brain idle.
            if (!BingBongBrain.Busy && onRecord.Instance != null && onRecord.Spot == BingBongSpot.Hand)
            {
                AskPatch.Squish(onRecord.Instance);
            }
            BingBongBrain.Ask(onRecord, heard);
        }
        catch (ChatException e)
        {
            Plugin.Log.LogWarning($"Speech recognition failed ({e.Kind}): {e.Message}");
            if (speech != null) speech.StopThinking();
            Messages.Show(BingBongBrain.ErrorText(e, ListenService.Endpoint));
        }
        catch (System.Exception e)
        {
            Plugin.Log.LogError($"Spoken question failed: {e}");
            if (speech != null) speech.StopThinking();
            Messages.Show(Lang.Get("msg.error.other", ("detail", e.GetType().Name)));
        }
        finally
        {
            // Runs on every path, including the early returns, so the microphone is always
            // released.
            recorder.Dispose();
        }
    }

    /// <summary>Held items that scroll with the mouse wheel the way the BingBong does.</summary>
    private static bool HandsScroll()
    {
        Character me = Character.localCharacter;
        Item item = me != null && me.data != null ? me.data.currentItem : null;
        return item != null && (item.GetComponentInChildren<Action_GuidebookScroll>(true) != null
            || item.GetComponentInChildren<Actions_Binoculars>(true) != null
            || item.GetComponentInChildren<Action_ConstructableScoutCannonScroll>(true) != null
            || item.GetComponentInChildren<RopeSpool>(true) != null);
    }

    /// <summary>The nearest lying BingBong within reach of the player's character.</summary>
    private static BingBongPlace LyingNearby()
    {
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead) return null;

        Vector3 at = me.Center;
        // Only BingBongs that nobody carries count; the nearest one under TalkDistance wins.
        return BingBongPlace.All()
            .Where(p => p.Carrier == null && Vector3.Distance(p.Position, at) < TalkDistance)
            .OrderBy(p => Vector3.Distance(p.Position, at))
            .FirstOrDefault();
    }

    /// <summary>The BingBong in the local character's hands, if any.</summary>
    public static Action_AskBingBong HeldBingBong()
    {
        Character me = Character.localCharacter;
        if (me == null || me.data == null || me.data.dead) return null;
        Item item = me.data.currentItem;
        return item != null && item.TryGetComponent(out Action_AskBingBong bingBong) ? bingBong : null;
    }

    private static bool AnyOtherWindowBlocks() =>
        AskWindow.IsOpen || (GUIManager.instance != null && GUIManager.instance.windowBlockingInput);
}
