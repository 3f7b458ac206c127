using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using UnityEngine;
using BingBongAI.Ai;
using BingBongAI.Brain;

namespace BingBongAI.BingBong;

/// <summary>
/// Bing Bong's voice and subtitles, one of these for each Bing Bong: a copy of the
/// game's own subtitle text and an audio source set up like his own, with his mouth
/// moving along with the voice.
/// </summary>
internal sealed partial class BingBongSpeech : MonoBehaviour
{
    private static readonly Dictionary<Guid, BingBongSpeech> s_all = new();

    /// <summary>Where the subtitles sit in front of the local scout's camera.</summary>
    private static readonly Vector3 OnScreen = new(0f, -0.2f, 0.9f);

    private const int PieceChars = 84;
    private const int LineChars = 34;
    private const float LingerSeconds = 0.6f;
    private const float FindInterval = 0.2f;
    private const float PocketCutoff = 1800f;

    private Guid _id;
    private Action_AskBingBong _action;
    /// <summary>This copy's own mouth; null when he has none.</summary>
    private BingBongMouth _mouth;
    private Character _holder;
    private Character _wearer;
    private float _nextFind;
    private float _nextWearerCheck;
    private AudioSource _voice;
    /// <summary>Muffles his voice, the way sound through cloth is.</summary>
    private AudioLowPassFilter _muffle;
    private AudioClip _clip;
    /// <summary>The loudness of the voice at each tick of the mouth, scaled to this
    /// game's own lines; null when he isn't speaking.</summary>
    private float[] _mouthCurve;
    private float _mouthOpen;
    /// <summary>The mouth moves at this rate, in ticks per second of voice.</summary>
    private const int MouthRate = 30;
    /// <summary>How loud the game's own Bing Bong lines are - measured once, when the
    /// first speech is built, and kept; null until then.</summary>
    private static float? s_gameLoud;

    //  The subtitles: a clone of the game's own subtitle text, kept on this object.

    private TMPro.TextMeshPro _subtitles;
    private AnimationCurve _scaleCurve;
    private float _alpha;
    private bool _shown;
    private bool _loggedLayout;
    private Vector3 _eased;
    private Vector3 _easing;
    private bool _eases;
    private Coroutine _routine;
    private float _subtitleScale = 1f;
    private string _text = "";

    public static BingBongSpeech For(Action_AskBingBong action) => For(BingBongPlace.Of(action));

    public static BingBongSpeech For(BingBongPlace place)
    {
        // A destroyed Unity object compares equal to null, so an entry whose object has been
        // destroyed is treated as missing and replaced with a freshly built speech object.
        if (!s_all.TryGetValue(place.Id, out var speech) || speech == null)
        {
            speech = new GameObject("Bing Bong AI speech").AddComponent<BingBongSpeech>();
            speech._id = place.Id;
            // Build runs once per new speech object and copies its audio and subtitle setup from
            // the template action of this place.
            speech.Build(place.Template);
            s_all[place.Id] = speech;
        }
        // The holder is updated only when he sits in a hand or a pocket; any other spot leaves the
        // last known holder in place.
        if (place.Carrier != null
            && (place.Spot == BingBongSpot.Hand || place.Spot == BingBongSpot.Pocket))
        {
            speech._holder = place.Carrier;
        }
        // The wearer, by contrast, is cleared whenever he is not in a backpack.
        speech._wearer = place.Spot == BingBongSpot.Backpack ? place.Carrier : null;
        // Attach does nothing when the same action is passed again, so calling For every time is
        // cheap once the copy is known.
        if (place.Instance != null) speech.Attach(place.Instance);
        speech.Follow();
        return speech;
    }

    /// <summary>
    /// The thinking dots wait 0.4 s before they appear; the listening dots show at once.
    /// </summary>
    public void ShowThinking() => Restart(DotsRoutine(Lang.Get("msg.thinking"), 0.4f));

    public void ShowListening() => Restart(DotsRoutine(Lang.Get("msg.listening"), 0f));

    /// <summary>
    /// Stop ends the routine and the voice, but a routine stopped part-way never reaches its own
    /// Hide, so the subtitles are hidden here as well.
    /// </summary>
    public void StopThinking()
    {
        Stop();
        Hide();
    }

    /// <summary>
    /// Restart stops any running routine and voice first, so a new line always replaces the old
    /// one; the text is split with PieceChars as the limit, and each piece is shown in turn.
    /// </summary>
    public void Say(string text, AudioClip voice = null) =>
        Restart(SayRoutine(ReplyCleaner.SplitForSubtitles(text, PieceChars), voice));

