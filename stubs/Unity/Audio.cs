// Stand-in for Unity's AudioModule: AudioClip holds float samples (interleaved by channel); AudioSource keeps
// its settings and "plays" its clip on game time (isPlaying / time follow Time.time; there is no speaker here:
// UnityHost.AudioPlayed tells the host what was started, so it can save it); Microphone lists no devices.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    public enum AudioType { UNKNOWN = 0, ACC = 1, AIFF = 2, IT = 10, MOD = 12, MPEG = 13, OGGVORBIS = 14, S3M = 17, WAV = 20, XM = 21, XMA = 22, VAG = 23, AUDIOQUEUE = 24 }

    public enum AudioRolloffMode { Logarithmic, Linear, Custom }

    public enum AudioSourceCurveType { CustomRolloff, SpatialBlend, ReverbZoneMix, Spread }

    public sealed class AudioClip : Object
    {
        float[] _data;
        public int samples { get; private set; }
        public int channels { get; private set; }
        public int frequency { get; private set; }
        public float length => frequency > 0 ? (float)samples / frequency : 0f;

        // An empty clip of lengthSamples frames; `stream` makes no difference here.
        public static AudioClip Create(string name, int lengthSamples, int channels, int frequency, bool stream)
            => new AudioClip { name = name, samples = lengthSamples, channels = channels, frequency = frequency, _data = new float[lengthSamples * channels] };

        // Copies samples out from frame offsetSamples (wrapping round as Unity does for looping reads).
        public bool GetData(float[] data, int offsetSamples)
        {
            if (data is null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) data[i] = _data[(start + i) % _data.Length];
            return true;
        }

        public bool SetData(float[] data, int offsetSamples)
        {
            if (data is null || _data.Length == 0) return false;
            int start = offsetSamples * channels;
            for (int i = 0; i < data.Length; i++) _data[(start + i) % _data.Length] = data[i];
            return true;
        }
    }

    public class AudioSource : Behaviour
    {
        float _startedAt;
        bool _playing;
        readonly Dictionary<AudioSourceCurveType, AnimationCurve> _curves = new Dictionary<AudioSourceCurveType, AnimationCurve>();

        public AudioClip clip { get; set; }
        public bool playOnAwake { get; set; } = true;
        public float volume { get; set; } = 1f;
        public float pitch { get; set; } = 1f;
        public float spatialBlend { get; set; }
        public float spread { get; set; }
        public float dopplerLevel { get; set; } = 1f;
        public float reverbZoneMix { get; set; } = 1f;
        public int priority { get; set; } = 128;
        public float minDistance { get; set; } = 1f;
        public float maxDistance { get; set; } = 500f;
        public AudioRolloffMode rolloffMode { get; set; }
        public Audio.AudioMixerGroup outputAudioMixerGroup { get; set; }

        public void SetCustomCurve(AudioSourceCurveType type, AnimationCurve curve) => _curves[type] = curve;
        public AnimationCurve GetCustomCurve(AudioSourceCurveType type) => _curves.TryGetValue(type, out var c) ? c : null;

        float Elapsed => (Time.time - _startedAt) * Math.Abs(pitch);

        public bool isPlaying => _playing && clip != null && isActiveAndEnabled && Elapsed < clip.length;

        // Playback position in seconds.
        public float time => !_playing || clip == null ? 0f : Math.Min(Elapsed, clip.length);

        public void Play()
        {
            _playing = true;
            _startedAt = Time.time;
            if (clip != null) UnityHost.OnAudioPlayed(this, clip);
        }

        public void Stop()
        {
            _playing = false;
        }
    }

    public sealed class AudioLowPassFilter : Behaviour
    {
        public float cutoffFrequency { get; set; } = 5000f;
    }

    public sealed class Microphone
    {
        // No capture device is reachable through this stand-in (the plug-in records through winmm).
        public static string[] devices => new string[0];
    }
}

namespace UnityEngine.Audio
{
    public class AudioMixerGroup : Object { }
}
