using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;
using Microsoft.ML.OnnxRuntime;
using Microsoft.ML.OnnxRuntime.Tensors;

namespace BingBongVoice {

    /// <summary>
    /// A Piper voice, one .onnx and the .onnx.json beside it, turning text into speech
    ///
    /// The .onnx.json says how the model is made, what sample rate its audio is at, and how
    /// each phoneme is numbered; if its "audio" section does not name the rate, the sample
    /// rate is not guessed
    /// </summary>
    internal sealed class PiperVoice : IDisposable {

        // the phoneme that takes up no time at all, the start, and the end
        const String Pad = "_";
        const String Bos = "^";
        const String Eos = "$";

        readonly InferenceSession _session;

        // each phoneme becomes numbers over and over, so the numbers are worked out once
        readonly Dictionary<String, Int64[]> _ids = new Dictionary<String, Int64[]>(StringComparer.Ordinal);

        // the groups of phonemes the text may be cut into, fitted together whole or not at all
        readonly HashSet<String> _clusters = new HashSet<String>(StringComparer.Ordinal);

        // the longest group, in phonemes, so trying one does not run past it
        readonly Int32 _maxCluster;

        // the language espeak-ng speaks, like "de"
        readonly String _espeakVoice;

        // "espeak", the text, or a phoneme set of its own
        readonly String _phonemeType;

        // how many speakers the voice has, and the one it speaks with
        readonly Int32 _speakers;
        readonly Int64 _defaultSpeaker;

        // these shape what the audio sounds like, not how long it is
        readonly Single _noiseScale;
        readonly Single _noiseW;

        // matches a run of text written directly in phoneme forms, [[ like this ]]
        static readonly Regex s_rawPhonemes = new Regex(@"(\[\[.*?\]\])");

        // matches the language flags espeak-ng puts in its phonemes
        static readonly Regex s_languageFlags = new Regex(@"\([^)]+\)");

        /// <summary>
        /// Reads a voice's two files and makes it ready
        /// </summary>
        public PiperVoice(String model) {
            Dictionary<String, Object> config = (Dictionary<String, Object>) new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }
                .DeserializeObject(File.ReadAllText(model + ".json", Encoding.UTF8));

            // The sample rate has no fallback; a missing "audio" section makes the lookup throw.
            SampleRate = Convert.ToInt32(Section(config, "audio")["sample_rate"], CultureInfo.InvariantCulture);
            _espeakVoice = Convert.ToString((Section(config, "espeak").TryGetValue("voice", out Object voice)) ? voice : "", CultureInfo.InvariantCulture) ?? "";
            _phonemeType = (config.TryGetValue("phoneme_type", out Object phonemeType) && phonemeType != null)
                ? Convert.ToString(phonemeType, CultureInfo.InvariantCulture) : "espeak";
            _speakers = Convert.ToInt32(config["num_speakers"], CultureInfo.InvariantCulture);
            _defaultSpeaker = (config.TryGetValue("default_speaker_id", out Object speaker) && speaker != null)
                ? Convert.ToInt64(speaker, CultureInfo.InvariantCulture) : 0;

            Dictionary<String, Object> inference = Section(config, "inference");
            _noiseScale = Number(inference, "noise_scale", 0.667f);
            LengthScale = Number(inference, "length_scale", 1f);
            _noiseW = Number(inference, "noise_w", 0.8f);
            foreach (KeyValuePair<String, Object> entry in Section(config, "phoneme_id_map")) {
                _ids[entry.Key] = ((Object[]) entry.Value).Select(id => Convert.ToInt64(id, CultureInfo.InvariantCulture)).ToArray();
            }

            // the groups of phonemes the text may be cut into, fitted together whole or not at all
            if (config.TryGetValue("vowel_clusters", out Object clusters) && clusters is Object[] clusterList) {
                foreach (Object[] cluster in clusterList.OfType<Object[]>()) {
                    // Each group's phonemes are joined by a control character that no phoneme
                    // holds, so ["a","ib"] and ["ai","b"] stay distinct keys.
                    _clusters.Add(String.Join("\u0001", cluster.Select(c => Convert.ToString(c, CultureInfo.InvariantCulture))));
                    _maxCluster = Math.Max(_maxCluster, cluster.Length);
                }
            }