    private void OnDestroy()
    {
        // The entry is removed only while it still points at this object, so a newer speech
        // registered under the same id is left alone.
        if (s_all.TryGetValue(_id, out var speech) && speech == this) s_all.Remove(_id);
    }

    private void Build(Action_AskBingBong action)
    {
        // ??= means only the first Build measures the game's loudness; every later build reuses
        // that value, even when the measurement came back as 0.
        s_gameLoud ??= GameLoudness(action);

        _voice = gameObject.AddComponent<AudioSource>();
        _voice.playOnAwake = false;
        // The source defaults to fully 3D; when the template has a source, its mixer, blend,
        // rolloff, distances and other settings replace these defaults.
        _voice.spatialBlend = 1f;
        var source = action.source;
        if (source != null)
        {
            _voice.outputAudioMixerGroup = source.outputAudioMixerGroup;
            _voice.spatialBlend = source.spatialBlend;
            _voice.rolloffMode = source.rolloffMode;
            _voice.minDistance = source.minDistance;
            _voice.maxDistance = source.maxDistance;
            // The custom rolloff curve is copied only when that mode is in use, since the other
            // modes do not read it.
            if (source.rolloffMode == AudioRolloffMode.Custom)
            {
                _voice.SetCustomCurve(AudioSourceCurveType.CustomRolloff,
                    source.GetCustomCurve(AudioSourceCurveType.CustomRolloff));
            }
            _voice.spread = source.spread;
            _voice.dopplerLevel = source.dopplerLevel;
            _voice.reverbZoneMix = source.reverbZoneMix;
            _voice.priority = source.priority;
            Plugin.Verbose("Bing Bong's voice source: mixer '"
                + (source.outputAudioMixerGroup != null ? source.outputAudioMixerGroup.name : "none") + "', "
                + $"volume {source.volume:0.00}, 3D {source.spatialBlend:0.00}, {source.rolloffMode} "
                + $"{source.minDistance:0.0}-{source.maxDistance:0.0} m");
        }
        // Volume is set to 1 whatever the template's volume is; the template's volume only appears
        // in the log line.
        _voice.volume = 1f;

        _muffle = gameObject.AddComponent<AudioLowPassFilter>();
        _muffle.cutoffFrequency = PocketCutoff;
        // The filter starts disabled, so the voice plays unmuffled until something turns it on.
        _muffle.enabled = false;

        _scaleCurve = action.scaleCurve;
        var template = action.subtitles;
        // Without a subtitle template the method returns with the audio ready but _subtitles still
        // null, which Hide checks for.
        if (template == null) return;
        _subtitles = Instantiate(template.gameObject, transform).GetComponent<TMPro.TextMeshPro>();
        _subtitles.gameObject.SetActive(false);
        // Every behaviour on the clone except the text components is destroyed, so scripts copied
        // from the game's subtitle object do not run on this copy; the clone is inactive while
        // this happens.
        foreach (var behaviour in _subtitles.GetComponents<MonoBehaviour>())
        {
            if (!(behaviour is TMPro.TMP_Text)) Destroy(behaviour);
        }
        // The x component of the parent's lossy scale stands for the whole scale; it is 1 when the
        // template has no parent.
        _subtitleScale = template.transform.parent != null ? template.transform.parent.lossyScale.x : 1f;
    }

    private void Attach(Action_AskBingBong action)
    {
        if (_action == action) return;
        _action = action;
        // The mouth is looked for first under the action itself, then anywhere under its root,
        // inactive objects included.
        _mouth = action.GetComponentInChildren<BingBongMouth>(true)
            ?? action.transform.root.GetComponentInChildren<BingBongMouth>(true);
    }

    private void LateUpdate()
    {
        // LateUpdate runs after every Update in the frame, and each frame it places the speech and
        // then moves the mouth.
        Follow();
        MoveMouth();
    }

