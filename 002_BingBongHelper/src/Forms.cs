using System;
using System.Collections.Generic;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Text;
using System.Windows.Forms;

namespace BingBongHelper
{
    // Colours of the helper's windows. Labels tagged "keep" keep their own colour, "soft" ones are dimmer.
    static class Theme
    {
        public sealed class Colours
        {
            public Color Back, Fore, Soft, Accent, Field;
        }

        static readonly Colours Light = new Colours
        {
            Back = Color.FromArgb(250, 248, 245), Fore = Color.FromArgb(30, 30, 30), Soft = Color.FromArgb(105, 100, 95),
            Accent = Color.FromArgb(215, 130, 20), Field = Color.White
        };
        static readonly Colours Dark = new Colours
        {
            Back = Color.FromArgb(32, 32, 36), Fore = Color.FromArgb(235, 235, 235), Soft = Color.FromArgb(165, 165, 170),
            Accent = Color.FromArgb(240, 160, 50), Field = Color.FromArgb(52, 52, 58)
        };

        public static Colours Current { get; private set; } = Light;

        public static void Use(string theme) => Current = theme == "dark" ? Dark : Light;

        public static void Apply(Control control)
        {
            control.BackColor = control is TextBoxBase or ComboBox or Button ? Current.Field : Current.Back;
            if (!"keep".Equals(control.Tag))
                control.ForeColor = "soft".Equals(control.Tag) ? Current.Soft : Current.Fore;
            foreach (Control child in control.Controls) Apply(child);
        }
    }

    // Every helper.ini setting the helpers read; OK saves them.
    sealed class SettingsForm : Form
    {
        readonly HelperSettings _settings;
        readonly Dictionary<string, Control> _fields = new Dictionary<string, Control>();
        readonly TableLayoutPanel _grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Dock = DockStyle.Fill };
        Label _voices;

        static string T(string russian, string english) => BingBongHelper.Text.T(russian, english);

        public SettingsForm(HelperSettings settings, Icon icon)
        {
            _settings = settings;
            Icon = icon;
            Font = new Font(BingBongHelper.Text.FontName, 10);
            Text = "Bing Bong AI – " + T("настройки", "settings");
            FormBorderStyle = FormBorderStyle.FixedDialog;
            MaximizeBox = MinimizeBox = false;
            StartPosition = FormStartPosition.CenterParent;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);
            Controls.Add(_grid);

            Heading(T("Окно", "Window"));
            Choice("language", T("Язык", "Language"), settings.Language, ("", T("как в системе", "as the system")),
                ("ru", "Русский"), ("en", "English"), ("zh-hans", "简体中文"), ("zh-hant", "繁體中文"));
            Choice("theme", T("Тема", "Theme"), settings.Theme, ("light", T("светлая", "light")), ("dark", T("тёмная", "dark")));

            Heading(T("Распознавание речи (Whisper)", "Speech recognition (Whisper)"));
            Field("whisper.server", "whisper-server.exe", settings.WhisperServer, false);
            Field("whisper.model", T("Модель (ggml-….bin)", "Model (ggml-….bin)"), settings.WhisperModelFile, false);
            Choice("whisper.device", T("Считает", "Runs on"), settings.WhisperDevice,
                ("gpu", T("видеокарта", "graphics card")), ("cpu", T("процессор", "processor")));
            Own("whisper");

            Heading(T("Голос", "Voice"));
            Choice("voice.engine", "Piper", settings.VoiceEngine,
                ("builtin", "BingBongVoice.exe"), ("python", "Python (piper-tts)"));
            Field("voices", T("Папка голосов", "Voices folder"), settings.VoicesFolder, true);
            _voices = new Label { AutoSize = true, MaximumSize = new Size(420, 0), Tag = "soft", Margin = new Padding(3, 0, 3, 6) };
            _grid.Controls.Add(_voices, 1, _grid.RowCount);
            _grid.Controls.Add(MakeButton(T("Добавить голос…", "Add a voice…"), AddVoice), 2, _grid.RowCount++);
            ShowVoices();
            Field("piper.python", "python.exe", settings.PiperPython, false);
            Own("piper");

            Heading(T("Текстовая нейросеть", "Text AI"));
            Choice("llm.kind", T("Программа", "Program"), settings.LlmKind, ("lmstudio", "LM Studio"), ("ollama", "Ollama"),
                ("custom", T("своя программа", "own program")), ("none", T("нет", "none")));
            Field("llm.port", T("Порт", "Port"), settings.Number("llm.port", 1234).ToString(), null);
            Own("llm");