            // a phoneme set of its own needs Piper's Python code, which this cannot run
            if (_phonemeType != "espeak" && _phonemeType != "text") {
                throw new NotSupportedException("This voice needs Piper's Python code (phoneme_type \"" + _phonemeType + "\").");
            }
            _session = new InferenceSession(model, new SessionOptions());
        }

        /// <summary>
        /// The rate the audio comes out at, in samples a second
        /// </summary>
        public Int32 SampleRate { get; }

        /// <summary>
        /// How long it says things, relative to one, the number the model was trained with;
        /// more is slower, and it comes with the voice rather than being worked out
        /// </summary>
        public Single LengthScale { get; }

        /// <summary>
        /// Speaks <paramref name="text"/>, and hands back the bytes of a WAV file with the audio in it;
        /// <paramref name="lengthScale"/>, when it is not given, says it at the pace the voice comes at,
        /// above one to say it slower and below it faster
        /// </summary>
        public Byte[] Wav(String text, Single? lengthScale) {
            List<Int16> samples = new List<Int16>();
            foreach (List<String> phonemes in Phonemize(text)) {
                if (phonemes.Count == 0) {
                    continue;
                }
                // Each sentence is run and normalized on its own, so every sentence peaks at full
                // volume.
                samples.AddRange(ToInt16(Audio(PhonemeIds(phonemes), lengthScale ?? LengthScale)));
            }
            if (samples.Count == 0) {
                throw new InvalidOperationException("there is nothing to say in it");
            }
            return WavFile(samples, SampleRate);
        }

        public void Dispose() {
            _session.Dispose();
        }

        /// <summary>
        /// The text as the sentences of phonemes the model is fed, one list of phoneme-character lists per
        /// sentence, with the marks it ended on kept among them and a space between two words
        /// </summary>
        internal List<List<String>> Phonemize(String text) {

            // the text is its own phoneme set: its characters, decomposed first
            if (_phonemeType == "text") {
                // FormD splits accented letters into base and combining mark, matching how the
                // voice numbers its characters.
                return new List<List<String>> { CodePoints(text.Normalize(NormalizationForm.FormD)) };
            }

            List<List<String>> sentences = new List<List<String>>();
            String[] pieces = s_rawPhonemes.Split(text);
            Boolean continuesSentence = false;
            for (Int32 index = 0; index < pieces.Length; index++) {
                String piece = pieces[index];
                // Split puts each matched [[ ]] run at an odd index, between the pieces of plain
                // text, so an unclosed [[ stays plain text.
                if (index % 2 == 1) {

                    // text written directly in phoneme forms goes in as it stands
                    continuesSentence = true;
                    if (sentences.Count == 0) {
                        sentences.Add(new List<String>());
                    }
                    // A space written before the [[ ]] run is kept as a word break between it and
                    // the text before.
                    if (index > 0 && pieces[index - 1].EndsWith(" ", StringComparison.Ordinal)) {
                        sentences[sentences.Count - 1].Add(" ");
                    }
                    sentences[sentences.Count - 1].AddRange(CodePoints(piece.Substring(2, piece.Length - 4).Trim()));
                    if (index < pieces.Length - 1 && pieces[index + 1].StartsWith(" ", StringComparison.Ordinal)) {
                        sentences[sentences.Count - 1].Add(" ");
                    }
                    continue;
                }
                List<List<String>> piecePhonemes = EspeakPhonemes(piece);
                // Text after a [[ ]] run carries on the same sentence, so its first espeak
                // sentence joins the last one here.
                if (continuesSentence && piecePhonemes.Count > 0) {
                    sentences[sentences.Count - 1].AddRange(piecePhonemes[0]);
                    piecePhonemes.RemoveAt(0);
                }
                sentences.AddRange(piecePhonemes);
                continuesSentence = false;
            }
            // A [[ ]] run that held nothing can leave an empty sentence at the end, which the
            // model is not fed.
            if (sentences.Count > 0 && sentences[sentences.Count - 1].Count == 0) {
                sentences.RemoveAt(sentences.Count - 1);
            }
            return sentences;
        }