    private void MoveMouth()
    {
        // With no mouth or no animator there is nothing to drive.
        if (_mouth == null || _mouth.animator == null) return;

        float target = 0f;
        bool talking = _voice.isPlaying && _mouthCurve != null && _mouthCurve.Length > 0;
        if (talking)
        {
            // AudioSource.time is the position within the clip, so the curve stays in step even
            // when pitch changes playback speed. For example, at 1.25 s and 30 ticks per second,
            // at = 37.5, so from = 37, to = 38, and the target lies halfway between those two
            // levels.
            float at = _voice.time * MouthRate;
            int from = Mathf.Clamp((int)at, 0, _mouthCurve.Length - 1);
            int to = Mathf.Min(from + 1, _mouthCurve.Length - 1);
            target = Mathf.Lerp(_mouthCurve[from], _mouthCurve[to], at - from);
            _mouth.canPlay = false;
        }
        else if (_mouthOpen <= 0f)
        {
            // When he is silent and his mouth is already shut, nothing is written, so the animator
            // value is left to other code.
            return;
        }

        // This is exponential easing: each frame covers 25·deltaTime of the remaining gap, which
        // at 60 fps is about 42% of the way.
        _mouthOpen = Mathf.Lerp(_mouthOpen, target, Time.deltaTime * 25f);
        // The value snaps to exactly 0 once it is nearly shut, so the early return above takes
        // over from the next frame.
        if (!talking && _mouthOpen < 0.01f) _mouthOpen = 0f;
        _mouth.animator.SetFloat(_mouth.animValue, _mouthOpen * _mouth.maxMouthOpen);
    }

    /// <summary>
    /// Turns a clip into mouth levels matched to the game's own lines. A gain brings the clip's
    /// loudness to the game's, a floor of a tenth of that is cut off, and the rest is stretched
    /// back up. Example: with game 0.2 and clip 0.1, the gain is 2 and the floor 0.02; a level of
    /// 0.1 becomes 0.2 − 0.02 = 0.18, then ×0.2/0.18 = 0.2. A level of 0.005 drops to 0.
    /// </summary>
    private static float[] MouthCurve(AudioClip clip)
    {
        var levels = Levels(clip);
        float loud = Loud(levels);
        // When the game's loudness is unknown or 0, the clip's own loudness is used instead, which
        // makes the gain 1.
        float game = s_gameLoud is > 0f ? s_gameLoud.Value : loud;
        float gain = loud > 0f ? game / loud : 1f;
        float floor = game * 0.1f;
        for (int i = 0; i < levels.Length; i++)
            levels[i] = Mathf.Max(0f, levels[i] * gain - floor) * game / Mathf.Max(0.0001f, game - floor);
        return levels;
    }

    /// <summary>
    /// Gives one level per mouth tick: the mean absolute sample value over that tick's span.
    /// </summary>
    private static float[] Levels(AudioClip clip)
    {
        var samples = new float[clip.samples * clip.channels];
        clip.GetData(samples, 0);
        // Samples are interleaved across channels, so one step spans a tick of every channel. For
        // 44100 Hz stereo the step is 44100·2/30 = 2940 samples, and a 2 s clip gives 60 levels.
        int step = Mathf.Max(1, clip.frequency * clip.channels / MouthRate);
        var levels = new float[(samples.Length + step - 1) / step];
        for (int i = 0; i < levels.Length; i++)
        {
            int start = i * step;
            int end = Mathf.Min(samples.Length, start + step);
            float sum = 0f;
            for (int s = start; s < end; s++) sum += Mathf.Abs(samples[s]);
            // The last chunk may be shorter than a step, so each chunk is averaged over its own
            // length.
            levels[i] = sum / Mathf.Max(1, end - start);
        }
        return levels;
    }

    /// <summary>
    /// Loudness is the 90th-percentile level among levels above 0.002, so near-silence does not
    /// pull it down and a few peaks do not set it. With 20 such levels it is sorted[18]; with none
    /// it is 0.
    /// </summary>
    private static float Loud(IEnumerable<float> levels)
    {
        var sorted = levels.Where(level => level > 0.002f).OrderBy(level => level).ToArray();
        if (sorted.Length == 0) return 0f;
        return sorted[(int)(sorted.Length * 0.9f)];
    }

    /// <summary>
    /// Measures the game's own Bing Bong lines from the first clip of each response. Any exception
    /// is logged and 0 is returned, which MouthCurve treats as unknown.
    /// </summary>
    private static float GameLoudness(Action_AskBingBong action)
    {
        try
        {
            var levels = new List<float>();
            // A null responses array counts as empty; null responses, missing sfx and empty or
            // null first clips are skipped.
            foreach (var response in action.responses ?? Array.Empty<Action_AskBingBong.BingBongResponse>())
            {
                var clips = response?.sfx?.clips;
                if (clips != null && clips.Length > 0 && clips[0] != null)
                    levels.AddRange(Levels(clips[0]));
            }
            float loud = Loud(levels);
            Plugin.Verbose($"Bing Bong's mouth: the game's lines are loud at {loud:0.000}, mouth opens up to {MouthWidest(action)}.");
            return loud;
        }
        catch (Exception e)
        {
            Plugin.Verbose("Bing Bong's mouth: the game's lines could not be read (" + e.Message + ").");
            return 0f;
        }
    }

