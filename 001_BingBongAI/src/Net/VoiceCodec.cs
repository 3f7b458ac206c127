/*
 * Compresses mono float audio into a compact byte clip and back, calling the native Opus library
 * through P/Invoke. Encode first moves the samples to a rate Opus accepts (OpusRate, then
 * Resample), then writes a one-byte rate header followed by length-prefixed packets of 20 ms
 * frames. Decode reads that same layout back and stops at the first packet that does not fit. Each
 * call allocates its own unmanaged encoder or decoder state and frees it in a finally block, so no
 * native state is shared between calls. Multi-channel input needs ToMono first, because Encode
 * tells Opus there is one channel.
 */
using System;
using System.Runtime.InteropServices;
using UnityEngine;

namespace BingBongAI.Net;

/// Mono voice clips compressed with Opus for sending between players.
internal static class VoiceCodec
{
    /// 2048 = OPUS_APPLICATION_VOIP (speech tuning).
    private const int ApplicationVoip = 2048;
    /// 4002 = OPUS_SET_BITRATE_REQUEST.
    private const int SetBitrateRequest = 4002;
    /// The largest packet Opus produces.
    private const int MaxPacketBytes = 1275;

    // The sample rates Opus supports.
    private static readonly int[] s_rates = { 8000, 12000, 16000, 24000, 48000 };

    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_encoder_get_size(int channels);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_encoder_init(IntPtr st, int fs, int channels, int application);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_encoder_ctl(IntPtr st, int request, int value);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_encode_float(IntPtr st, float[] pcm, int frameSize, byte[] data, int maxDataBytes);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_decoder_get_size(int channels);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_decoder_init(IntPtr st, int fs, int channels);
    [DllImport("opus_egpv", CallingConvention = CallingConvention.Cdecl)] private static extern int opus_decode_float(IntPtr st, byte[] data, int len, float[] pcm, int frameSize, int decodeFec);

    /// Maximum clip length, enforced by both encode and decode.
    public const int MaxSeconds = 60;
    /// The encoded clip: [rate_kHz][u16 packet_len, packet]... mono, in 20 ms frames.
    internal static byte[] Encode(float[] samples, int rate, int bitrate)
    {
        // Resample to the nearest rate Opus supports.
        int codecRate = OpusRate(rate);
        // For example, 22050 Hz input maps to 24000 and is stretched by Resample before it is
        // split into frames.
        if (codecRate != rate) samples = Resample(samples, rate, codecRate);
        // A 20 ms frame is a fiftieth of a second: 480 samples at 24 kHz, 960 at 48 kHz.
        int frame = codecRate / 50;
        IntPtr enc = Marshal.AllocHGlobal(opus_encoder_get_size(1));
        try
        {
            int err = opus_encoder_init(enc, codecRate, 1, ApplicationVoip);
            if (err != 0) throw new InvalidOperationException("Opus encoder: " + err);
            opus_encoder_ctl(enc, SetBitrateRequest, bitrate);
            using var stream = new System.IO.MemoryStream();
            // The rate is stored in kHz so it fits one byte; every Opus rate is a whole multiple
            // of 1000, so Decode recovers it exactly.
            stream.WriteByte((byte)(codecRate / 1000));
            var chunk = new float[frame];
            var packet = new byte[MaxPacketBytes];
            // Input beyond MaxSeconds is dropped; at 24 kHz the cap is 1,440,000 samples.
            int total = Math.Min(samples.Length, codecRate * MaxSeconds);
            for (int pos = 0; pos < total; pos += frame)
            {
                int count = Math.Min(frame, total - pos);
                Array.Copy(samples, pos, chunk, 0, count);
                // Opus encodes only whole frames, so the last partial frame is padded with zeros
                // and the decoded clip can end with up to one frame of added silence.
                if (count < frame) Array.Clear(chunk, count, frame - count);
                int n = opus_encode_float(enc, chunk, frame, packet, packet.Length);
                if (n < 0) throw new InvalidOperationException("Opus encode: " + n);
                // The packet length is written as a big-endian 16-bit value, which always holds
                // MaxPacketBytes.
                stream.WriteByte((byte)(n >> 8));
                stream.WriteByte((byte)n);
                stream.Write(packet, 0, n);
            }
            return stream.ToArray();
        }
        finally { Marshal.FreeHGlobal(enc); }
    }