            var ok = MakeButton("OK", Save);
            var cancel = MakeButton(T("Отмена", "Cancel"), Close);
            var row = new FlowLayoutPanel { AutoSize = true, Anchor = AnchorStyles.Right, Margin = new Padding(0, 12, 0, 0) };
            row.Controls.Add(ok);
            row.Controls.Add(cancel);
            _grid.Controls.Add(row, 0, _grid.RowCount++);
            _grid.SetColumnSpan(row, 3);
            AcceptButton = ok;
            CancelButton = cancel;
            Theme.Apply(this);
        }

        void Heading(string text)
        {
            var label = new Label { Text = text, AutoSize = true, Font = new Font(BingBongHelper.Text.FontName, 11, FontStyle.Bold), Margin = new Padding(0, 10, 0, 4) };
            _grid.Controls.Add(label, 0, _grid.RowCount++);
            _grid.SetColumnSpan(label, 3);
        }

        void Row(string key, string label, Control control, Control extra = null)
        {
            control.Width = 420;
            _fields[key] = control;
            _grid.Controls.Add(new Label { Text = label, AutoSize = true, Margin = new Padding(3, 6, 8, 0) }, 0, _grid.RowCount);
            _grid.Controls.Add(control, 1, _grid.RowCount);
            if (extra != null) _grid.Controls.Add(extra, 2, _grid.RowCount);
            _grid.RowCount++;
        }

        // A text field; folder true/false adds a button that picks a folder/a file.
        void Field(string key, string label, string value, bool? folder)
        {
            var box = new TextBox { Text = value };
            Row(key, label, box, folder == null ? null : MakeButton("…", () => Browse(box, folder.Value)));
            if (key == "voices") box.TextChanged += (_, _) => ShowVoices();
        }

        void Choice(string key, string label, string value, params (string Value, string Label)[] options)
        {
            var box = new ComboBox { DropDownStyle = ComboBoxStyle.DropDownList, Tag = options.Select(o => o.Value).ToArray() };
            box.Items.AddRange(options.Select(o => (object)o.Label).ToArray());
            box.SelectedIndex = Math.Max(0, Array.FindIndex(options, o => o.Value == value));
            Row(key, label, box);
        }

        // The person's own program instead of the one above.
        void Own(string name)
        {
            Field(name + ".program", T("Своя программа", "Own program"), _settings.Get(name + ".program", ""), false);
            Field(name + ".args", T("Её параметры", "Its arguments"), _settings.Get(name + ".args", ""), null);
        }

        Button MakeButton(string text, Action click)
        {
            var button = new Button { Text = text, AutoSize = true, MinimumSize = new Size(40, 28), Margin = new Padding(3, 2, 3, 2) };
            button.Click += (_, _) => click();
            return button;
        }

        void Browse(TextBox box, bool folder)
        {
            if (folder)
            {
                using var dialog = new FolderBrowserDialog { SelectedPath = box.Text };
                if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.SelectedPath;
            }
            else
            {
                using var dialog = new OpenFileDialog { FileName = box.Text };
                if (dialog.ShowDialog(this) == DialogResult.OK) box.Text = dialog.FileName;
            }
        }

        void ShowVoices()
        {
            var voices = Services.PiperVoices(_fields["voices"].Text);
            _voices.Text = voices.Count == 0 ? T("голосов нет", "no voices")
                : string.Join(", ", voices.Select(v => v.Item2 ? v.Item1 : v.Item1 + T(" (нет .json)", " (no .json)")));
        }

        // A voice is its .onnx and the .onnx.json beside it, copied into the voices folder.
        void AddVoice()
        {
            using var dialog = new OpenFileDialog { Filter = "Piper (*.onnx)|*.onnx" };
            if (dialog.ShowDialog(this) != DialogResult.OK) return;
            string folder = _fields["voices"].Text;
            Directory.CreateDirectory(folder);
            foreach (string file in new[] { dialog.FileName, dialog.FileName + ".json" }.Where(File.Exists))
                File.Copy(file, Path.Combine(folder, Path.GetFileName(file)), true);
            ShowVoices();
        }

        void Save()
        {
            foreach (var pair in _fields)
                _settings.Set(pair.Key, pair.Value is ComboBox box ? ((string[])box.Tag)[box.SelectedIndex] : pair.Value.Text.Trim());
            _settings.Save();
            DialogResult = DialogResult.OK;
        }
    }

    // Each helper's log, read while the helper still writes it and refreshed every second while open.
    sealed class LogWindow : Form
    {
        readonly List<LocalService> _services;
        readonly TabControl _tabs = new TabControl { Dock = DockStyle.Fill };
        readonly System.Windows.Forms.Timer _timer = new System.Windows.Forms.Timer { Interval = 1000 };

        public LogWindow(List<LocalService> services, Icon icon)
        {
            _services = services;
            Icon = icon;
            Font = new Font(BingBongHelper.Text.FontName, 10);
            Text = "Bing Bong AI – " + BingBongHelper.Text.T("журналы", "logs");
            Size = new Size(900, 560);
            StartPosition = FormStartPosition.CenterParent;
            foreach (LocalService service in services)
            {
                var page = new TabPage(service.Title);
                page.Controls.Add(new TextBox
                {
                    Multiline = true, ReadOnly = true, WordWrap = false, ScrollBars = ScrollBars.Both, Dock = DockStyle.Fill,
                    Font = new Font(FontFamily.GenericMonospace, 9)
                });
                _tabs.TabPages.Add(page);
            }
            Controls.Add(_tabs);
            Theme.Apply(this);
            _tabs.SelectedIndexChanged += (_, _) => ShowLog();
            _timer.Tick += (_, _) => ShowLog();
            _timer.Start();
            ShowLog();
        }

        void ShowLog()
        {
            if (_tabs.SelectedIndex < 0) return;
            var box = (TextBox)_tabs.SelectedTab.Controls[0];
            string text;
            try { text = Read(_services[_tabs.SelectedIndex].LogPath); }
            catch (IOException) { return; }             // being replaced by a new start: the next tick reads it
            if (box.Text == text) return;
            box.Text = text;
            box.SelectionStart = text.Length;
            box.ScrollToCaret();
        }

        // The helper keeps writing its log, so it is opened sharing both reading and writing.
        internal static string Read(string path)
        {
            if (!File.Exists(path)) return BingBongHelper.Text.T("журнала ещё нет: помощник не запускался", "no log yet: the helper has not been started") + "\r\n";
            using var stream = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
            using var reader = new StreamReader(stream, Encoding.UTF8);
            return reader.ReadToEnd().Replace("\r\n", "\n").Replace("\n", "\r\n");
        }

        protected override void OnFormClosed(FormClosedEventArgs e)
        {
            _timer.Dispose();
            base.OnFormClosed(e);
        }
    }
}