    /// <summary>
    /// This is used only for the log line and searches the same two places that Attach does.
    /// </summary>
    private static string MouthWidest(Action_AskBingBong action)
    {
        var mouth = action.GetComponentInChildren<BingBongMouth>(true)
            ?? action.transform.root.GetComponentInChildren<BingBongMouth>(true);
        if (mouth == null) return "? (no mouth)";
        return $"{mouth.maxMouthOpen:0.00} ('{mouth.animValue}')";
    }

    private static Vector3 ByScout(Character scout, Camera camera)
    {
        // For the local scout with a camera, the subtitles sit at a fixed point in camera space, a
        // little below centre and 0.9 ahead; anyone else gets a point 0.45 above the scout's head.
        if (!scout.IsLocal || camera == null) return scout.Head + Vector3.up * 0.45f;
        return camera.transform.TransformPoint(OnScreen);
    }

    private void Restart(IEnumerator routine)
    {
        Stop();
        // Stop runs first, so at most one routine and one voice are running on this object at a
        // time.
        _routine = StartCoroutine(routine);
    }

    private void Stop()
    {
        // A coroutine stopped part-way skips the rest of its body, so the handle is cleared and
        // the voice stopped here.
        if (_routine != null) StopCoroutine(_routine);
        _routine = null;
        StopVoice();
    }

    private IEnumerator DotsRoutine(string text, float delay)
    {
        if (delay > 0f) yield return new WaitForSeconds(delay);
        // Trailing dots and ellipses are trimmed so the animated dots do not add to the text's
        // own.
        string stem = text.TrimEnd('…', '.');
        float t = 0f;
        while (true)
        {
            t += Time.deltaTime;
            // The cast binds before %, so the count cycles 1, 2, 3 every 0.4 s: at t = 0.5,
            // (int)1.25 = 1, giving 2 dots. The loop only ends through Stop.
            int dots = 1 + (int)(t * 2.5f) % 3;
            Show(stem + new string('.', dots), 1f);
            yield return null;
        }
    }

    private IEnumerator SayRoutine(List<string> pieces, AudioClip voice)
    {
        // With a clip, the voice starts before the first piece is shown and its length is shared
        // among the pieces; without one, each piece gets a reading time.
        var durations = voice != null ? VoiceDurations(pieces, PlayVoice(voice)) : ReadingDurations(pieces);
        for (int i = 0; i < pieces.Count; i++)
        {
            string wrapped = Wrap(pieces[i]);
            // Only the last piece gets the linger time, and only when there is a voice. For
            // example, pieces of 2 s and 1 s show for 2 s and 1.6 s.
            float duration = durations[i] + (i == pieces.Count - 1 && voice != null ? LingerSeconds : 0f);
            float t = 0f;
            while (t < duration)
            {
                t += Time.deltaTime;
                // Each piece fades in over 1/8 s.
                Show(wrapped, Mathf.Clamp01(t * 8f));
                yield return null;
            }
        }
        // The routine ends itself here rather than through Stop, so it clears its own handle; the
        // voice is not stopped here.
        Hide();
        _clip = null;
        _routine = null;
    }

    private float PlayVoice(AudioClip voice)
    {
        float pitch = Plugin.VoicePitch.Value;
        _voice.Stop();
        _voice.pitch = pitch;
        _voice.clip = voice;
        _voice.Play();
        _clip = voice;
        _mouthCurve = MouthCurve(voice);
        // Pitch also changes playback speed, so the time it takes is the length divided by pitch,
        // with pitch floored at 0.1 for the division. A 4 s clip at pitch 1.25 lasts 3.2 s.
        return voice.length / Mathf.Max(0.1f, pitch);
    }

    private void StopVoice()
    {
        _voice.Stop();
        _clip = null;
        _mouthCurve = null;
    }

    private static float[] VoiceDurations(List<string> pieces, float total)
    {
        // Letters counts at least 1, so a list of empty pieces never divides by zero.
        float letters = Mathf.Max(1, pieces.Sum(p => p.Length));
        // Each piece gets a share of the total by letter count, but at least 0.8 s, so the sum can
        // exceed the voice length. A total of 6 s over pieces of 30 and 10 letters gives 4.5 s and
        // 1.5 s.
        return pieces.Select(p => Mathf.Max(0.8f, total * p.Length / letters)).ToArray();
    }