        /// <summary>
        /// One plain piece of text as its sentences of phonemes, each phoneme character decomposed
        /// </summary>
        List<List<String>> EspeakPhonemes(String text) {
            List<List<String>> sentences = new List<List<String>>();
            List<String> sentence = new List<String>();
            foreach ((String phonemes, String mark, Boolean endsSentence) in Espeak.Clauses(_espeakVoice, text)) {

                // the language flags are left out
                String clause = s_languageFlags.Replace(phonemes, "") + mark;
                // Marks inside a sentence get a trailing space so the next clause reads as a new
                // word; sentence-ending marks do not.
                if (mark == "," || mark == ":" || mark == ";") {
                    clause += " ";
                }
                sentence.AddRange(CodePoints(clause.Normalize(NormalizationForm.FormD)));
                if (endsSentence) {
                    sentences.Add(MergeClusters(sentence));
                    sentence = new List<String>();
                }
            }
            if (sentence.Count > 0) {
                sentences.Add(MergeClusters(sentence));
            }
            return sentences;
        }

        /// <summary>
        /// Where the voice names groups of phonemes fitted together whole, puts each found in the
        /// clauses back into one each; without groups the phonemes stand as they are
        /// </summary>
        List<String> MergeClusters(List<String> phones) {
            if (_clusters.Count == 0) {
                return phones;
            }

            // the longest group found at each place, starting at the longest the voice knows,
            // since one group can be all of another
            List<String> merged = new List<String>();
            Int32 at = 0;
            while (at < phones.Count) {
                Int32 take = 0;
                // Sizes down to two only; a single phoneme is never a group and falls to the else
                // branch.
                for (Int32 size = Math.Min(_maxCluster, phones.Count - at); size > 1; size--) {
                    if (_clusters.Contains(String.Join("\u0001", phones.Skip(at).Take(size)))) {
                        take = size;
                        break;
                    }
                }
                if (take > 0) {
                    merged.Add(String.Concat(phones.Skip(at).Take(take)));
                    at += take;
                } else {
                    merged.Add(phones[at]);
                    at += 1;
                }
            }
            return merged;
        }

        /// <summary>
        /// The phoneme characters of a sentence as the numbers the model reads, the sentence's
        /// mark kept within, between the start and the end; a character the voice does not
        /// number is skipped with a note
        /// </summary>
        internal Int64[] PhonemeIds(List<String> phonemes) {
            List<Int64> ids = new List<Int64>();
            // Every sentence starts with the start phoneme and a pad, and every phoneme is
            // followed by a pad; for phonemes "a","b" that is ^ _ a _ b _ $.
            ids.AddRange(_ids[Bos]);
            ids.AddRange(_ids[Pad]);
            foreach (String phoneme in phonemes) {
                // A phoneme the voice does not number is left out together with its pad, so the
                // pattern stays even.
                if (!_ids.TryGetValue(phoneme, out Int64[] number)) {
                    Console.WriteLine("Missing phoneme from id map: " + phoneme);
                    continue;
                }
                ids.AddRange(number);
                ids.AddRange(_ids[Pad]);
            }
            ids.AddRange(_ids[Eos]);
            return ids.ToArray();
        }

