// The host example: the host's part only, what BepInEx, Unity and the game do around the plug-in (their
// stand-ins live in stubs/). It loads BingBongAI as BepInEx would, runs the frames, turns typed lines into the
// player's keys, clicks and game events, prints what the player would see (the log, on-screen texts,
// subtitles, on request the open window) and saves what he would hear as WAV files.
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using System.Threading;
using BepInEx;
using BepInEx.Bootstrap;
using GuineaPigsAndTreats;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace GameHost
{
    public sealed class Host
    {
        public const float FrameSeconds = 1f / 30f;

        // Settings of the host (the command line's options).
        public string Root = Path.Combine(Environment.CurrentDirectory, "BepInEx");
        public string Nick = "Scout";
        public int RoomPort;           // 0: a room of one; else the relay's port on 127.0.0.1
        public bool Pigs;              // load the guinea-pig mod stand-in too
        public string Winmm = Path.Combine(AppContext.BaseDirectory, "libwinmm.so");
        public string Sounds;          // where heard clips go as WAV (default: <Root>/sounds)

        public Character Scout { get; private set; }
        public Item BingBong { get; private set; }

        readonly Dictionary<TMP_Text, string> _shown = new Dictionary<TMP_Text, string>();
        readonly Dictionary<string, GuineaPig> _pigs = new Dictionary<string, GuineaPig>(StringComparer.OrdinalIgnoreCase);
        readonly Stopwatch _clock = new Stopwatch();
        long _frames;
        bool _fast;
        int _heard;
        IntPtr _mic;
        static bool s_resolving;

        /// <summary>Loads the plug-ins as BepInEx does, then the level with this game's scout holding Bing Bong.</summary>
        public void Load()
        {
            Paths.BepInExRootPath = Root;
            Directory.CreateDirectory(Paths.ConfigPath);
            Directory.CreateDirectory(Paths.PluginPath);
            Sounds ??= Path.Combine(Root, "sounds");
            // The desktop's opener stand-in beside the host (xdg-open) comes first, for files the plug-in opens.
            Environment.SetEnvironmentVariable("PATH", AppContext.BaseDirectory + Path.PathSeparator + Environment.GetEnvironmentVariable("PATH"));
            // Once per process: like the plug-in's statics, the resolver stays with the first host.
            if (!s_resolving) NativeLibrary.SetDllImportResolver(typeof(BingBongAI.Plugin).Assembly, Resolve);
            s_resolving = true;
            UnityHost.AudioPlayed += SaveHeard;
            PhotonNetwork.JoinLocalRoom(Nick, RoomPort);

            var manager = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(manager);
            if (Pigs) LoadPlugin(manager, typeof(PigsPlugin));
            string cfg = Path.Combine(Paths.ConfigPath, BingBongAI.Plugin.Id + ".cfg");
            var before = Settings(cfg);
            LoadPlugin(manager, typeof(BingBongAI.Plugin));
            if (before.Count == 0) Console.WriteLine($"[host] Settings file written with its defaults: {cfg}");
            else
            {
                var changed = Settings(cfg).Where(e => e.Value.value != e.Value.byDefault)
                    .Select(e => $"{e.Key} = {e.Value.value}" + (before.TryGetValue(e.Key, out var was) && was.value != e.Value.value ? $" (the file said {was.value})" : ""));
                Console.WriteLine($"[host] Settings read from {cfg}; not as by default: {string.Join(", ", changed.DefaultIfEmpty("none"))}");
            }

            Level();
            _clock.Start();
            Frame();
        }

        /// <summary>A new run: the level loaded afresh, with this game's scout holding a new Bing Bong.</summary>
        void Level()
        {
            _pigs.Clear();
            UnityHost.LoadScene("Level_1");
            new GameObject("Map").AddComponent<MapHandler>();
            new GameObject("Day and night").AddComponent<DayNightManager>();
            new GameObject("GUI").AddComponent<GUIManager>();
            var camera = new GameObject("Main Camera", typeof(Camera)) { tag = "MainCamera" };
            camera.AddComponent<MainCamera>();
            LocalizedText.SetText("BINGBONG_1", LocalizedText.Language.English, "Bing Bong!");
            Scout = Character.Spawn(Nick, Vector3.zero, Colour(PhotonNetwork.LocalPlayer.ActorNumber));
            camera.transform.position = Scout.Head;
            Scout.refs.items.PickUp(BingBong = Plush(PhotonNetwork.LocalPlayer.ActorNumber));
        }

        // The .cfg's "Section.Key" entries with their values and the defaults noted above them.
        static Dictionary<string, (string value, string byDefault)> Settings(string cfg)
        {
            var found = new Dictionary<string, (string, string)>();
            string section = "", byDefault = null;
            foreach (string line in File.Exists(cfg) ? File.ReadAllLines(cfg) : Array.Empty<string>())
            {
                if (line.StartsWith("[")) section = line.Trim('[', ']');
                else if (line.StartsWith("# Default value: ")) byDefault = line.Substring(17);
                else if (!line.StartsWith("#") && line.Contains(" = ")) found[section + "." + line.Split(" = ")[0]] = (line.Substring(line.IndexOf(" = ") + 3), byDefault);
            }
            return found;
        }

        // BepInEx's part: the plug-in in the list of loaded plug-ins, then its component on the manager object.
        static void LoadPlugin(GameObject manager, Type type)
        {
            var meta = (BepInPlugin)Attribute.GetCustomAttribute(type, typeof(BepInPlugin));
            Chainloader.PluginInfos[meta.GUID] = new PluginInfo();
            manager.AddComponent(type);
        }

        // The plug-in's native names on this machine: Photon Voice's Opus is Debian's libopus; winmm's microphone the stand-in.
        IntPtr Resolve(string name, Assembly assembly, DllImportSearchPath? path) => name switch
        {
            "opus_egpv" => NativeLibrary.Load("libopus.so.0"),
            "winmm.dll" or "winmm" => _mic = NativeLibrary.Load(Winmm),
            _ => IntPtr.Zero,
        };

        /// <summary>Runs frames for that many seconds of game time, at the pace of the clock.</summary>
        public void Wait(float seconds)
        {
            for (int n = Math.Max(1, (int)Math.Round(seconds / FrameSeconds)); n > 0; n--) Frame();
        }

        /// <summary>Runs frames for that many seconds of game time as fast as they go (the clock's pace holds again after).</summary>
        public void Skip(float seconds)
        {
            _fast = true;
            try { Wait(seconds); } finally { _fast = false; }
            _frames = (long)(_clock.ElapsedMilliseconds / 1000.0 / FrameSeconds);
        }

        public void Frame()
        {
            UnityHost.Frame(FrameSeconds);
            SpawnRemoteScouts();
            Watch();
            _frames++;
            long due = (long)(_frames * FrameSeconds * 1000) - _clock.ElapsedMilliseconds;
            if (due > 0 && !_fast) Thread.Sleep((int)due);
        }

        // The game gives every other player in the room a scout; one who left takes theirs along.
        void SpawnRemoteScouts()
        {
            var players = PhotonNetwork.PlayerList;
            foreach (var p in players.Where(p => !p.IsLocal && PlayerHandler.GetPlayerCharacter(p) == null))
                Character.Spawn(p.NickName, new Vector3(2f * p.ActorNumber, 0f, 0f), Colour(p.ActorNumber), p).refs.items.PickUp(Plush(p.ActorNumber));
            foreach (var c in Character.AllCharacters.Where(c => c != null && c.photonView.Owner != null && !players.Contains(c.photonView.Owner)).ToList())
            {
                if (c.data.currentItem != null) UnityEngine.Object.Destroy(c.data.currentItem.gameObject);
                UnityEngine.Object.Destroy(c.gameObject);
            }
        }

        // Each player's Bing Bong; his network id (the item's guid) is the same in every game of the room.
        static Item Plush(int actor)
        {
            var plush = Item.Spawn("Bing Bong", Vector3.forward, typeof(Action_AskBingBong), typeof(BingBongMouth), typeof(ItemCooking));
            plush.data.guid = new Guid(actor, 0x0B1B, 0, new byte[8]);
            plush.GetComponent<Action_AskBingBong>().responses = new[] { new Action_AskBingBong.BingBongResponse { subtitleID = "BINGBONG_1" } };
            return plush;
        }

        static Color Colour(int actor) => new[] { Color.red, Color.blue, Color.green, Color.yellow, new Color(1f, 0.5f, 0f), new Color(0.6f, 0.2f, 0.8f) }[actor % 6];

        // What the player sees appear: subtitles and other texts in the world, and texts on screens without controls.
        void Watch()
        {
            foreach (var text in UnityEngine.Object.FindObjectsByType<TMP_Text>(FindObjectsSortMode.None))
            {
                bool visible = text.isActiveAndEnabled && text.text.Length > 0 && (text is TextMeshPro || !InWindow(text.transform)) && !InWorld(text.transform);
                if (!visible) { _shown.Remove(text); continue; }
                if (_shown.TryGetValue(text, out string was) && was == text.text) continue;
                _shown[text] = text.text;
                string kind = text is not TextMeshPro ? "screen"
                    : text.GetComponentInParent<Action_AskBingBong>() != null || text.transform.root.name == "Bing Bong AI speech" ? "subtitle" : "in the world";
                Console.WriteLine($"[{kind}] {Plain(text.text)}");
            }
        }

        // A text as it reads on screen: without its rich-text tags, its lines indented.
        static string Plain(string text) => Regex.Replace(text.Trim(), "<[^>]*>", "").Replace("\n", "\n    ");

        static bool InWindow(Transform t) => t.root.GetComponentsInChildren<Selectable>().Length > 0;

        // A screen standing in the world (a world-space canvas, e.g. a scoreboard): read with "look", not watched.
        static bool InWorld(Transform t) => t.root.GetComponent<Canvas>() is Canvas c && c.renderMode == RenderMode.WorldSpace;

        // Every clip an audio source plays, as 16-bit PCM WAV at the source's pitch (faster and higher, as it sounds).
        void SaveHeard(AudioSource source, AudioClip clip)
        {
            Directory.CreateDirectory(Sounds);
            int rate = (int)Math.Round(clip.frequency * Math.Abs(source.pitch));
            string file = Path.Combine(Sounds, $"{++_heard:000}-{source.gameObject.name}.wav");
            var samples = new float[clip.samples * clip.channels];
            clip.GetData(samples, 0);
            using (var w = new BinaryWriter(File.Create(file)))
            {
                w.Write("RIFF"u8); w.Write(36 + samples.Length * 2); w.Write("WAVEfmt "u8);
                w.Write(16); w.Write((short)1); w.Write((short)clip.channels); w.Write(rate);
                w.Write(rate * clip.channels * 2); w.Write((short)(clip.channels * 2)); w.Write((short)16);
                w.Write("data"u8); w.Write(samples.Length * 2);
                foreach (float s in samples) w.Write((short)Math.Round(Math.Clamp(s, -1f, 1f) * short.MaxValue));
            }
            Console.WriteLine($"[heard] {((float)clip.samples / rate).ToString("0.0", CultureInfo.InvariantCulture)} s (pitch {source.pitch.ToString("0.##", CultureInfo.InvariantCulture)}) from {source.gameObject.name}, saved as {file}");
        }

        /// <summary>One typed line; false for quit.</summary>
        public bool Do(string line)
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            if (words.Length == 0 || words[0].StartsWith("#")) return true;
            string rest = line.Trim().Substring(words[0].Length).Trim();
            string verb = words[0].ToLowerInvariant();
            try
            {
                switch (verb)
                {
                    case "quit": case "exit": return false;
                    case "wait": Wait(Number(words, 1, 1f)); break;
                    case "skip": Skip(Number(words, 1, 1f)); break;
                    case "press": Key(words[1], true); Frame(); Key(words[1], false); Frame(); break;
                    case "hold": Key(words[1], true); Frame(); break;
                    case "release": Key(words[1], false); Frame(); break;
                    case "click": Click(rest); Frame(); break;
                    case "type": Type(FocusedField(), rest, submit: true); Frame(); break;
                    case "field": Type(Fields().ElementAtOrDefault((int)Number(words, 1, 1f) - 1), string.Join(" ", words.Skip(2)), submit: false); Frame(); break;
                    case "show": Show(); break;
                    case "look": Look(); break;
                    case "mic": Mic(rest); break;
                    default:
                        if (!Game(verb, words)) Console.WriteLine($"[host] Unknown command '{verb}'. " + Usage);
                        else Frame();
                        break;
                }
            }
            catch (Exception e) when (e is IndexOutOfRangeException || e is FormatException)
            {
                Console.WriteLine($"[host] '{line.Trim()}' is missing or has a wrong value. " + Usage);
            }
            return true;
        }

        public const string Usage = "Commands: wait S | skip S | press K | hold K | release K | click LABEL [#N] | type TEXT | field N TEXT | show | look | mic FILE.wav"
            + " | squeeze | take | pocket | drop | throw CHARGE | move X Y Z | campfire | stage | airport | run | water | hoop | miss | photo | capybara | bugle | mirage"
            + " | scout NAME | passout/wakeup/die/revive [NAME] | pig summon NAME [TRAITS] [FOOD] | pig feed/pet/sleep/beg NAME [FOOD] | quit";

        static float Number(string[] words, int index, float fallback)
            => words.Length > index ? float.Parse(words[index], CultureInfo.InvariantCulture) : fallback;

        static void Key(string name, bool down)
        {
            if (!Enum.TryParse(name, true, out Key key)) throw new FormatException();
            UnityHost.SetKey(key, down);
        }

        // Controls of the open windows: the screens that have any.
        static IEnumerable<Selectable> Controls() => UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
            .Where(c => c.isActiveAndEnabled && c.transform.parent == null)
            .SelectMany(c => c.GetComponentsInChildren<Selectable>()).Where(s => s.isActiveAndEnabled);

        static IEnumerable<TMP_InputField> Fields() => Controls().OfType<TMP_InputField>();

        static string Label(Selectable s) => s is TMP_InputField f ? f.text
            : string.Join(" ", s.GetComponentsInChildren<TMP_Text>().Where(t => t.isActiveAndEnabled).Select(t => Plain(t.text)).Where(t => t.Length > 0));

        static void Click(string label)
        {
            // Not a backdrop holding other controls (an open list's click-away area).
            var buttons = Controls().OfType<Button>().Where(b => b.IsInteractable() && b.GetComponentsInChildren<Selectable>().Length == 1).ToList();
            // "LABEL #N": the Nth of the buttons with that label, in the window's order (the second "+" …).
            var nth = Regex.Match(label, @"^(.*\S)\s+#(\d+)$");
            if (nth.Success) { buttons = buttons.Where(b => string.Equals(Label(b), nth.Groups[1].Value, StringComparison.OrdinalIgnoreCase)).Skip(int.Parse(nth.Groups[2].Value) - 1).Take(1).ToList(); label = nth.Groups[1].Value; }
            // Of two alike the later one is drawn on top (an open list, a panel over the window) and takes the click.
            var button = buttons.LastOrDefault(b => string.Equals(Label(b), label, StringComparison.OrdinalIgnoreCase))
                ?? buttons.FirstOrDefault(b => Label(b).Contains(label, StringComparison.OrdinalIgnoreCase));
            if (button == null) { Console.WriteLine($"[host] No button '{label}' in the open window."); return; }
            Console.WriteLine($"[host] Clicked '{Label(button)}'.");
            button.onClick.Invoke();
        }

        static TMP_InputField FocusedField()
            => UIInputHandler.SelectedObject != null && UIInputHandler.SelectedObject.GetComponent<TMP_InputField>() is TMP_InputField f && f.isActiveAndEnabled
                ? f : Fields().FirstOrDefault();

        // Typing replaces the field's text; Enter submits it, leaving the field ends the edit.
        static void Type(TMP_InputField field, string text, bool submit)
        {
            if (field == null) { Console.WriteLine("[host] No text field in the open window."); return; }
            field.text = text;
            if (submit) field.onSubmit.Invoke(field.text);
            field.onEndEdit.Invoke(field.text);
        }

        // The screens standing in the world as one reads them: their texts in order, a row of alike lights as ● (lit) and ○ (dim).
        static void Look()
        {
            var screens = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None).Where(c => c.isActiveAndEnabled && InWorld(c.transform)).ToList();
            if (screens.Count == 0) Console.WriteLine("[look] No screen stands in the world.");
            foreach (var screen in screens)
            {
                var parts = new List<string>();
                LookUnder(screen.transform, parts);
                Console.WriteLine($"[look] {screen.name}: {string.Join(" | ", parts)}");
            }
        }

        static void LookUnder(Transform t, List<string> parts)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<TMP_Text>() is TMP_Text text && text.isActiveAndEnabled && text.text.Trim().Length > 0) parts.Add(Plain(text.text));
            else if (t.GetComponent<Image>() is Image light && t.parent != null && Enumerable.Range(0, t.parent.childCount).Count(i => t.parent.GetChild(i).name == t.name) > 2)
            {
                string mark = light.color.a >= 0.5f ? "●" : "○";
                if (parts.Count > 0 && parts[^1].Trim('●', '○').Length == 0) parts[^1] += mark; else parts.Add(mark);
            }
            for (int i = 0; i < t.childCount; i++) LookUnder(t.GetChild(i), parts);
        }

        // The open windows' texts in their order: labels, [buttons], numbered text fields.
        static void Show()
        {
            var windows = UnityEngine.Object.FindObjectsByType<Canvas>(FindObjectsSortMode.None)
                .Where(c => c.isActiveAndEnabled && c.transform.parent == null && InWindow(c.transform)).ToList();
            if (windows.Count == 0) Console.WriteLine("[window] No window is open.");
            int field = 0;
            foreach (var window in windows)
            {
                Console.WriteLine($"[window] {window.name}");
                ShowUnder(window.transform, ref field);
            }
        }

        static void ShowUnder(Transform t, ref int field)
        {
            if (!t.gameObject.activeInHierarchy) return;
            if (t.GetComponent<TMP_InputField>() is TMP_InputField f)
            {
                string hint = f.placeholder is TMP_Text p ? p.text : "";
                Console.WriteLine($"  [field {++field}] {(f.contentType == TMP_InputField.ContentType.Password ? new string('*', f.text.Length) : f.text)}{(f.text.Length == 0 && hint.Length > 0 ? "(" + hint + ")" : "")}");
                return;
            }
            // A button holding other controls (an open list's click-away backdrop) is shown by its contents.
            if (t.GetComponent<Button>() is Button b && b.isActiveAndEnabled && b.GetComponentsInChildren<Selectable>().Length == 1)
            {
                Console.WriteLine($"  [{Label(b)}]{(b.IsInteractable() ? "" : " (off)")}");
                return;
            }
            if (t.GetComponent<TMP_Text>() is TMP_Text text && text.isActiveAndEnabled && text.text.Trim().Length > 0)
                Console.WriteLine("  " + Plain(text.text));
            if (t.GetComponent<RawImage>() is RawImage picture && picture.isActiveAndEnabled && picture.texture != null)
                Console.WriteLine($"  [picture {picture.texture.width}x{picture.texture.height}]");
            for (int i = 0; i < t.childCount; i++) ShowUnder(t.GetChild(i), ref field);
        }

        // What the microphone hears from now on: a WAV file (16 kHz mono 16-bit), played into the recording.
        void Mic(string file)
        {
            if (_mic == IntPtr.Zero) _mic = NativeLibrary.Load(Winmm);
            var setWav = Marshal.GetDelegateForFunctionPointer<SetWav>(NativeLibrary.GetExport(_mic, "bingbong_mic_set_wav"));
            setWav(Path.GetFullPath(file));
            Console.WriteLine($"[host] The microphone hears {file}.");
        }

        [UnmanagedFunctionPointer(CallingConvention.Cdecl)]
        delegate void SetWav([MarshalAs(UnmanagedType.LPUTF8Str)] string path);

        // The game's events, through the game stand-in's host entries.
        bool Game(string verb, string[] words)
        {
            var items = Scout.refs.items;
            Vector3 beside = Scout.Center + Vector3.right;
            switch (verb)
            {
                case "squeeze": BingBong.Use(); break;
                case "take":
                    var slot = Scout.player.itemSlots.Append(Scout.player.tempFullSlot).FirstOrDefault(s => s.prefab == BingBong);
                    if (slot != null) items.Equip(slot.itemSlotID); else items.PickUp(BingBong);
                    break;
                case "pocket": items.Pocket(); break;
                case "drop": items.Throw(0f); break;
                case "throw": items.Throw(Number(words, 1, 1f)); break;
                case "move": Scout.transform.position = new Vector3(Number(words, 1, 0f), Number(words, 2, 0f), Number(words, 3, 0f)); break;
                case "campfire": Place<Campfire>("Campfire", beside).Light(); break;
                case "stage": MapHandler.Instance.NextSegment(); break;
                // Back in the airport, where there is no mountain's map.
                case "airport": if (MapHandler.Instance != null) UnityEngine.Object.Destroy(MapHandler.Instance.gameObject); break;
                case "run": Level(); break;
                case "water": Place<WaterZone>("Water", Scout.Center).zoneBounds = new Bounds(Scout.Center, new Vector3(40f, 4f, 40f)); break;
                case "hoop": case "miss": Shoot(verb == "hoop"); break;
                case "photo": Place<AirportPhotoboothKiosk>("Photo booth", beside).Interact(); break;
                case "bugle": UseOnce("Bugle", typeof(BugleEventProc)); break;
                case "mirage": Place<Mirage>("Capybara mirage", Scout.Center + Vector3.forward * 10f).Fade(); break;
                case "capybara": Place<Capybara>("Capybara", Scout.Center + Vector3.forward * 5f); break;
                case "scout": Character.Spawn(words[1], beside, Color.white); break;
                case "passout": Who(words).PassOut(); break;
                case "wakeup": Who(words).WakeUp(); break;
                case "die": Who(words).Die(); break;
                case "revive": Who(words).Revive(Scout.Center + Vector3.left); break;
                case "pig": Pig(words); break;
                default: return false;
            }
            return true;
        }

        Character Who(string[] words) => words.Length < 2 ? Scout
            : Character.AllCharacters.FirstOrDefault(c => c != null && string.Equals(c.characterName, words[1], StringComparison.OrdinalIgnoreCase))
              ?? throw new FormatException();

        static T Place<T>(string name, Vector3 at) where T : Component
        {
            var found = UnityEngine.Object.FindObjectsByType<T>(FindObjectsSortMode.None).FirstOrDefault(o => o.gameObject.activeInHierarchy);
            if (found != null) return found;
            var go = new GameObject(name);
            go.transform.position = at;
            return go.AddComponent<T>();
        }

        // Another item in hand for one use, then set down, and Bing Bong back in hand if he was.
        void UseOnce(string name, params Type[] parts)
        {
            bool held = Scout.data.currentItem == BingBong;
            var item = Item.Spawn(name, Scout.Center, parts);
            Scout.refs.items.PickUp(item);
            item.Use();
            Scout.refs.items.Throw(0f);
            if (held) Do("take");
        }

        // A basketball thrown at the hoop ahead: through the rim, or beside it.
        void Shoot(bool scores)
        {
            var hoop = Place<BasketballHoop>("Hoop", Scout.Center + new Vector3(0f, 3f, 6f));
            bool held = Scout.data.currentItem == BingBong;
            var ball = Item.Spawn("Basketball", Scout.Center, typeof(Basketball));
            Scout.refs.items.PickUp(ball);
            Scout.refs.items.Throw(0.6f);
            if (scores) hoop.Score(ball);
            if (held) Do("take");
        }

        void Pig(string[] words)
        {
            string name = words[2];
            GuineaPig pig = words[1] == "summon" ? null : _pigs.TryGetValue(name, out var p) ? p : throw new FormatException();
            switch (words[1])
            {
                case "summon": _pigs[name] = GuineaPig.Summon(Scout, name, words.ElementAtOrDefault(3) ?? "", words.ElementAtOrDefault(4) ?? ""); break;
                case "feed": pig.Feed(Scout, words.ElementAtOrDefault(3) ?? "berry"); break;
                case "pet": pig.Pet(Scout); break;
                case "sleep": pig.Do(PigDoing.Sleeping); break;
                case "beg": pig.Do(PigDoing.Begging, Scout, treat: true); break;
                default: throw new FormatException();
            }
        }
    }
}