    /// <summary>
    /// Reading time is 1.4 s plus 0.06 s per character, clamped to 2.2–7.5 s. 20 characters give
    /// 2.6 s, 5 give 2.2 s and 120 give 7.5 s.
    /// </summary>
    private static float[] ReadingDurations(List<string> pieces) =>
        pieces.Select(p => Mathf.Clamp(1.4f + p.Length * 0.06f, 2.2f, 7.5f)).ToArray();

    private void Show(string text, float alpha)
    {
        _text = text;
        _alpha = alpha;
        _shown = true;
    }

    private void Hide()
    {
        _shown = false;
        if (_subtitles != null) _subtitles.gameObject.SetActive(false);
    }

    private static string WrapSigns(string piece, int width)
    {
        var text = new StringBuilder();
        int column = 0;
        foreach (char sign in piece)
        {
            // A new line starts once width signs are on the line, but never before a space or one
            // of these closing punctuation marks, so those stay at the end of the line and a line
            // can run past width.
            if (column >= width && sign != ' ' && !"、。，！？」』）".Contains(sign))
            {
                text.Append('\n');
                column = 0;
            }
            // Spaces at the start of a line are dropped.
            if (column != 0 || sign != ' ')
            {
                text.Append(sign);
                column++;
            }
        }
        return text.ToString();
    }

    private static string Wrap(string piece)
    {
        // Text written without spaces wraps by sign count at 17; it never reaches the word wrap
        // below.
        if (SpeechLanguage.WritesWithoutSpaces(piece)) return WrapSigns(piece, 17);
        if (piece.Length <= LineChars) return piece;
        var text = new StringBuilder();
        int column = 0;
        foreach (var word in piece.Split(' '))
        {
            // Wrapping happens at word boundaries. With 34 columns, a line holding 30 characters
            // followed by a 5-letter word gives 30 + 1 + 5 = 36 > 34, so the word starts a new
            // line. A single word longer than the limit stays whole on its own line.
            if (column > 0 && column + 1 + word.Length > LineChars)
            {
                text.Append('\n');
                column = 0;
            }
            else if (column > 0)
            {
                text.Append(' ');
                column++;
            }
            text.Append(word);
            column += word.Length;
        }
        return text.ToString();
    }

    private void LogLayoutOnce(TMPro.TextMeshPro subtitles)
    {
        // This logs once per speech object, and only while verbose logging is on.
        if (_loggedLayout || !Plugin.VerboseLogging.Value) return;
        _loggedLayout = true;
        Plugin.Log.LogInfo($"Bing Bong subtitles: size {subtitles.rectTransform.sizeDelta}, font {subtitles.fontSize}, "
            + $"wrapping {subtitles.textWrappingMode}, overflow {subtitles.overflowMode}, autosize {subtitles.enableAutoSizing}; "
            + "mouth " + (_mouth != null ? "found" : "missing"));
    }
}

/// <summary>
/// Watches every Bing Bong in the scene and notes in his journal when he is picked
/// up, put away, gets wet, or falls a long way after being let go.
/// </summary>
internal sealed class BingBongWatcher : MonoBehaviour
{
    /// <summary>How often the items are looked for, scene-wide.</summary>
    private const float Interval = 0.5f;
    /// <summary>How far something must fall, in the game's metres, to be worth a line.</summary>
    private const float NotableFallMeters = 8f;

    /// <summary>
    /// Tracking state for one item, kept between polls in s_states under the item's Guid.
    /// </summary>
    private sealed class State
    {
        public Character Holder;
        /// <summary>When the held item was last seen in a scan (a gap between polls
        /// is a pocket or a backpack).</summary>
        public float LastSeen;
        public bool Pocketed;
        /// <summary>Where a thrown or dropped item left the scout's hand, and who
        /// dropped it, until it stops moving on the ground; null otherwise.</summary>
        public float? ReleaseY;
        public Character ReleasedBy;
        /// <summary>
        /// LowestY is the lowest height seen since release, in game units; the fall is measured
        /// from ReleaseY down to it.
        /// </summary>
        public float LowestY;
        public float LastY;
        /// <summary>
        /// StillPolls counts consecutive polls in which the height moved by less than 0.05; two of
        /// them end the fall.
        /// </summary>
        public int StillPolls;
        public bool InWater;
        /// <summary>
        /// DrySince starts at negative infinity, so the first time in water always counts as a new
        /// dip.
        /// </summary>
        public float DrySince = float.NegativeInfinity;
    }

    /// <summary>
    /// The dictionary is static, so states outlive any watcher component until Clear is called.
    /// </summary>
    private static readonly Dictionary<Guid, State> s_states = new();