    /// Decode an Opus clip (first byte = rate in kHz, any of 8/12/16/24/48). An empty buffer or an
    /// unknown rate decodes to silence; decoding stops at the first malformed packet.
    public static (float[] Samples, int Rate) Decode(byte[] data)
    {
        // Empty or unreadable input returns no samples with a 24000 rate, so callers always get a
        // usable rate.
        if (data == null || data.Length < 1) return (Array.Empty<float>(), 24000);
        int rate = data[0] * 1000;
        if (Array.IndexOf(s_rates, rate) < 0) return (Array.Empty<float>(), 24000);
        int frame = rate / 50;
        IntPtr dec = Marshal.AllocHGlobal(opus_decoder_get_size(1));
        try
        {
            int err = opus_decoder_init(dec, rate, 1);
            if (err != 0) throw new InvalidOperationException("Opus decoder: " + err);
            // The capacity guesses about 20 samples per encoded byte, never above the cap; it only
            // presizes the list.
            var samples = new System.Collections.Generic.List<float>(Math.Min(data.Length * 20, rate * MaxSeconds));
            var chunk = new float[frame];
            int i = 1, cap = rate * MaxSeconds;
            // The cap is checked before each packet, so the output can run past it by at most one
            // frame.
            while (i + 2 <= data.Length && samples.Count < cap)
            {
                int len = (data[i] << 8) | data[i + 1];
                i += 2;
                // A zero, oversized or truncated length ends decoding, and the samples decoded so
                // far are kept.
                if (len <= 0 || len > MaxPacketBytes || i + len > data.Length) break;
                var packet = new byte[len];
                Array.Copy(data, i, packet, 0, len);
                i += len;
                int n = opus_decode_float(dec, packet, len, chunk, frame, 0);
                if (n < 0) break;
                for (int k = 0; k < n; k++) samples.Add(chunk[k]);
            }
            return (samples.ToArray(), rate);
        }
        finally { Marshal.FreeHGlobal(dec); }
    }

    /// The lowest Opus rate at or above the given one, else 48 kHz.
    private static int OpusRate(int rate)
    {
        // s_rates is ascending, so the first match is the lowest fit: 44100 gives 48000, 11025
        // gives 12000.
        foreach (int r in s_rates)
            if (r >= rate) return r;
        return 48000;
    }

    /// Downmix interleaved multi-channel audio to mono (average).
    public static float[] ToMono(float[] samples, int channels)
    {
        if (channels <= 1) return samples;
        // Trailing samples that do not fill a whole group of channels are dropped.
        var mono = new float[samples.Length / channels];
        for (int i = 0; i < mono.Length; i++)
        {
            float sum = 0f;
            for (int c = 0; c < channels; c++) sum += samples[i * channels + c];
            mono[i] = sum / channels;
        }
        return mono;
    }

    /// Linear resampling.
    public static float[] Resample(float[] samples, int from, int to)
    {
        if (from == to || samples.Length == 0) return samples;
        // The long product avoids int overflow on long clips; 22050 samples from 22050 to 24000 Hz
        // give 24000.
        var output = new float[(int)((long)samples.Length * to / from)];
        // Each output sample advances the source position by from/to, and indexes are clamped to
        // the last sample, so the tail repeats it.
        double step = (double)from / to;
        for (int i = 0; i < output.Length; i++)
        {
            double src = i * step;
            int idx = (int)src;
            float frac = (float)(src - idx);
            float a = samples[Math.Min(idx, samples.Length - 1)];
            float b = samples[Math.Min(idx + 1, samples.Length - 1)];
            output[i] = a + (b - a) * frac;
        }
        return output;
    }
}
