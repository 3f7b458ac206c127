/*
 * Reads and writes WAV files held as byte arrays. Parse walks the RIFF chunks after the 12-byte
 * header, keeps the fields of the "fmt " chunk, and at the first "data" chunk passes its bytes to
 * Decode, which yields floats for VoiceAudio. Encode writes a fixed 44-byte header for mono 16-bit
 * PCM, followed by the samples.
 */
using System;
using System.Text;

namespace BingBongAI.Voice
{
    internal sealed record VoiceInfo(
        string Id,
        string Name,
        string Language,
        string Gender,
        bool Library = false);

    internal static class Wav
    {
        private const ushort FormatPcm = 1;
        private const ushort FormatFloat = 3;
        private const ushort FormatExtensible = 0xFFFE;

        public static VoiceAudio Parse(byte[] data)
        {
            if (data.Length < 12 || Ascii(data, 0) != "RIFF" || Ascii(data, 8) != "WAVE")
            {
                throw new FormatException("Not a WAV file.");
            }

            ushort format = 0;
            ushort channels = 0;
            ushort bits = 0;
            int rate = 0;
            int position = 12;
            while (position + 8 <= data.Length)
            {
                string id = Ascii(data, position);
                uint size = BitConverter.ToUInt32(data, position + 4);
                int start = position + 8;

                if (id == "fmt ")
                {
                    format = BitConverter.ToUInt16(data, start);
                    channels = BitConverter.ToUInt16(data, start + 2);
                    rate = BitConverter.ToInt32(data, start + 4);
                    bits = BitConverter.ToUInt16(data, start + 14);
                    // In the extensible layout, the real format code sits in the first two bytes
                    // of the subformat field, 24 bytes into the chunk.
                    if (format == FormatExtensible && size >= 26)
                    {
                        format = BitConverter.ToUInt16(data, start + 24);
                    }
                }
                else if (id == "data")
                {
                    // A declared size of 0, or one running past the array, is read as "up to the
                    // end of the array".
                    int length = size == 0 || size > (uint)(data.Length - start) ? data.Length - start : (int)size;
                    // These fields stay zero until a "fmt " chunk has been read, so a "data" chunk
                    // that comes before it is rejected.
                    if (channels == 0 || rate <= 0 || bits == 0)
                    {
                        throw new FormatException("WAV data comes before its format.");
                    }
                    return new VoiceAudio(Decode(data, start, length, format, bits), channels, rate);
                }

                // Chunks are padded to even length, so a size of 5 advances 6 bytes. The step is
                // capped at the bytes left, so a huge size ends the loop instead of overflowing.
                position = start + (int)Math.Min(size + (size & 1), (uint)(data.Length - start));
            }
            throw new FormatException("The WAV file has no audio data.");
        }

        public static byte[] Encode(short[] samples, int sampleRate)
        {
            int bytes = samples.Length * 2;
            byte[] file = new byte[44 + bytes];
            void Put(int at, string text) { Encoding.ASCII.GetBytes(text, 0, 4, file, at); }
            void Put32(int at, int value) { BitConverter.GetBytes(value).CopyTo(file, at); }
            void Put16(int at, short value) { BitConverter.GetBytes(value).CopyTo(file, at); }

            Put(0, "RIFF");
            // The RIFF size counts everything after its first 8 bytes: the 36 remaining header
            // bytes plus the data.
            Put32(4, 36 + bytes);
            Put(8, "WAVE");
            Put(12, "fmt ");
            Put32(16, 16);
            Put16(20, (short)FormatPcm);
            Put16(22, 1);
            Put32(24, sampleRate);
            // The byte rate for one channel of 2-byte samples is the rate times 2, so 16000 Hz
            // gives 32000.
            Put32(28, sampleRate * 2);
            Put16(32, 2);
            Put16(34, 16);
            Put(36, "data");
            Put32(40, bytes);
            // Copies the shorts' raw memory, so the byte order follows the machine, as
            // BitConverter does.
            Buffer.BlockCopy(samples, 0, file, 44, bytes);
            return file;
        }

        private static float[] Decode(byte[] data, int start, int length, ushort format, ushort bits)
        {
            int bytesPerSample = bits / 8;
            // Leftover bytes that don't fill a whole sample are dropped: 7 bytes at 16 bits give 3
            // samples.
            int count = length / bytesPerSample;
            float[] samples = new float[count];
            for (int i = 0; i < count; i++)
            {
                int at = start + i * bytesPerSample;
                // 8-bit samples are unsigned and centred on 128. For 24-bit, the sbyte cast
                // sign-extends the top byte, so bytes 00 00 80 give -8388608, which is -1.0.
                samples[i] = (format, bits) switch
                {
                    (FormatPcm, 8) => (data[at] - 128) / 128f,
                    (FormatPcm, 16) => BitConverter.ToInt16(data, at) / 32768f,
                    (FormatPcm, 24) => (data[at] | data[at + 1] << 8 | (sbyte)data[at + 2] << 16) / 8388608f,
                    (FormatPcm, 32) => BitConverter.ToInt32(data, at) / 2147483648f,
                    (FormatFloat, 32) => BitConverter.ToSingle(data, at),
                    _ => throw new FormatException($"Unsupported WAV format {format}, {bits} bit.")
                };
            }
            return samples;
        }

        /// <summary>
        /// Returns an empty string when fewer than 4 bytes remain, so every tag comparison simply
        /// fails.
        /// </summary>
        private static string Ascii(byte[] data, int offset) =>
            offset + 4 > data.Length ? "" : Encoding.ASCII.GetString(data, offset, 4);
    }
}