    /// <summary>
    /// Called by the drop patches. It resets the fall measurement so the following polls track the
    /// fall from y; an empty Guid is ignored.
    /// </summary>
    public static void NoteReleased(Guid id, float y, Character by)
    {
        if (id == Guid.Empty) return;
        var state = Get(id);
        state.Holder = null;
        state.Pocketed = false;
        state.ReleaseY = y;
        state.ReleasedBy = by;
        state.LowestY = y;
        state.LastY = y;
        state.StillPolls = 0;
    }

    /// <summary>True once it has come to rest.</summary>
    public static bool HasLanded(Guid id) =>
        !s_states.TryGetValue(id, out var state) || state.ReleaseY == null || state.InWater
            || state.Holder != null;

    public static void Clear()
    {
        // Clear forgets all items and forces the water zones to be looked up again on the next
        // check.
        s_states.Clear();
        s_waterZones = Array.Empty<WaterZone>();
        s_waterZonesAt = float.NegativeInfinity;
    }

    private static State Get(Guid id)
    {
        if (!s_states.TryGetValue(id, out var state))
        {
            // A new state starts with LastSeen set to now, so the pocket timer counts from the
            // first sighting.
            state = new State { LastSeen = Time.time };
            s_states[id] = state;
        }
        return state;
    }

    private float _nextPoll;

    private void Update()
    {
        // Polls run at most every 0.5 s, and a failed poll is logged, so the watcher keeps
        // running.
        if (Time.time < _nextPoll) return;
        _nextPoll = Time.time + Interval;

        try { Poll(); }
        catch (Exception e) { Plugin.Verbose("Bing Bong watcher failed: " + e.Message); }
    }

    private static void Poll()
    {
        float now = Time.time;
        var seen = new HashSet<Guid>();
        foreach (var action in FindObjectsByType<Action_AskBingBong>(FindObjectsSortMode.None))
        {
            var item = action.item;
            var id = JournalPatches.IdOf(item);
            // Several action components can share one item Guid; only the first one found in each
            // poll is handled.
            if (id == Guid.Empty || !seen.Add(id)) continue; // second copy of the same item
            // On an item's first sighting, its holder is only recorded, so no pickup is logged for
            // an item that was already held when first seen.
            var wasTracked = s_states.ContainsKey(id);
            var state = Get(id);

            var holder = item.holderCharacter;
            var position = item.transform.position;
            // Any change to a non-null holder logs a pickup, passes between scouts included, and
            // ends any fall being measured.
            if (holder != null && state.Holder != holder && wasTracked)
            {
                BingBongJournal.Add(id, JournalEvent.PickedUp, Game.ScoutNames.Of(holder), 0, "", holder);
                FinishFall(id, state);
            }

            state.Holder = holder;
            // Being seen again undoes Pocketed, so a later disappearance can be noted again.
            state.Pocketed = false;
            state.LastSeen = now;

            TrackWater(id, state, holder, position);
            // The fall is tracked only while nobody holds the item and a release is pending.
            if (holder == null && state.ReleaseY != null) TrackFall(id, state, position.y);
        }

        // Held but no longer in the scene for a while: put away in a pocket or a backpack.
        foreach (var (id, state) in s_states)
        {
            if (seen.Contains(id) || state.Holder == null || state.Pocketed) continue;
            // A held item unseen for more than 1.5 s, three poll intervals, counts as put away;
            // this is logged once until the item shows up again.
            if (now - state.LastSeen > 1.5f)
            {
                BingBongJournal.Add(id, JournalEvent.Pocketed, Game.ScoutNames.Of(state.Holder), 0, "", state.Holder);
                state.Pocketed = true;
            }
        }
    }

    /// <summary>How long it stays dry before a re-entry counts as dipping it again
    /// rather than the same going in and out.</summary>
    private const float DrySecondsBeforeNewDip = 10f;
    /// <summary>How far around the item the water layer is checked.</summary>
    private const float WaterTouchRadius = 0.6f;
    /// <summary>How often the map's water volumes are looked up again.</summary>
    private const float WaterZoneRefreshSeconds = 5f;
    /// <summary>
    /// The mask is looked up lazily; 0 means it has not been found, so the lookup is tried again on
    /// every call.
    /// </summary>
    private static int s_waterMask;

