/*
 * Shows a window that lists local helper services, lets the user start or stop each one, and
 * reports each one's state, address and memory use. The constructor builds the service list, a
 * tray icon, the controls and a one-second timer that calls RefreshAll. RefreshAll does the
 * polling on a worker thread: it reads the listening ports, refreshes each service, and every
 * third visible tick also reads memory. Back on the UI thread, ShowStates paints the rows and the
 * tray tooltip. BuildUi runs again after a settings change, so every per-row array must stay
 * parallel to _services by index.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;

namespace BingBongHelper
{
    // Main window: start/stop the local helpers, see what they report.
    sealed class HelperForm : Form
    {
        readonly HelperSettings _settings;
        /// <summary>
        /// The position of a service in this list is its row index in _dots, _states, _buttons and
        /// _memory.
        /// </summary>
        readonly List<LocalService> _services = new List<LocalService>();
        readonly NotifyIcon _tray;
        readonly System.Windows.Forms.Timer _timer;
        readonly Icon _icon;
        /// <summary>
        /// Counts visible refreshes; memory is read when it is a multiple of 3. Setting it to 0
        /// forces a read on the next refresh.
        /// </summary>
        int _ticks;
        /// <summary>
        /// Set while a poll is awaiting, so a timer tick that lands during a slow poll returns at
        /// once instead of starting a second one.
        /// </summary>
        bool _refreshing;
        /// <summary>
        /// Set by OpenSettings when any helper is running; BuildUi then adds the restart note to
        /// the hint.
        /// </summary>
        bool _restartNote;
        /// <summary>
        /// At most one log window; OpenLogs reuses it while it is not disposed.
        /// </summary>
        LogWindow _logs;
        /// <summary>
        /// Must be true together with the saved AutoStart setting before OnShown starts anything.
        /// </summary>
        readonly bool _autostart;

        /// <summary>
        /// These arrays and _memory start empty and are resized in BuildUi to _services.Count.
        /// RefreshAll compares their length with its snapshot before writing into them.
        /// </summary>
        Label[] _dots = Array.Empty<Label>();
        Label[] _states = Array.Empty<Label>();
        Button[] _buttons = Array.Empty<Button>();
        (long Bytes, long? VideoBytes)?[] _memory = Array.Empty<(long, long?)?>();

        public HelperForm(HelperSettings settings, bool autostart = true)
        {
            _settings = settings;
            _autostart = autostart;
            _icon = Icon.ExtractAssociatedIcon(Application.ExecutablePath);
            Icon = _icon;
            Font = new Font(BingBongHelper.Text.FontName, 10);
            FormBorderStyle = FormBorderStyle.FixedSingle;
            MaximizeBox = false;
            StartPosition = FormStartPosition.CenterScreen;
            AutoSize = true;
            AutoSizeMode = AutoSizeMode.GrowAndShrink;
            Padding = new Padding(14);

            // The fixed order gives Whisper row 0 and Piper row 1. The text AI service gets row 2
            // only when Services.TextAi returns non-null.
            _services.Add(Services.Whisper(settings));
            _services.Add(Services.Piper(settings));
            var textAi = Services.TextAi(settings);
            if (textAi != null) _services.Add(textAi);

            _tray = new NotifyIcon { Icon = _icon, Text = "Bing Bong AI", Visible = true };
            _tray.DoubleClick += (_, _) => ShowFromTray();

            // BuildUi already ends with a RefreshAll, so the rows have a state before the timer
            // first fires.
            BuildUi();

            // A WinForms timer raises Tick on the UI thread. With a 1000 ms interval, the "every 3
            // seconds" memory read is three ticks.
            _timer = new System.Windows.Forms.Timer { Interval = 1000 };
            _timer.Tick += (_, _) => RefreshAll();
            DoubleBuffered = true;
            _timer.Start();
        }

        // ---------- window lifecycle ----------

        protected override void OnShown(EventArgs e)
        {
            base.OnShown(e);
            // Only the services whose StartsWithOthers is true are started here; Start all starts
            // every service.
            if (_autostart && _settings.AutoStart)
                foreach (LocalService service in _services.Where(s => s.StartsWithOthers)) service.Start();
            RefreshAll();
        }

        protected override void OnResize(EventArgs e)
        {
            base.OnResize(e);
            // A hidden window has no taskbar entry; it comes back through a tray double-click or
            // the Open menu item.
            if (WindowState == FormWindowState.Minimized) Hide();    // sits in the tray
        }

        protected override void OnFormClosing(FormClosingEventArgs e)
        {
            // The timer is stopped first so no refresh starts while the helpers are being stopped.
            _timer.Stop();
            // Stopping waits for the helpers to end: the app closes later.
            Cursor = Cursors.WaitCursor;
            // Runs on the UI thread and blocks until each owned service's Stop returns, which is
            // why the wait cursor is set just before.
            StopAll();               // the helpers this window started belong to it
            // The tray icon is hidden and released before the base class finishes closing the
            // form.
            _tray.Visible = false;
            _tray.Dispose();
            base.OnFormClosing(e);
        }

        // ---------- building the UI ----------

        void BuildUi()
        {
            // Paired with ResumeLayout near the end, so the rebuild lays out once rather than
            // after each added control.
            SuspendLayout();
            // Called again after settings change: all controls are rebuilt, and the row arrays are
            // resized to match the current service count. The old controls are disposed, not only
            // removed, so their handles do not pile up.
            foreach (Control old in Controls.Cast<Control>().ToList())
                old.Dispose();
            Controls.Clear();
            Text = "Bing Bong AI – " + BingBongHelper.Text.T("помощники на ПК", "local helpers");

            var layout = new TableLayoutPanel { AutoSize = true, ColumnCount = 1, Dock = DockStyle.Fill };
            Controls.Add(layout);

            var grid = new TableLayoutPanel { AutoSize = true, ColumnCount = 3, Margin = new Padding(0, 0, 0, 8) };
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 470));
            grid.ColumnStyles.Add(new ColumnStyle(SizeType.AutoSize));
            layout.Controls.Add(grid);

            // Example: with the text AI service present, rows is 3, and each array gets indices 0
            // to 2.
            int rows = _services.Count;
            _dots = new Label[rows];
            _states = new Label[rows];
            _buttons = new Button[rows];
            _memory = new (long, long?)?[rows];

            for (int i = 0; i < rows; i++)
            {
                // A C# for loop shares one i across iterations. Capturing i would give rows, which
                // is out of range, at click time, so each button captures its own copy.
                int index = i;
                _dots[i] = new Label
                {
                    Text = "●", AutoSize = true, Font = new Font(BingBongHelper.Text.FontName, 18),
                    Margin = new Padding(0, 4, 6, 10), Tag = "keep"      // colour comes from the state
                };
                var details = new FlowLayoutPanel
                {
                    FlowDirection = FlowDirection.TopDown, AutoSize = true, WrapContents = false,
                    Margin = new Padding(0, 6, 10, 10)
                };
                details.Controls.Add(new Label
                {
                    Text = _services[i].Title, AutoSize = true, Font = new Font(BingBongHelper.Text.FontName, 11, FontStyle.Bold)
                });
                // Its maximum width matches the 470-pixel middle column, so long state text wraps
                // inside the column instead of widening the grid.
                _states[i] = new Label { AutoSize = true, MaximumSize = new Size(470, 0), Tag = "soft" };
                details.Controls.Add(_states[i]);

                // Starts with empty text; ShowStates sets it to Start or Stop from the service's
                // Owned flag.
                _buttons[i] = MakeButton("", 120, () => Toggle(index));
                _buttons[i].Margin = new Padding(0, 10, 0, 10);
                // The dot, the details and the button go into columns 0, 1 and 2 of row i.
                grid.Controls.Add(_dots[i], 0, i);
                grid.Controls.Add(details, 1, i);
                grid.Controls.Add(_buttons[i], 2, i);
            }

            var row = new FlowLayoutPanel { AutoSize = true, WrapContents = false, Margin = new Padding(0, 0, 0, 6) };
            row.Controls.Add(MakeButton(BingBongHelper.Text.T("Запустить всё", "Start all"), 130, StartAll));
            // The button stops helpers on a worker thread; closing the window uses the blocking
            // StopAll instead.
            row.Controls.Add(MakeButton(BingBongHelper.Text.T("Остановить всё", "Stop all"), 140, StopAllInBackground));
            row.Controls.Add(MakeButton(BingBongHelper.Text.T("Журналы", "Logs"), 105, OpenLogs));
            row.Controls.Add(MakeButton(BingBongHelper.Text.T("Настройки", "Settings"), 115, OpenSettings));
            row.Controls.Add(MakeButton(BingBongHelper.Text.T("Ярлык на рабочий стол", "Desktop shortcut"), 190, MakeShortcut));
            layout.Controls.Add(row);

            var autoStart = new CheckBox
            {
                Text = BingBongHelper.Text.T("Запускать всё сразу при открытии", "Start everything when opened"),
                AutoSize = true, Checked = _settings.AutoStart, Margin = new Padding(3, 4, 0, 6)
            };
            // Each change is saved straight away, so it persists even if the settings dialog is
            // never opened.
            autoStart.CheckedChanged += (_, _) => { _settings.Set("autostart", autoStart.Checked); _settings.Save(); };
            layout.Controls.Add(autoStart);

            string hint = BingBongHelper.Text.T(
                "Свернёшь окно – оно спрячется в трей возле часов. Закроешь – помощники, запущенные отсюда, выключатся.",
                "Minimise the window and it waits in the tray next to the clock. Close it and the helpers started here stop.");
            if (_restartNote)
                hint += "\n" + BingBongHelper.Text.T(
                    "Новые настройки программ применятся, когда помощник запустится заново («Остановить» → «Запустить»).",
                    "New program settings apply when a helper starts again (Stop, then Start).");
            layout.Controls.Add(new Label { Text = hint, AutoSize = true, MaximumSize = new Size(700, 0), Tag = "soft" });

            var menu = new ContextMenuStrip();
            menu.Items.Add(BingBongHelper.Text.T("Открыть", "Open"), null, (_, _) => ShowFromTray());
            menu.Items.Add(BingBongHelper.Text.T("Запустить всё", "Start all"), null, (_, _) => StartAll());
            menu.Items.Add(BingBongHelper.Text.T("Остановить всё", "Stop all"), null, (_, _) => StopAllInBackground());
            menu.Items.Add(new ToolStripSeparator());
            menu.Items.Add(BingBongHelper.Text.T("Выход", "Exit"), null, (_, _) => Close());
            // BuildUi can run more than once, so the previous tray menu is disposed before the new
            // one replaces it.
            _tray.ContextMenuStrip?.Dispose();
            _tray.ContextMenuStrip = menu;

            // Applied after every control exists so the theme reaches all of them.
            Theme.Apply(this);
            ResumeLayout();
            _ticks = 0;       // the next refresh re-reads how much memory each server uses
            RefreshAll();
        }

        /// <summary>
        /// The width is only a minimum; GrowOnly lets a longer translated label widen the button
        /// without shrinking it below that width.
        /// </summary>
        Button MakeButton(string text, int width, Action click)
        {
            var button = new Button
            {
                Text = text, AutoSize = true, AutoSizeMode = AutoSizeMode.GrowOnly,
                MinimumSize = new Size(width, 34), Padding = new Padding(6, 0, 6, 0), Margin = new Padding(0, 0, 8, 0)
            };
            button.Click += (_, _) => click();
            return button;
        }

        /// <summary>
        /// The row's button is disabled while the action runs. Stop waits for the helper to end, so
        /// it runs on the thread pool, while Start is called directly on the UI thread.
        /// </summary>
        async void Toggle(int index)
        {
            LocalService service = _services[index];
            Button button = _buttons[index];
            button.Enabled = false;
            if (service.Owned) await Task.Run(() => service.Stop());
            else service.Start();
            // A settings change can rebuild the controls during the await and dispose this button,
            // so it is only re-enabled if it still exists.
            if (!button.IsDisposed) button.Enabled = true;
            RefreshAll();
        }

        void StartAll() { foreach (LocalService service in _services) service.Start(); RefreshAll(); }

        // Used when the window closes: wait for the helpers to be gone before closing.
        void StopAll() { foreach (LocalService service in _services.Where(s => s.Owned)) service.Stop(); if (!IsDisposed) RefreshAll(); }

        /// <summary>
        /// The owned services are listed on the UI thread before Task.Run, so the worker never
        /// enumerates _services while the UI thread may change it.
        /// </summary>
        async void StopAllInBackground()
        {
            var running = _services.Where(s => s.Owned).ToList();
            await Task.Run(() => running.ForEach(s => s.Stop()));
            RefreshAll();
        }

        // ---------- refreshing ----------

        async void RefreshAll()
        {
            // Skips the call while a poll is in flight or after the form is disposed; the next
            // timer tick tries again.
            if (_refreshing || IsDisposed) return;
            _refreshing = true;
            // The poll works on a copy, so a settings rebuild can replace the list without
            // disturbing the worker.
            LocalService[] services = _services.ToArray();
            bool open = Visible && WindowState != FormWindowState.Minimized;
            // Because of &&, _ticks only advances while the window is open. Example: ticks 0 and 3
            // read memory, ticks 1 and 2 do not.
            bool readMemory = open && _ticks++ % 3 == 0;            // read the memory every 3 seconds

            (long, long?)?[] memory = await Task.Run(() =>
            {
                // The listening ports are collected once per poll and shared by every service's
                // Refresh.
                HashSet<int> ports = Ports.Listening();
                var result = new (long, long?)?[services.Length];
                for (int i = 0; i < services.Length; i++)
                {
                    services[i].Refresh(open, ports);
                    // Memory is read for services this window owns, and for external ones only
                    // when they are an LmStudioService. Any other external service keeps a null
                    // slot.
                    if (readMemory && (services[i].Owned ||
                        (services[i].State == ServerState.External && services[i] is LmStudioService)))
                        result[i] = services[i].Memory();
                }
                return result;
            });

            // Cleared before the checks below, so a discarded result never blocks later refreshes.
            _refreshing = false;
            // The results are indexed by the snapshot's positions. If the form closed or the
            // service list changed during the await, they no longer match the rows and are
            // dropped.
            if (IsDisposed || _states.Length != services.Length || !services.SequenceEqual(_services)) return;
            for (int i = 0; i < services.Length; i++)
            {
                // On ticks that did not read memory, the last values stay in place, so the memory
                // line does not blink every second.
                if (readMemory) _memory[i] = memory[i];
                // A service that is neither owned nor external has its memory cleared, so a
                // stopped helper shows no stale figures.
                if (!services[i].Owned && services[i].State != ServerState.External) _memory[i] = null;
            }
            ShowStates();
        }

        void ShowStates()
        {
            for (int i = 0; i < _services.Count; i++)
            {
                LocalService service = _services[i];
                // Each state maps to a dot colour and a status text; any state not listed falls to
                // the grey "off" case.
                var (colour, text) = service.State switch
                {
                    // the address is the one to copy into the mod
                    ServerState.Running => (Color.FromArgb(46, 160, 67),
                        BingBongHelper.Text.T("работает", "running") + (service.Detail.Length > 0 ? " · " + service.Detail : "") +
                        "\n" + BingBongHelper.Text.T("адрес в моде: ", "address in the mod: ") + service.Address + MemoryLine(_memory[i]) + LastLine(service)),
                    ServerState.Starting => (Theme.Current.Accent, BingBongHelper.Text.T("запускается…", "starting…") +
                        (service.Detail.Length > 0 ? " " + service.Detail : "")),
                    ServerState.External => (Color.FromArgb(60, 110, 200), BingBongHelper.Text.T("уже работает (запущен не отсюда)", "already running (started elsewhere)") +
                        (service.Detail.Length > 0 ? " · " + service.Detail : "") + "\n" + service.Address + MemoryLine(_memory[i])),
                    ServerState.Failed => (Color.FromArgb(190, 40, 30), BingBongHelper.Text.T("остановился с ошибкой – открой «Журналы»", "stopped with an error: see Logs") +
                        (service.Detail.Length > 0 ? "\n" + service.Detail : "")),
                    ServerState.Missing => (Color.FromArgb(190, 40, 30), BingBongHelper.Text.T("не настроен: ", "not set up: ") + service.Detail),
                    _ => (Color.FromArgb(160, 150, 140), BingBongHelper.Text.T("выключен", "off"))
                };
                // Properties are only assigned when the value changed, so an unchanged row is left
                // untouched on each one-second tick.
                if (_dots[i].ForeColor != colour) _dots[i].ForeColor = colour;
                if (_states[i].Text != text) _states[i].Text = text;

                string label = service.Owned ? BingBongHelper.Text.T("Остановить", "Stop") : BingBongHelper.Text.T("Запустить", "Start");
                if (_buttons[i].Text != label) _buttons[i].Text = label;
                // This window does not own an external helper, so its button stays disabled. A
                // Starting button keeps whatever state Toggle gave it; any other state re-enables
                // it.
                if (service.State == ServerState.External) _buttons[i].Enabled = false;
                else if (!_buttons[i].Enabled && service.State != ServerState.Starting) _buttons[i].Enabled = true;
            }

            // Example: with all three services running, the text is "Bing Bong AI: Whisper ✓ Piper
            // ✓ LLM ✓", which is 37 characters.
            string tooltip = "Bing Bong AI: " + string.Join(" ",
                _services.Select(s => ShortName(s) + " " + StateMark(s)));
            // NotifyIcon.Text rejects text longer than 63 characters, so anything beyond that is
            // cut off.
            _tray.Text = tooltip.Length > 63 ? tooltip.Substring(0, 63) : tooltip;
        }

        /// <summary>
        /// Any service name other than whisper or piper is shown as LLM.
        /// </summary>
        static string ShortName(LocalService service) => service.Name switch
        {
            "whisper" => "Whisper", "piper" => "Piper", _ => "LLM"
        };

        /// <summary>
        /// Returns "" when there is no reading. Video memory is added only when it is present and
        /// above zero, so null and 0 are both left out.
        /// </summary>
        static string MemoryLine((long Bytes, long? VideoBytes)? memory)
        {
            if (memory == null) return "";
            string text = "\n" + BingBongHelper.Text.T("память: ОЗУ ", "memory: RAM ") + FormatSize(memory.Value.Bytes);
            if (memory.Value.VideoBytes is > 0)
                text += BingBongHelper.Text.T(" · видеопамять ", " · video memory ") + FormatSize(memory.Value.VideoBytes.Value);
            return text;
        }

        /// <summary>
        /// Only ProcessService instances named whisper or piper get this line. Both LastSeconds and
        /// LastAt must be set, otherwise "no requests yet" is shown, and the speech length is added
        /// only when LastSpeechSeconds has a value.
        /// </summary>
        static string LastLine(LocalService service)
        {
            if (service is not ProcessService || service.Name is not ("whisper" or "piper"))
                return "";        // LLM servers don't get a time line
            if (service.LastSeconds is not double seconds || service.LastAt is not DateTime at)
                return "\n" + BingBongHelper.Text.T("запросов ещё не было", "no requests yet");
            string what = service.Name == "whisper"
                ? BingBongHelper.Text.T("последний вопрос", "last question")
                : BingBongHelper.Text.T("последняя фраза", "last phrase");
            string speech = service.LastSpeechSeconds is double speechSeconds
                ? $"{speechSeconds:0.0} " + BingBongHelper.Text.T("с речи, ", "s of speech, ")
                : "";
            return $"\n{what}: {seconds:0.00} " + BingBongHelper.Text.T("с", "s") + " (" + speech + BingBongHelper.Text.T("в ", "at ") + $"{at:HH:mm})";
        }

        /// <summary>
        /// Below 1 GiB, whole MiB are shown with the remainder truncated; from 1 GiB up, GiB are
        /// shown with one decimal. Example: 734,003,200 gives "700 MB" and 3,221,225,472 gives "3.0
        /// GB".
        /// </summary>
        static string FormatSize(long bytes) =>
            bytes < 1L << 30 ? $"{bytes >> 20} " + BingBongHelper.Text.T("МБ", "MB") : $"{bytes / (double)(1L << 30):0.0} " + BingBongHelper.Text.T("ГБ", "GB");

        /// <summary>
        /// External counts as up, the same as Running; Failed, Missing and off all show a dash.
        /// </summary>
        static string StateMark(LocalService s) => s.State switch
        {
            ServerState.Running or ServerState.External => "✓", ServerState.Starting => "…", _ => "–"
        };

        // ---------- tray and windows ----------

        void ShowFromTray()
        {
            // Show is called before the state is set to Normal, so a window hidden while minimised
            // reappears at its normal size.
            Show();
            WindowState = FormWindowState.Normal;
            Activate();
            // Resetting the counter makes this refresh read memory at once instead of waiting up
            // to three ticks.
            _ticks = 0;
            RefreshAll();
        }

        void OpenLogs()
        {
            // A second click brings the existing log window forward instead of opening another.
            if (_logs != null && !_logs.IsDisposed) { _logs.Activate(); return; }
            _logs = new LogWindow(_services, _icon);
            _logs.Show(this);
        }

        void OpenSettings()
        {
            // The using declaration disposes the dialog when the method returns, whether it was
            // confirmed or cancelled.
            using var form = new SettingsForm(_settings, _icon);
            if (form.ShowDialog(this) != DialogResult.OK) return;
            // Language, font and theme are switched before BuildUi so the rebuilt controls take
            // the new texts and colours.
            BingBongHelper.Text.Use(_settings.Language);
            Font = new Font(BingBongHelper.Text.FontName, 10);
            Theme.Use(_settings.Theme);

            // Running helpers pick up the new settings only when they start again.
            _restartNote = _services.Any(s => s.Owned);
            // The text AI service is replaced before the rebuild, so the new rows match the new
            // list.
            ReplaceTextAi();
            // An open log window is closed, so the next Logs click creates a fresh one.
            if (_logs != null && !_logs.IsDisposed) _logs.Close();
            BuildUi();
        }

        // The text helper is rebuilt from the new settings, unless this window is running it.
        void ReplaceTextAi()
        {
            // The text AI service is found by any of these three names.
            LocalService textAi = _services.FirstOrDefault(s => s.Name is "lmstudio" or "ollama" or "textai");
            if (textAi != null && textAi.Owned) return;      // a running one stays as it is
            // The replacement is added at the end of the list, so it keeps the last row.
            if (textAi != null) _services.Remove(textAi);
            LocalService replacement = Services.TextAi(_settings);
            if (replacement != null) _services.Add(replacement);
        }

        void MakeShortcut()
        {
            try
            {
                // The shortcut is made through the WScript.Shell COM object with late binding. If
                // it is missing or any step throws, the catch below shows the error message
                // instead.
                Type shellType = Type.GetTypeFromProgID("WScript.Shell");
                dynamic shell = Activator.CreateInstance(shellType);
                string shortcutPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory),
                    BingBongHelper.Text.T("Бинг-Бонг помощники", "Bing Bong helpers") + ".lnk");
                dynamic shortcut = shell.CreateShortcut(shortcutPath);
                shortcut.TargetPath = Application.ExecutablePath;
                shortcut.WorkingDirectory = Services.Root;
                // ",0" selects the first icon stored in the executable.
                shortcut.IconLocation = Application.ExecutablePath + ",0";
                shortcut.Description = "Bing Bong AI: Whisper + Piper";
                shortcut.Save();
                MessageBox.Show(BingBongHelper.Text.T("Ярлык «Бинг-Бонг помощники» на рабочем столе.",
                    "The \"Bing Bong helpers\" shortcut is on the desktop."), "Bing Bong AI",
                    MessageBoxButtons.OK, MessageBoxIcon.Information);
            }
            catch (Exception e)
            {
                MessageBox.Show(BingBongHelper.Text.T("Не получилось создать ярлык: ", "Could not create the shortcut: ") + e.Message,
                    "Bing Bong AI", MessageBoxButtons.OK, MessageBoxIcon.Warning);
            }
        }
    }
}