        /// <summary>
        /// What the model makes of one sentence of phoneme numbers, scaled so the loudest
        /// sample is at full volume
        /// </summary>
        Single[] Audio(Int64[] ids, Single lengthScale) {
            List<NamedOnnxValue> inputs = new List<NamedOnnxValue> {
                NamedOnnxValue.CreateFromTensor("input", new DenseTensor<Int64>(ids, new[] { 1, ids.Length })),
                NamedOnnxValue.CreateFromTensor("input_lengths", new DenseTensor<Int64>(new Int64[] { ids.Length }, new[] { 1 })),

                // the noise, the length, and the noise in the durations
                NamedOnnxValue.CreateFromTensor("scales", new DenseTensor<Single>(new[] { _noiseScale, lengthScale, _noiseW }, new[] { 3 }))
            };
            // Only models with more than one speaker take a speaker input; a single-speaker model
            // gets none.
            if (_speakers > 1) {
                inputs.Add(NamedOnnxValue.CreateFromTensor("sid", new DenseTensor<Int64>(new[] { _defaultSpeaker }, new[] { 1 })));
            }
            using (IDisposableReadOnlyCollection<DisposableNamedOnnxValue> output = _session.Run(inputs)) {
                Single[] audio = output.First().AsEnumerable<Single>().ToArray();

                // scaled so the loudest part is at full volume
                Single loudest = 0;
                foreach (Single sample in audio) {
                    loudest = Math.Max(loudest, Math.Abs(sample));
                }
                for (Int32 index = 0; index < audio.Length; index++) {
                    // Silence below the threshold stays zero instead of being divided up into
                    // noise; otherwise a peak of 0.5 becomes 1.0.
                    audio[index] = (loudest < 0.00000001f) ? 0 : Math.Max(-1f, Math.Min(1f, audio[index] / loudest));
                }
                return audio;
            }
        }

        /// <summary>
        /// The audio a model makes, as the samples a WAV file holds
        /// </summary>
        static IEnumerable<Int16> ToInt16(Single[] audio) {
            // Scales to ±32767, keeping -32768 unused so the range is symmetric; 0.5 becomes
            // 16383.
            return audio.Select(sample => (Int16) Math.Max(-32767f, Math.Min(32767f, sample * 32767f)));
        }

        /// <summary>
        /// The bytes of a 16-bit mono WAV file at the given rate
        /// </summary>
        static Byte[] WavFile(List<Int16> samples, Int32 sampleRate) {
            using (MemoryStream stream = new MemoryStream(44 + samples.Count * 2))
            using (BinaryWriter writer = new BinaryWriter(stream)) {
                writer.Write(Encoding.ASCII.GetBytes("RIFF"));
                // The RIFF size counts everything after its own eight bytes: the 36 bytes of
                // header that follow plus the data.
                writer.Write(36 + samples.Count * 2);
                writer.Write(Encoding.ASCII.GetBytes("WAVEfmt "));
                writer.Write(16);
                writer.Write((Int16) 1);
                writer.Write((Int16) 1);
                writer.Write(sampleRate);
                // Bytes a second for mono 16-bit is the rate times two; at 22050 Hz that is 44100.
                writer.Write(sampleRate * 2);
                // One mono 16-bit sample takes two bytes per frame.
                writer.Write((Int16) 2);
                writer.Write((Int16) 16);
                writer.Write(Encoding.ASCII.GetBytes("data"));
                writer.Write(samples.Count * 2);
                foreach (Int16 sample in samples) {
                    writer.Write(sample);
                }
                writer.Flush();
                return stream.ToArray();
            }
        }

        /// <summary>
        /// The text cut into its characters, two surrogates that go together kept as one
        /// </summary>
        static List<String> CodePoints(String text) {
            List<String> characters = new List<String>(text.Length);
            for (Int32 index = 0; index < text.Length; index++) {
                if (Char.IsHighSurrogate(text[index]) && index + 1 < text.Length && Char.IsLowSurrogate(text[index + 1])) {
                    characters.Add(text.Substring(index, 2));
                    index++;
                } else {
                    characters.Add(text[index].ToString());
                }
            }
            return characters;
        }

        /// <summary>
        /// A part of a voice's .onnx.json, and an empty one when that part is absent
        /// </summary>
        static Dictionary<String, Object> Section(Dictionary<String, Object> config, String name) {
            return (config.TryGetValue(name, out Object section) && section is Dictionary<String, Object> found) ? found : new Dictionary<String, Object>();
        }

        /// <summary>
        /// A number in one of a voice's inference settings, the fallback when there is none
        /// </summary>
        static Single Number(Dictionary<String, Object> section, String name, Single fallback) {
            return (section.TryGetValue(name, out Object value) && value != null) ? Convert.ToSingle(value, CultureInfo.InvariantCulture) : fallback;
        }
    }
}