    /// <summary>
    /// Notes Bing Bong going into water - the item itself, or the scout holding him -
    /// once per dip; a dip also ends any fall being measured.
    /// </summary>
    private static void TrackWater(Guid id, State state, Character holder, Vector3 position)
    {
        // The item is wet if it touches water itself, or if its holder is reported to be in water.
        bool water = IsInWater(position) || (holder != null && holder.data != null && holder.data.isInWater);
        if (water && !state.InWater)
        {
            float now = Time.time;
            // A re-entry within 10 s of leaving water continues the same dip and logs nothing.
            // Leaving at 20 s and re-entering at 25 s is the same dip; re-entering at 31 s is a
            // new one.
            bool newDip = now - state.DrySince >= DrySecondsBeforeNewDip;
            if (newDip)
            {
                // The water point can lower LowestY, so a fall that ends in water is measured down
                // to where the item met it.
                state.LowestY = Mathf.Min(state.LowestY, position.y);
                // Going into the water can be where the fall ended.
                FinishFall(id, state);
                // The scout named is the holder, or otherwise whoever let the item go; the number
                // passed is 1 when held and 0 when loose.
                var scout = holder != null ? holder : state.ReleasedBy;
                BingBongJournal.Add(id, JournalEvent.Wet,
                    scout != null ? Game.ScoutNames.Of(scout) : "", holder != null ? 1 : 0, "",
                    scout);
            }
        }
        else if (!water && state.InWater)
        {
            // Leaving the water starts the dry timer that decides whether the next entry is a new
            // dip.
            state.DrySince = Time.time;
        }
        state.InWater = water;
    }

    /// <summary>
    /// Whether a point touches water: anything on the water layer nearby, or inside
    /// one of the map's water volumes.
    /// </summary>
    private static bool IsInWater(Vector3 position)
    {
        if (s_waterMask == 0) s_waterMask = LayerMask.GetMask("Water");
        // Trigger colliders count as well, since QueryTriggerInteraction.Collide includes them.
        if (s_waterMask != 0
            && Physics.CheckSphere(position, WaterTouchRadius, s_waterMask,
                QueryTriggerInteraction.Collide))
        {
            return true;
        }
        // Fall back to the map's own water volumes, looked up again now and then.
        if (Time.time - s_waterZonesAt > WaterZoneRefreshSeconds)
        {
            // The zone list is scanned again at most every 5 s, and the count is logged only when
            // it changes.
            int wasZones = s_waterZones.Length;
            s_waterZones = UnityEngine.Object.FindObjectsByType<WaterZone>(FindObjectsSortMode.None);
            s_waterZonesAt = Time.time;
            if (s_waterZones.Length != wasZones)
                Plugin.Verbose($"Water zones on this map: {s_waterZones.Length}");
        }
        foreach (var zone in s_waterZones)
        {
            // Destroyed or disabled zones are skipped.
            if (zone != null && zone.isActiveAndEnabled && zone.zoneBounds.Contains(position))
                return true;
        }
        return false;
    }

    private static WaterZone[] s_waterZones = Array.Empty<WaterZone>();
    private static float s_waterZonesAt = float.NegativeInfinity;

    private static void TrackFall(Guid id, State state, float y)
    {
        state.LowestY = Mathf.Min(state.LowestY, y);
        // Example: heights of 10.00, 9.98 and 9.97 give still counts of 1 and then 2, which ends
        // the fall.
        state.StillPolls = Mathf.Abs(y - state.LastY) < 0.05f ? state.StillPolls + 1 : 0;
        state.LastY = y;
        if (state.StillPolls >= 2) FinishFall(id, state);
    }

    private static void FinishFall(Guid id, State state)
    {
        // Clearing ReleaseY right after reading it means each release reports a fall at most once,
        // whether it ends by landing, pickup or water.
        if (state.ReleaseY == null) return;
        // The drop is converted to metres with the game's factor, and only drops of at least 8 m
        // are logged, rounded to whole metres.
        float meters = (state.ReleaseY.Value - state.LowestY) * CharacterStats.unitsToMeters;
        state.ReleaseY = null;
        if (meters >= NotableFallMeters)
            BingBongJournal.Add(id, JournalEvent.Fell, "", Mathf.RoundToInt(meters), "", state.ReleasedBy);
    }
}

/// <summary>
/// Harmony hooks on the game's cooking and item-dropping RPCs that record Bing Bong events. Each
/// body is wrapped in a try, so a failure is logged rather than thrown into the game's code.
/// </summary>
[HarmonyLib.HarmonyPatch]
internal static class JournalPatches
{
    /// <summary>
    /// Guid.Empty stands for no item, and both the watcher and NoteReleased skip it.
    /// </summary>
    public static Guid IdOf(Item item) =>
        item != null && item.data != null ? item.data.guid : Guid.Empty;

