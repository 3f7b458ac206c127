using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace BingBongVoice {

    /// <summary>
    /// espeak-ng, for turning text into phonemes
    /// </summary>
    internal static class Espeak {

        // synchronous output, so espeak plays no audio of its own
        const int AudioOutputSynchronous = 2;

        // char* text, with the code page taken from the text
        const int CharsAuto = 0;

        // phonemes as IPA
        const int PhonemesIpa = 2;

        // the terminator eSpeak reports when a clause ends before the sentence does
        const int TypeClause = 0x040000;

        // the terminator eSpeak reports when a sentence has ended
        const int TypeSentence = 0x080000;

        // the terminators a clause may end with, marks included
        const int Period = 0x80028;
        const int Comma = 0x41014;
        const int Question = 0x82028;
        const int Exclamation = 0x8302D;
        const int Colon = 0x4001E;
        const int Semicolon = 0x4101E;

        static readonly object s_lock = new object();

        static bool s_ready;

        [DllImport("espeak-ng.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int espeak_Initialize(int output, int bufferLength, [MarshalAs(UnmanagedType.LPStr)] string path, int options);

        [DllImport("espeak-ng.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern int espeak_SetVoiceByName([MarshalAs(UnmanagedType.LPStr)] string name);

        [DllImport("espeak-ng.dll", CallingConvention = CallingConvention.Cdecl)]
        static extern IntPtr espeak_TextToPhonemesWithTerminator(ref IntPtr text, int textMode, int phonemeMode, out int terminator);

        /// <summary>
        /// Starts espeak-ng, once
        /// </summary>
        public static void Initialize() {
            // The lock keeps two threads from both starting espeak; once ready, later calls return
            // at once.
            lock (s_lock) {
                if (s_ready) {
                    return;
                }
                String folder = AppDomain.CurrentDomain.BaseDirectory;
                if (!Directory.Exists(Path.Combine(folder, "espeak-ng-data"))) {
                    throw new InvalidOperationException("espeak-ng-data is missing next to " + Path.Combine(folder, "BingBongVoice.exe") + ".");
                }

                // espeak looks for its data next to the current folder and not next to itself
                Environment.CurrentDirectory = folder;
                // A negative result means espeak failed; s_ready then stays false, so a later call
                // tries again.
                if (espeak_Initialize(AudioOutputSynchronous, 0, ".", 0) < 0) {
                    throw new InvalidOperationException("espeak-ng did not start.");
                }
                s_ready = true;
            }
        }

        /// <summary>
        /// The clauses a text is made of, each as its phonemes, the mark it ended with,
        /// and whether it ended its sentence too; the phonemes use no separators
        /// </summary>
        public static List<(String Phonemes, String Mark, Boolean EndsSentence)> Clauses(String voice, String text) {
            List<(String Phonemes, String Mark, Boolean EndsSentence)> clauses = new List<(String Phonemes, String Mark, Boolean EndsSentence)>();

            // the text has to stay alive while espeak walks through it
            Byte[] bytes = Encoding.UTF8.GetBytes(text + "\0");
            // Unmanaged memory does not move, so the pointer espeak advances stays valid until the
            // finally frees it.
            IntPtr native = Marshal.AllocHGlobal(bytes.Length);
            try {
                Marshal.Copy(bytes, 0, native, bytes.Length);
                // The voice setting is global to espeak, so setting it and walking the text share
                // one lock with other callers.
                lock (s_lock) {
                if (espeak_SetVoiceByName(voice) != 0) {
                    throw new InvalidOperationException("espeak-ng has no voice \"" + voice + "\".");
                }

                // each call does one clause and moves the pointer along
                IntPtr remaining = native;
                // espeak sets the pointer to zero once the text is used up, which is what ends the
                // loop.
                while (remaining != IntPtr.Zero) {
                    IntPtr phonemes = espeak_TextToPhonemesWithTerminator(ref remaining, CharsAuto, PhonemesIpa, out int terminator);
                    // The upper bits carry flags beyond the terminator type; masking to twenty
                    // bits leaves the type and the mark so the comparisons below can match
                    // exactly.
                    terminator &= 0xFFFFF;
                    String mark = (terminator == Period) ? "."
                        : (terminator == Question) ? "?"
                        : (terminator == Exclamation) ? "!"
                        : (terminator == Comma) ? ","
                        : (terminator == Colon) ? ":"
                        : (terminator == Semicolon) ? ";"
                        : "";
                    // A clause counts as ending its sentence only when the sentence bit is set, as
                    // with a period but not a comma.
                    clauses.Add((Utf8(phonemes), mark, (terminator & TypeSentence) == TypeSentence));
                }
                }
            } finally {
                Marshal.FreeHGlobal(native);
            }
            return clauses;
        }

        /// <summary>
        /// Reads a zero-terminated UTF-8 string the engine keeps
        /// </summary>
        static String Utf8(IntPtr text) {
            // A null pointer from espeak reads as an empty clause rather than failing.
            if (text == IntPtr.Zero) {
                return "";
            }
            Int32 length = 0;
            // Scans to the terminating zero byte so the UTF-8 bytes are decoded whole, not byte by
            // byte as characters.
            while (Marshal.ReadByte(text, length) != 0) {
                length++;
            }
            Byte[] bytes = new Byte[length];
            Marshal.Copy(text, bytes, 0, length);
            return Encoding.UTF8.GetString(bytes);
        }
    }
}
