using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Web.Script.Serialization;

namespace BingBongVoice {

    /// <summary>
    /// The Piper voices in a folder, each a pair of model and .onnx.json, named by the model's name
    /// </summary>
    internal sealed class Voices {

        readonly String _folder;

        // the voices already read, by name
        readonly Dictionary<String, PiperVoice> _loaded = new Dictionary<String, PiperVoice>(StringComparer.Ordinal);

        public Voices(String folder) {
            _folder = folder;
        }

        /// <summary>
        /// The folder the voices are taken from
        /// </summary>
        public String Folder {
            get { return _folder; }
        }

        /// <summary>
        /// The voices there are, each by its model's name, the language its
        /// .onnx.json says, and the name it calls itself by
        /// </summary>
        public List<Dictionary<String, Object>> Available() {
            List<Dictionary<String, Object>> voices = new List<Dictionary<String, Object>>();
            if (!Directory.Exists(_folder)) {
                return voices;
            }
            foreach (String model in Directory.GetFiles(_folder, "*.onnx").OrderBy(f => f, StringComparer.Ordinal)) {
                String json = model + ".json";
                if (!File.Exists(json)) {
                    continue;
                }
                String id = Path.GetFileNameWithoutExtension(model);
                String name = id;
                String language = "";
                try {
                    Dictionary<String, Object> config = (Dictionary<String, Object>) new JavaScriptSerializer { MaxJsonLength = Int32.MaxValue }
                        .DeserializeObject(File.ReadAllText(json, Encoding.UTF8));
                    // A non-empty dataset name stands in for the file name as the shown name.
                    if (config.TryGetValue("dataset", out Object dataset) && dataset is String datasetName && datasetName.Length > 0) {
                        name = datasetName;
                    }
                    if (config.TryGetValue("language", out Object spoken) && spoken is Dictionary<String, Object> tongue && tongue.TryGetValue("code", out Object code) && code is String languageCode) {
                        language = languageCode;
                    }
                } catch (Exception x) when (x is IOException || x is ArgumentException || x is InvalidOperationException || x is InvalidCastException) {
                }
                voices.Add(new Dictionary<String, Object> {
                    ["id"] = id,
                    ["name"] = name,

                    // language tags are written with hyphens
                    ["language"] = language.Replace('_', '-')
                });
            }
            return voices;
        }

        /// <summary>
        /// The named voice, or the first one when there is no such name, a voice already read kept
        /// for the next; it throws when there are no voices at all
        /// </summary>
        public (String Name, PiperVoice Voice) Get(String wanted) {
            // The folder is read again on every call, so voices added since show up without
            // restarting.
            List<String> names = Available().Select(v => (String) v["id"]).ToList();
            if (names.Count == 0) {
                throw new KeyNotFoundException("No voices in " + _folder + " (each needs .onnx and .onnx.json).");
            }
            // An unknown or null name falls back to the first voice in ordinal order.
            String name = names.Contains(wanted) ? wanted : names[0];
            // A voice is built once under the lock, so two callers asking at once share one model.
            lock (_loaded) {
                if (!_loaded.TryGetValue(name, out PiperVoice voice)) {
                    _loaded[name] = voice = new PiperVoice(Path.Combine(_folder, name + ".onnx"));
                }
                return (name, voice);
            }
        }
    }
}