    /// <summary>
    /// An item counts as Bing Bong when it carries the ask-Bing-Bong action component.
    /// </summary>
    public static bool IsBingBong(Item item) =>
        item != null && item.GetComponent<Action_AskBingBong>() != null;

    /// <summary>
    /// Notes Bing Bong starting to smoke, being taken off the fire, cooking through
    /// or exploding.
    /// </summary>
    [HarmonyLib.HarmonyPostfix]
    [HarmonyLib.HarmonyPatch(typeof(ItemCooking), "SyncCookingStateRPC")]
    private static void AfterCookingState(ItemCooking __instance,
        ItemCooking.NetworkedCooking newState)
    {
        // As a postfix, this runs after the game's handler for the new cooking state; states not
        // listed below log nothing.
        try
        {
            var item = __instance.item;
            if (!IsBingBong(item)) return;
            var holder = item.holderCharacter;
            // The name is empty when nobody holds the item.
            var name = holder != null ? Game.ScoutNames.Of(holder) : "";
            switch (newState)
            {
                case ItemCooking.NetworkedCooking.Smoking:
                    BingBongJournal.Add(IdOf(item), JournalEvent.Smoking, name, 0, "", holder);
                    break;
                case ItemCooking.NetworkedCooking.Stopped:
                    BingBongJournal.Add(IdOf(item), JournalEvent.TakenOffFire, name, 0, "",
                        holder);
                    break;
                case ItemCooking.NetworkedCooking.Cooked:
                    // Only the cooked event passes the item's name, read at the moment the state
                    // arrives.
                    BingBongJournal.Add(IdOf(item), JournalEvent.Cooked, name, 0,
                        item.GetItemName(null), holder);
                    break;
                case ItemCooking.NetworkedCooking.Exploded:
                    BingBongJournal.Add(IdOf(item), JournalEvent.Exploded, name, 0, "", holder);
                    break;
            }
        }
        catch (Exception e) { Plugin.Verbose("Journal (cooking) failed: " + e.Message); }
    }

    /// <summary>
    /// DropItemRpc is where a held item is let go - thrown or set down. A throw
    /// charge above a tenth counts as a throw.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(CharacterItems), "DropItemRpc")]
    private static void BeforeDrop(CharacterItems __instance, float throwCharge,
        ItemInstanceData itemInstanceData)
    {
        try
        {
            var who = __instance.character;
            // As a prefix, this reads the scout's current item before the game's drop code runs.
            var held = who != null && who.data != null ? who.data.currentItem : null;
            if (!IsBingBong(held)) return;
            // The Guid sent with the RPC is preferred, falling back to the held item's own.
            var id = itemInstanceData != null ? itemInstanceData.guid : IdOf(held);
            var name = Game.ScoutNames.Of(who);
            // Example: a charge of 0.65 logs a throw with 65; 0.1 or less logs a plain drop.
            if (throwCharge > 0.1f)
                BingBongJournal.Add(id, JournalEvent.Thrown, name,
                    Mathf.RoundToInt(throwCharge * 100f), "", who);
            else BingBongJournal.Add(id, JournalEvent.Dropped, name, 0, "", who);
            // The point it left the hand, in the game's own units, where the
            // watcher measures the fall from.
            BingBongWatcher.NoteReleased(id, held.transform.position.y, who);
        }
        catch (Exception e) { Plugin.Verbose("Journal (drop) failed: " + e.Message); }
    }

    /// <summary>
    /// Pockets and backpacks lose their item to DropItemFromSlotRPC instead.
    /// </summary>
    [HarmonyLib.HarmonyPrefix]
    [HarmonyLib.HarmonyPatch(typeof(CharacterItems), "DropItemFromSlotRPC")]
    private static void BeforeDropFromSlot(CharacterItems __instance, byte slotID)
    {
        try
        {
            var who = __instance.character;
            // The slot is read before the game's own handler runs; empty slots and slots not
            // holding Bing Bong are ignored.
            var slot = who != null && who.player != null ? who.player.GetItemSlot(slotID) : null;
            if (slot == null || slot.IsEmpty() || !IsBingBong(slot.prefab)) return;
            var id = slot.data != null ? slot.data.guid : Guid.Empty;
            BingBongJournal.Add(id, JournalEvent.FellOut, Game.ScoutNames.Of(who), 0, "", who);
            // The fall is measured from the scout's centre height, because the item was in a slot
            // rather than in the hand.
            BingBongWatcher.NoteReleased(id, who.Center.y, who);
        }
        catch (Exception e) { Plugin.Verbose("Journal (slot drop) failed: " + e.Message); }
    }
}
