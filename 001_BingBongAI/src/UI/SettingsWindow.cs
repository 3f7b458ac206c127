/*
 * Builds the mod's settings menu: a Unity UI window on its own canvas whose five tabs write
 * choices straight into Plugin config entries and SecretStore. A change of choice runs ApplyFields
 * to save typed text, writes the config, then calls Rebuild, which destroys the frame and redraws
 * the current tab from config, so input-field references last only until the next Rebuild. Async
 * actions (model listing, the brain test, voice lists, the microphone test) re-check the window,
 * tab or _generation after each await and drop results that no longer apply. A support overlay can
 * sit above the frame, and LateUpdate refits the scroll area and refreshes the usage line.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using BepInEx.Configuration;
using BingBongAI.Ai;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Game;
using BingBongAI.Net;
using BingBongAI.Secrets;
using BingBongAI.Voice;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongAI.UI;

/// <summary>
/// The settings window: where BingBong's words come from (the brain), where
/// his voice comes from (text to speech), how he hears (speech recognition),
/// how he behaves and what he remembers.
/// </summary>
internal sealed class SettingsWindow : MenuWindow
{
    /// <summary>
    /// False until the first Toggle has created the instance, so other code can ask this before the
    /// window has ever existed.
    /// </summary>
    public static bool IsOpen => s_instance != null && s_instance.isOpen;
    public override bool openOnStart => false;
    public override bool closeOnPause => true;
    public override bool closeOnUICancel => true;
    public override bool blocksPlayerInput => true;
    // Pause hides the cursor for a paused game; this one is a menu.
    public override bool showCursorWhileOpen => true;
    /// <summary>
    /// Rebuild sets this to the Brain tab chip, so it is null only before the first build.
    /// </summary>
    public override Selectable objectToSelectOnOpen => _firstSelectable;

    /// <summary>
    /// Every other width is derived from this one: Content is 1060 - 64 = 996 and FieldsWidth is
    /// 996 - 200 - 12 = 784. The fixed chip widths further down are sized to 784; for example,
    /// three chips of 254.66667 plus two 10-pixel gaps make 784.
    /// </summary>
    private const float Width = 1060f;
    private const float LabelWidth = 200f;
    // MenuWindow's own content width, so it can be matched to pixels exactly.
    private const float Content = Width - 64f;
    // Kept between runs, so switching group gives back the same choice.
    private static string s_lastOnline = "deepseek";
    /// <summary>
    /// Read by SwitchGroup when the player moves to the local group; RememberPrevious overwrites it
    /// with the preset being left.
    /// </summary>
    private static string s_lastLocal = "lmstudio";
    /// <summary>
    /// Maps a preset id to the (base URL, model) pair that was in use when the player left it.
    /// RememberPrevious fills it only for presets with OwnAddress, and SwitchProvider reads it
    /// back. Because it is static it outlives the window instance, but not the process.
    /// </summary>
    private static readonly Dictionary<string, (string, string)> s_typed =
        new Dictionary<string, (string, string)>();
    /// <summary>
    /// Updated each time the Listen tab is drawn with an online provider, so the Online chip
    /// returns to that one rather than to a fixed service.
    /// </summary>
    private static string s_lastListenOnline = "groq";
    // The column right of the labels: Content minus the label and the gap
    // after it.
    private const float FieldsWidth = Content - LabelWidth - 12f;

    /// <summary>
    /// There is at most one window; static so that Toggle, CloseWindow, IsOpen and ShowSupport can
    /// reach it without a reference.
    /// </summary>
    private static SettingsWindow s_instance;
    /// <summary>
    /// The canvas transform. It is the parent of the frame and the support overlay, and it is
    /// handed to dropdowns and hints so their pop-ups sit above the frame.
    /// </summary>
    private RectTransform _root;
    /// <summary>
    /// Destroyed and created again by every Rebuild; everything the tabs draw hangs under it.
    /// </summary>
    private RectTransform _frame;
    private RectTransform _panel;
    private ScrollRect _scroll;
    /// <summary>
    /// The tab the current scroll area was built for. Rebuild puts the old scroll offset back only
    /// when this still equals _tab.
    /// </summary>
    private Tab _scrolledTab;
    /// <summary>
    /// The content height and screen height from the last FitToScreen. LateUpdate compares them
    /// with the current values to decide whether to fit again.
    /// </summary>
    private float _fittedHeight;
    private float _fittedScreenHeight;
    private Selectable _firstSelectable;

    private Tab _tab;
    private TMP_InputField _url;
    private TMP_InputField _model;
    private TMP_InputField _key;
    private Button _deleteKey;
    private TextMeshProUGUI _keyInfo;
    /// <summary>
    /// The usage note of the current tab, or null on tabs without one. LateUpdate refreshes it
    /// about once a second using _usageShownAt.
    /// </summary>
    private TextMeshProUGUI _usage;
    private float _usageShownAt;
    private Button _testButton;
    /// <summary>
    /// Kept outside the UI so that a Rebuild, which recreates _status, shows the same message in
    /// the same colour.
    /// </summary>
    private string _statusText = "";
    private Color _statusColor = UiKit.Ink;

    // The list this address last offered, whatever was shown then.
    private string _fetchedFor;
    /// <summary>
    /// Only meaningful while _fetchedFor equals the current preset id. OnListModels and OnAllLocal
    /// set both together.
    /// </summary>
    private List<string> _fetchedModels;
    /// <summary>
    /// The preset id whose last model listing threw. ModelChoiceRow then says the list is
    /// unavailable instead of loading.
    /// </summary>
    private string _modelsFailedFor;
    /// <summary>
    /// Null means not known, either still checking or failed, which _lmFailed tells apart. An empty
    /// list means the service answered that nothing is loaded.
    /// </summary>
    private List<string> _lmLoaded;
    private bool _lmFailed;

    /// <summary>
    /// These input fields are non-null only while their row is on screen. Rebuild nulls them all,
    /// each tab builder sets only the ones it draws, and ApplyFields saves only the non-null ones.
    /// </summary>
    private TMP_InputField _speechUrl;
    private TMP_InputField _speechModel;
    private TMP_InputField _speechVoice;
    private TMP_InputField _instructions;
    private TMP_InputField _speechKey;
    private TMP_InputField _persona;
    private TMP_InputField _myName;
    private Button _listenButton;
    private AudioSource _preview;
    private TMP_InputField _listenUrl;
    private TMP_InputField _listenModel;
    private TMP_InputField _listenKey;
    private TextMeshProUGUI _listenKeyInfo;
    private Button _micTestButton;

    /// <summary>
    /// Recreated by each Rebuild outside the scrolling panel; SetStatus also updates it in place.
    /// </summary>
    private TextMeshProUGUI _status;
    // Switching provider cancels a request still running, or an answer for the
    // old one would put itself here after the switch.
    private int _generation;
    /// <summary>
    /// The support overlay under _root, a sibling of _frame. Null while no overlay is shown.
    /// </summary>
    private RectTransform _support;
    private Button _supportClose;
    // Opened because there is no brain yet: closing the support closes the
    // window too.
    private bool _closeWithSupport;

    /// <summary>
    /// The first call creates the canvas (sort order 620 as passed to CreateCanvas) and adds this
    /// component to it. Later calls only flip between open and closed.
    /// </summary>
    public static void Toggle()
    {
        if (s_instance == null)
        {
            var canvas = UiKit.CreateCanvas("BingBongSettings", 620);
            s_instance = canvas.gameObject.AddComponent<SettingsWindow>();
            s_instance._root = (RectTransform)canvas.transform;
        }
        if (s_instance.isOpen) s_instance.Close(); else s_instance.Open();
    }

    /// <summary>
    /// Does nothing when the window was never created or is already closed.
    /// </summary>
    public static void CloseWindow()
    {
        if (s_instance != null && s_instance.isOpen) s_instance.Close();
    }

    /// <summary>
    /// The old message is cleared, then the tab is drawn, and only then is a model or voice list
    /// requested, so a "loading" status from those calls is not wiped by the clear.
    /// </summary>
    public override void OnOpen()
    {
        SetStatus("", UiKit.Ink);
        Rebuild();
        if (_tab == Tab.Brain && NeedsModelList()) OnListModels();
        if (_tab == Tab.Voice) LoadVoiceLists(force: false);
    }

    /// <summary>
    /// ApplyFields runs first so typed text reaches the config before the fields go away. Resetting
    /// _closeWithSupport means a later ordinary opening is not closed together with a support
    /// panel.
    /// </summary>
    public override void OnClose()
    {
        ApplyFields();
        UiKit.CloseDropdown();
        // A test still playing when the window closed.
        if (_preview != null) _preview.Stop();
        if (_support != null) Destroy(_support.gameObject);
        _support = null;
        _supportClose = null;
        _closeWithSupport = false;
    }

    // Called when the choice changes without the window closing, so the fields
    // match what is now in use. The scroll position is kept while the tab
    // stays the same.
    private void Rebuild()
    {
        // An open dropdown list belongs to the frame about to be destroyed.
        UiKit.CloseDropdown();
        // Read before the frame is destroyed; the offset is reused only when the same tab is being
        // drawn again.
        float scroll = _scroll != null && _scrolledTab == _tab
            ? _scroll.content.anchoredPosition.y : 0f;
        if (_frame != null) Destroy(_frame.gameObject);
        // Cleared so that ApplyFields and the listeners never save from rows of the old frame. A
        // tab that does not draw a field leaves it null.
        _url = _model = _key = _speechUrl = _speechModel = _speechVoice = _instructions = _speechKey = _persona = _myName = null;
        _listenUrl = _listenModel = _listenKey = null;
        _deleteKey = _testButton = _listenButton = _micTestButton = null;
        _keyInfo = _listenKeyInfo = _usage = null;

        _frame = UiKit.CentredPanel(_root, Width);

        // The frame is sized from the lines it holds, capped at the screen, and
        // everything past the cap scrolls instead.

        RectTransform header = UiKit.Row(_frame, "Header", 12f, TextAnchor.MiddleLeft, Content);
        // The version is appended through TMP rich-text tags, shown at 55% size in the soft ink
        // colour.
        var title = UiKit.Text(header,
            Lang.Get("settings.title") + " " +
            "<size=55%><color=#" + ColorUtility.ToHtmlStringRGB(UiKit.InkSoft) + ">" + Plugin.Version + "</color></size>",
            40f, UiKit.Ink, TextAlignmentOptions.Left);
        title.characterSpacing = 2f;
        var titleLayout = title.gameObject.AddComponent<LayoutElement>();
        // 996 - 300 - 12 = 684 leaves room for the 300-wide language button and the 12-pixel row
        // spacing.
        titleLayout.preferredWidth = Content - 300f - 12f;
        titleLayout.flexibleWidth = 1f;
        var language = UiKit.Button(header, Lang.MenuLanguageLabel(), 300f, OnLanguage, out TextMeshProUGUI languageLabel);
        language.GetComponent<LayoutElement>().preferredHeight = 40f;
        languageLabel.fontSize = 20f;

        RectTransform tabsRow = UiKit.Row(_frame, "Tabs", 10f, TextAnchor.MiddleLeft, Content);
        const int tabs = 5;
        // Five chips with four 10-pixel gaps: (996 - 40) / 5 = 191.2 pixels each.
        float chipWidth = (Content - 10f * (tabs - 1)) / tabs;
        // Whatever tab is selected, the Brain chip is what gets focus when the window opens.
        _firstSelectable = UiKit.Chip(tabsRow, Lang.Get("settings.tab_brain"), chipWidth, _tab == Tab.Brain, () => SwitchTab(Tab.Brain));
        UiKit.Chip(tabsRow, Lang.Get("settings.tab_voice"), chipWidth, _tab == Tab.Voice, () => SwitchTab(Tab.Voice));
        UiKit.Chip(tabsRow, Lang.Get("settings.tab_listen"), chipWidth, _tab == Tab.Listen, () => SwitchTab(Tab.Listen));
        UiKit.Chip(tabsRow, Lang.Get("settings.tab_behaviour"), chipWidth, _tab == Tab.Behaviour, () => SwitchTab(Tab.Behaviour));
        UiKit.Chip(tabsRow, Lang.Get("settings.tab_memory"), chipWidth, _tab == Tab.Memory, () => SwitchTab(Tab.Memory));

        // RoleNote and BuildsNote return null when they have nothing to say, and then no paragraph
        // is added.
        string role = RoleNote();
        if (role != null) UiKit.Paragraph(_frame, role, 20f, UiKit.Accent, Content);
        string builds = BuildsNote();
        if (builds != null) UiKit.Paragraph(_frame, builds, 20f, UiKit.Bad, Content);
        // Lists whatever GameHooks recorded as broken, joined with commas.
        if (GameHooks.Broken.Count > 0)
            UiKit.Paragraph(_frame, Lang.Get("settings.hooks_broken",
                ("list", string.Join(", ", GameHooks.Broken.ToArray()))), 20f, UiKit.Bad, Content);

        // Only this part scrolls, so the buttons below stay where they are.
        _panel = UiKit.ScrollArea(_frame, Content, 9f, out _scroll);
        _scrolledTab = _tab;

        // Any value not listed falls to the Behaviour tab.
        switch (_tab)
        {
            case Tab.Brain: BuildBrainTab(); break;
            case Tab.Voice: BuildVoiceTab(); break;
            case Tab.Listen: BuildListenTab(); break;
            case Tab.Memory: BuildMemoryTab(); break;
            default: BuildBehaviourTab(); break;
        }

        // Outside the panel, so it is reachable whatever the panel is holding.
        _status = UiKit.Paragraph(_frame, _statusText, 22f, _statusColor, Content);
        // An empty status takes no line.
        _status.gameObject.SetActive(_statusText.Length > 0);

        RectTransform buttons = UiKit.Row(_frame, "Bottom", 16f, TextAnchor.MiddleCenter, Content);
        // The bottom row depends on the tab; Close is added last on every tab.
        if (_tab == Tab.Brain)
        {
            _testButton = UiKit.Button(buttons, Lang.Get("settings.test"), 240f, OnTest, out _);
            UiKit.Button(buttons, Lang.Get("settings.all_local"), 260f, OnAllLocal, out _);
            UiKit.Button(buttons, Lang.Get("settings.helper"), LabelWidth, OnHelper, out _);
        }
        else if (_tab == Tab.Voice)
        {
            _listenButton = UiKit.Button(buttons, Lang.Get("voice.listen"), 240f, OnListen, out _);
        }
        else if (_tab == Tab.Listen)
        {
            _micTestButton = UiKit.Button(buttons, Lang.Get("listen.test"), 320f, OnMicTest, out _);
        }
        // Shown but turned off while the service they test is off.
        if (_listenButton != null) _listenButton.interactable = VoiceService.Enabled;
        if (_micTestButton != null) _micTestButton.interactable = ListenService.Enabled;
        UiKit.Button(buttons, Lang.Get("settings.close"), 240f, CloseWindow, out _);

        // The key names come from config and are upper-cased for display.
        var hint = UiKit.Paragraph(_frame,
            Lang.Get("settings.hint",
                ("key", Plugin.SettingsKey.Value.ToUpperInvariant()),
                ("ask", Plugin.AskKey.Value.ToUpperInvariant()),
                ("talk", Plugin.TalkKey.Value.ToUpperInvariant())),
            19f, UiKit.InkSoft, Content);
        hint.alignment = TextAlignmentOptions.Center;

        // Right-aligned links under the hint. Each opens its page through Support.Open.
        RectTransform links = UiKit.Row(_frame, "Links", 18f, TextAnchor.MiddleRight, Content);
        Link(links, Lang.Get("support.feedback"), UiKit.BubbleSprite, UiKit.Accent,
            () => Support.Open(Support.FeedbackForm));
        Link(links, "DonationAlerts", UiKit.HeartSprite, Color.white,
            () => Support.Open("https://donate.example/streamer"));
        Link(links, "DeStream", UiKit.HeartSprite, Color.white,
            () => Support.Open("https://tips.example/streamer/donate"));

        // Applied after every text has been created, so the whole frame uses the game font.
        UiKit.ApplyGameFont(gameObject);
        // Fitting comes before restoring the scroll, so the offset is set on the final, capped
        // viewport.
        FitToScreen();
        // The saved offset is put back only when the fitted area scrolls vertically.
        if (scroll > 0f && _scroll.vertical)
            _scroll.content.anchoredPosition = new Vector2(0f, scroll);
        // A rebuilt frame is added as the later sibling, so an open support overlay has to be
        // raised above it again and keeps the selection.
        if (_support != null)
        {
            // The support panel stays above the rebuilt frame.
            _support.SetAsLastSibling();
            UIInputHandler.SetSelectedObject(_supportClose.gameObject);
        }
        else if (_firstSelectable != null) UIInputHandler.SetSelectedObject(_firstSelectable.gameObject);
    }

    // A link: an icon and underlined text, the whole row one button.
    private static void Link(Transform parent, string text, Sprite icon, Color tint, UnityEngine.Events.UnityAction onClick)
    {
        // The row is named after its text, so each link gets a distinct object name.
        var row = UiKit.Rect(parent, "Link_" + text);
        // An invisible image, so the whole row takes clicks.
        var box = row.gameObject.AddComponent<Image>();
        // Alpha 0 keeps the box invisible while it still receives clicks across the whole row.
        box.color = new Color(1f, 1f, 1f, 0f);
        var layout = row.gameObject.AddComponent<HorizontalLayoutGroup>();
        layout.spacing = 4f;
        layout.childAlignment = TextAnchor.MiddleCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // The Button lives on the row itself, so a click on the icon or the text counts as a click
        // on the link.
        var button = row.gameObject.AddComponent<Button>();
        var colors = button.colors;
        colors.normalColor = Color.white;
        colors.highlightedColor = new Color(1f, 1f, 1f, 0.75f);
        colors.pressedColor = new Color(1f, 1f, 1f, 0.55f);
        button.colors = colors;
        button.targetGraphic = box;
        button.onClick.AddListener(onClick);

        var iconRect = UiKit.Rect(row, "Icon");
        var size = iconRect.gameObject.AddComponent<LayoutElement>();
        size.minWidth = size.preferredWidth = 18f;
        size.minHeight = size.preferredHeight = 18f;
        var image = iconRect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.color = tint;
        // The icon ignores raycasts, so clicks on it reach the row's box.
        image.raycastTarget = false;

        // Underlined with TMP rich-text tags in the accent colour.
        UiKit.Text(row, "<u>" + text + "</u>", 18f, UiKit.Accent, TextAlignmentOptions.Left);
    }

    private void BuildBrainTab()
    {
        // The preset in use drives everything below: which group chip is lit, which rows appear
        // and which key is shown.
        var preset = BingBongBrain.Preset;
        // The two groups are a choice of computer, not of service.
        bool local = IsLocalGroup(preset);

        // Each group chip calls SwitchGroup, which returns at once when that group is already
        // chosen.
        RectTransform groupRow = UiKit.Row(_panel, "Group", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(groupRow, Lang.Get("settings.provider"));
        UiKit.Chip(groupRow, Lang.Get("settings.group_online"), 250f, !local,
            () => SwitchGroup(local: false));
        UiKit.Chip(groupRow, Lang.Get("settings.group_local"), 250f, local,
            () => SwitchGroup(local: true));

        // The services of the chosen group.
        DropdownRow("", PresetName(preset),
            ProviderPreset.All.Where(p => IsLocalGroup(p) == local).Select(p => (PresetName(p), p.Id)).ToList(),
            preset.Id, id => SwitchProvider(ProviderPreset.Find(id)));

        // A service's own note, where one is written.
        Note(Lang.Find("settings.service_note." + preset.Id));

        // Only presets marked TypedIn show an address box. Its end-of-edit handler writes the
        // trimmed text to config, and ApplyFields saves the same field again.
        if (preset.TypedIn)
        {
            RectTransform urlRow = UiKit.Row(_panel, "Url", 12f, TextAnchor.MiddleLeft, Content);
            RowLabel(urlRow, Lang.Get("settings.url"));
            _url = UiKit.InputField(urlRow, "https://…/v1", FieldsWidth);
            _url.SetTextWithoutNotify(Plugin.BaseUrl.Value);
            _url.onEndEdit.AddListener(text => { Plugin.BaseUrl.Value = text.Trim(); });
        }

        // For the "lmstudio" preset, what is shown is the loaded model list rather than a typed or
        // fixed model.
        if (preset.Id == "lmstudio")
        {
            // What LM Studio has loaded right now is what answers.
            LmStudioModelRows();
        }
        else if (!preset.TypedIn)
        {
            // Presets with a fixed address choose from a list; ModelChoiceRow decides between
            // chips, a dropdown or a reason why no list exists.
            ModelChoiceRow(preset);
        }
        else
        {
            // A typed-in preset gets a free model box, plus chips of fetched or suggested ids
            // under it.
            RectTransform modelRow = UiKit.Row(_panel, "Model", 12f, TextAnchor.MiddleLeft, Content);
            RowLabel(modelRow, Lang.Get("settings.model"));
            // With the list button beside it, 512 + 12 + 260 = 784, the same width as a lone
            // field.
            _model = UiKit.InputField(modelRow, "", preset.ListsModels ? 512f : FieldsWidth);
            _model.SetTextWithoutNotify(Plugin.Model.Value);
            _model.onEndEdit.AddListener(text => { Plugin.Model.Value = text.Trim(); });

            if (preset.ListsModels)
            {
                UiKit.Button(modelRow, Lang.Get("settings.models_more_button"), 260f, OnListModels,
                    out TextMeshProUGUI refreshLabel);
                refreshLabel.fontSize = 22f;
            }

            // The fetched list when there is one, else the service's suggestions;
            // only the first few are shown as buttons.
            bool listed = _fetchedFor == preset.Id && _fetchedModels != null;
            // The fetched list is used only when it was fetched for this preset; otherwise the
            // preset's KnownModels are shown.
            List<string> models = listed ? _fetchedModels : preset.KnownModels.ToList();
            // The "suggested" heading is used only for a non-empty KnownModels list shown before
            // any fetch; only the first MaxModelButtons ids become chips.
            ChipGrid(Lang.Get(listed || preset.KnownModels.Length == 0 ? "settings.models_title" : "settings.models_suggested"),
                models.Take(MaxModelButtons).Select(id => (ModelLabel(id), id)), Plugin.Model.Value.Trim(),
                PickModel, id => Lang.Find("model_hint." + preset.Id + ":" + id) ?? ModelHint(id), smallLabel: true);

            // The second grid, the preset's MoreModels, appears only until a list is fetched and
            // is not cut to MaxModelButtons.
            if (!listed && preset.MoreModels.Length > 0)
            {
                ChipGrid(Lang.Get("settings.models_more_list", ("count", preset.MoreModels.Length)),
                    preset.MoreModels.Select(id => (ModelLabel(id), id)), Plugin.Model.Value.Trim(),
                    PickModel, id => Lang.Find("model_hint." + preset.Id + ":" + id) ?? ModelHint(id), smallLabel: true);
                Note(Lang.Get("settings.models_more_list_note"));
            }

            // For example, 20 fetched models give 12 chips and a note counting the 8 left out.
            if (models.Count > MaxModelButtons)
                Note(Lang.Get("settings.models_more", ("count", models.Count - MaxModelButtons)));
        }

        // The key row is drawn for every preset, including ones that need no key; KeyInfo explains
        // which case applies.
        RectTransform keyRow = UiKit.Row(_panel, "Key", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(keyRow, Secret(Lang.Get("settings.key")));
        // A password box that is always empty on draw. A saved key is never shown back, only its
        // mask in _keyInfo.
        _key = UiKit.InputField(keyRow, Lang.Get("settings.key_placeholder"), 512f, password: true);
        // After saving, the list is asked for if the key was the only thing that was missing,
        // since NeedsModelList checks SecretStore.Has.
        _key.onEndEdit.AddListener(text => { SaveKeyFromField(); if (NeedsModelList()) OnListModels(); });
        // 512 + 12 + 260 = 784 again. RefreshKeyInfo enables this button only while a key is
        // stored.
        _deleteKey = UiKit.Button(keyRow, Lang.Get("settings.key_delete"), 260f, OnDeleteKey, out var removeKey);
        removeKey.fontSize = 22f;

        // Created empty and filled by RefreshKeyInfo, which also hides the row when the text ends
        // up empty.
        _keyInfo = Note("");
        RefreshKeyInfo();

        // LateUpdate keeps this line current while the tab is open.
        _usage = Note(UsageNote());
    }

    private void BuildVoiceTab()
    {
        // The provider id, for example "windows", "openai" or "off". It selects one case of the
        // switch below.
        string mode = VoiceService.Provider;
        bool online = VoiceService.IsOnline(mode);
        RectTransform groupRow = UiKit.Row(_panel, "VoiceProvider", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(groupRow, Lang.Get("voice.provider"));
        // Four chips and three 10-pixel gaps in 784 pixels: (784 - 30) / 4 = 188.5 each.
        float chipWidth = (FieldsWidth - 30f) / 4f;
        UiKit.Chip(groupRow, Lang.Get("voice.windows"), chipWidth, mode == "windows",
            () => SetVoiceProvider("windows"));
        // Pressing Online while an online service is already chosen does nothing. A saved
        // OnlineVoice that is not an online id falls back to "openai".
        UiKit.Chip(groupRow, Lang.Get("voice.online"), chipWidth, online,
            // The online service used last, not a fixed one.
            () => { if (!VoiceService.IsOnline(VoiceService.Provider))
                SetVoiceProvider(VoiceService.IsOnline(Plugin.OnlineVoice.Value)
                    ? Plugin.OnlineVoice.Value : "openai"); });
        UiKit.Chip(groupRow, Lang.Get("settings.group_local"), chipWidth, mode == "local",
            () => SetVoiceProvider("local"));
        UiKit.Chip(groupRow, Lang.Get("voice.off"), chipWidth, mode == "off",
            () => SetVoiceProvider("off"));

        // The choice between online services appears only while one of them is chosen.
        if (online)
        {
            DropdownRow("", Lang.Get("voice." + mode),
                VoiceService.OnlineProviders.Select(p => (Lang.Get("voice." + p), p)).ToList(),
                mode, SetVoiceProvider);
        }

        // Each provider id has its own note key, including "off".
        Note(Lang.Get("voice.note." + mode));
        switch (mode)
        {
            case "windows":
            {
                // When the list is empty, only a note is shown; the volume, pitch and speed rows
                // still follow because the mode is not "off".
                List<VoiceInfo> windows = VoiceService.WindowsVoices;
                if (windows.Count == 0)
                {
                    Note(Lang.Get("voice.no_windows_voices"));
                    break;
                }
                // The voice that speaks follows the speech language, so the
                // list is for the one being shown: its voices first.
                string prefix = VoiceService.LanguagePrefix(SpeechLanguage.Current);
                // OrderBy is stable, so voices for the current speech language come first while
                // each half keeps its original order.
                List<(string, string)> options = windows
                    .OrderBy(v => VoiceService.LanguagePrefix(v.Language) == prefix ? 0 : 1)
                    .Select(v => (VoiceLabel(WindowsVoice.ShortName(v.Name), v.Language, v.Gender), v.Id))
                    .ToList();
                // Null when no voice is chosen for this language. The dropdown then shows the
                // "pick" text with nothing selected.
                VoiceInfo current = VoiceService.CurrentWindowsVoice;
                DropdownRow(Lang.Get("voice.voice"),
                    current != null ? VoiceLabel(WindowsVoice.ShortName(current.Name), current.Language, current.Gender)
                                    : Lang.Get("voice.pick"),
                    options, current?.Id ?? "",
                    id => { VoiceService.ChooseWindowsVoice(SpeechLanguage.Current, id); Rebuild(); });
                // The note depends on whether any installed voice covers the current speech
                // language.
                string name = SpeechLanguage.NativeName(SpeechLanguage.Current);
                Note(VoiceService.HasWindowsVoiceFor(SpeechLanguage.Current)
                    ? Lang.Get("voice.per_language", ("lang", name))
                    : Lang.Get("voice.no_language_voice", ("lang", name)));
                break;
            }

            case "openai":
            {
                // The key is stored under "openai", the same name SaveSpeechKey maps this provider
                // to.
                _speechKey = KeyRow("openai");
                string key = SecretStore.Get("openai");
                Note(key != null ? Lang.Get("voice.key_openai_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_openai_missing"));
                // Picking a model goes through VoiceModelRow, which saves typed fields first and
                // then rebuilds.
                VoiceModelRow("openai", VoiceService.OpenAiModels, Plugin.OpenAiSpeechModel.Value.Trim(),
                    model => Plugin.OpenAiSpeechModel.Value = model);
                // A fixed set of names, offered as a list rather than left to a box.
                DropdownRow(Lang.Get("voice.voice"), Plugin.OpenAiVoice.Value.Trim(),
                    VoiceService.OpenAiVoices.Select(v => (v, v)).ToList(), Plugin.OpenAiVoice.Value.Trim(),
                    voice => { ApplyFields(); Plugin.OpenAiVoice.Value = voice; Rebuild(); });
                // Instructions are offered only for the providers that draw this row: openai,
                // google, and the Gemini models of kie and fal.
                _instructions = FieldRow(Lang.Get("voice.instructions"), Plugin.SpeechInstructions.Value, Lang.Get("voice.instructions_default"));
                break;
            }

            case "elevenlabs":
            {
                // For this provider, a key saved at end of edit also reloads the voice lists at
                // once; see KeyRow.
                _speechKey = KeyRow("elevenlabs");
                string key = SecretStore.Get("elevenlabs");
                Note(key != null ? Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_eleven_missing"));
                // What is here until the list has been asked for.
                List<string> models = VoiceService.ElevenModels ?? ElevenLabsClient.KnownModels.ToList();
                // Until VoiceService has fetched its model list, the client's known model ids
                // stand in as the choices.
                VoiceModelRow("elevenlabs", models, Plugin.ElevenModel.Value.Trim(),
                    model => Plugin.ElevenModel.Value = model);
                // Library voices are left out unless asked for; the chip
                // switches between the two lists.
                List<VoiceInfo> allVoices = VoiceService.ElevenVoices ?? new List<VoiceInfo>();
                // The chip reads "only free" and is lit while paid voices are hidden. A press
                // stores ShowPaid = onlyFree, so true becomes false and the reverse on the next
                // draw.
                bool onlyFree = !Plugin.ElevenShowPaid.Value;
                // Hiding the paid ones means leaving out voices marked Library.
                List<VoiceInfo> voices = onlyFree
                    ? allVoices.Where(v => !v.Library).ToList() : allVoices;
                // Looked up in the full list, so a chosen library voice keeps its label even while
                // the filter hides it.
                VoiceInfo current = allVoices.Find(v => v.Id == Plugin.ElevenVoiceId.Value.Trim());
                // Before the voices have been loaded, the saved name is shown.
                string shown = current != null ? ElevenVoiceLabel(current) : Plugin.ElevenVoiceName.Value.Trim();
                RectTransform voiceRow = UiKit.Row(_panel, "ElevenVoice", 12f, TextAnchor.MiddleLeft, Content);
                RowLabel(voiceRow, Lang.Get("voice.voice"));
                // 420 + 170 + 170 plus two 12-pixel gaps make 784, so the dropdown, chip and
                // button fill the field column.
                UiKit.Dropdown(voiceRow, _root, 420f, shown.Length > 0 ? shown
                        : Lang.Get(voices.Count > 0 ? "voice.pick" : "voice.load_first"),
                    voices.Select(v => (ElevenVoiceLabel(v), v.Id)).ToList(), Plugin.ElevenVoiceId.Value.Trim(),
                    id =>
                    {
                        ApplyFields();
                        Plugin.ElevenVoiceId.Value = id;
                        // The name is saved beside the id so it can be shown before the list is
                        // loaded again; when the id is not found, the id itself is stored as the
                        // name.
                        Plugin.ElevenVoiceName.Value = allVoices.Find(v => v.Id == id)?.Name ?? id;
                        Rebuild();
                    }, FieldsWidth);
                Button onlyFreeButton = UiKit.Chip(voiceRow,
                    Lang.Get("voice.eleven_only_free"), 170f, onlyFree,
                    () => { ApplyFields(); Plugin.ElevenShowPaid.Value = onlyFree; Rebuild(); });
                onlyFreeButton.GetComponentInChildren<TextMeshProUGUI>().fontSize = 20f;
                UiKit.Button(voiceRow, Lang.Get("voice.load"), 170f,
                    () => LoadVoiceLists(force: true), out TextMeshProUGUI load);
                load.fontSize = 22f;
                break;
            }

            case "google":
            {
                // The key is read and written under "gemini"; SaveSpeechKey maps "google" to that
                // same name.
                _speechKey = KeyRow("google");
                string key = SecretStore.Get("gemini");
                Note(key != null ? Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_google_missing"));
                string googleModel = VoiceService.GoogleModel;
                VoiceModelRow("google", GoogleSpeechClient.Models, googleModel,
                    picked => Plugin.GoogleSpeechModel.Value = picked);
                // Each voice is a tuple: Item1 is the id saved in config, and Item2 and Item3 are
                // joined with " · " to make its label.
                var voices = GoogleSpeechClient.VoicesFor(googleModel);
                // FirstOrDefault on a value tuple yields a default with a null Item1 when nothing
                // matches, which is why the label tests Item1 for null.
                var current = voices.FirstOrDefault(v => v.Item1 == Plugin.GoogleVoice.Value.Trim());
                DropdownRow(Lang.Get("voice.voice"),
                    current.Item1 != null ? current.Item2 + " · " + current.Item3 : Lang.Get("voice.pick"),
                    voices.Select(v => (v.Item2 + " · " + v.Item3, v.Item1)).ToList(), Plugin.GoogleVoice.Value.Trim(),
                    id => { ApplyFields(); Plugin.GoogleVoice.Value = id; Rebuild(); });
                _instructions = FieldRow(Lang.Get("voice.instructions"), Plugin.SpeechInstructions.Value, Lang.Get("voice.instructions_default"));
                break;
            }

            case "kie":
            {
                _speechKey = KeyRow("kie");
                string key = SecretStore.Get("kie");
                Note(key != null ? Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_kie_missing"));
                VoiceModelRow("kie", KieSpeechClient.Models, Plugin.KieSpeechModel.Value.Trim(),
                    picked => Plugin.KieSpeechModel.Value = picked);
                string kieModel = Plugin.KieSpeechModel.Value.Trim();
                // Whether the chosen model is a Gemini one decides which config entry holds the
                // voice and whether instructions are shown.
                bool gemini = KieSpeechClient.IsGemini(kieModel);
                // Gemini models and the others take different voice names.
                ConfigEntry<string> voiceSetting = gemini ? Plugin.KieGeminiVoice : Plugin.KieVoiceId;
                // The voice list depends on the chosen model, so changing the model changes the
                // choices offered here.
                var voices = KieSpeechClient.VoicesFor(kieModel);
                var current = voices.FirstOrDefault(v => v.Item1 == voiceSetting.Value.Trim());
                DropdownRow(Lang.Get("voice.voice"),
                    current.Item1 != null ? current.Item2 + " · " + current.Item3 : Lang.Get("voice.pick"),
                    voices.Select(v => (v.Item2 + " · " + v.Item3, v.Item1)).ToList(), voiceSetting.Value.Trim(),
                    id => { ApplyFields(); voiceSetting.Value = id; Rebuild(); });
                // Only Gemini models on this provider get the instructions box.
                if (gemini)
                    _instructions = FieldRow(Lang.Get("voice.instructions"), Plugin.SpeechInstructions.Value, Lang.Get("voice.instructions_default"));
                break;
            }

            case "fal":
            {
                _speechKey = KeyRow("fal");
                string key = SecretStore.Get("fal");
                Note(key != null ? Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_fal_missing"));
                // The model is read through VoiceService rather than straight from config, and its
                // value decides the voice list and the Gemini branch.
                string falModel = VoiceService.FalModel;
                VoiceModelRow("fal", FalSpeechClient.Models, falModel,
                    picked => Plugin.FalSpeechModel.Value = picked);
                bool gemini = FalSpeechClient.IsGemini(falModel);
                // Gemini and non-Gemini models keep their voices in separate entries, so switching
                // model does not overwrite the other voice.
                ConfigEntry<string> falVoiceSetting = gemini ? Plugin.FalGeminiVoice : Plugin.FalElevenVoice;
                var voices = FalSpeechClient.VoicesFor(falModel);
                var current = voices.FirstOrDefault(v => v.Item1 == falVoiceSetting.Value.Trim());
                DropdownRow(Lang.Get("voice.voice"),
                    current.Item1 != null ? current.Item2 + " · " + current.Item3 : Lang.Get("voice.pick"),
                    voices.Select(v => (v.Item2 + " · " + v.Item3, v.Item1)).ToList(), falVoiceSetting.Value.Trim(),
                    id => { ApplyFields(); falVoiceSetting.Value = id; Rebuild(); });
                if (gemini)
                    _instructions = FieldRow(Lang.Get("voice.instructions"), Plugin.SpeechInstructions.Value, Lang.Get("voice.instructions_default"));
                break;
            }

            case "local":
            case "server":
            {
                // "local" and "server" share one layout but read and write separate config entries
                // for address, model and voice.
                bool isLocal = mode == "local";
                ConfigEntry<string> voiceSetting = isLocal ? Plugin.SpeechLocalVoice : Plugin.SpeechServerVoice;
                // The placeholder is a local address for "local" and a generic HTTPS one for
                // "server".
                _speechUrl = FieldRow(Lang.Get("voice.url"), (isLocal ? Plugin.SpeechLocalUrl : Plugin.SpeechServerUrl).Value,
                    isLocal ? "http://localhost:8000/v1" : "https://…/v1");
                _speechModel = FieldRow(Lang.Get("voice.model"), (isLocal ? Plugin.SpeechLocalModel : Plugin.SpeechServerModel).Value, "tts-1");
                RectTransform voiceRow = UiKit.Row(_panel, "ServerVoice", 12f, TextAnchor.MiddleLeft, Content);
                RowLabel(voiceRow, Lang.Get("voice.voice"));
                // A free-text voice box, 512 + 12 + 260 = 784 wide together with the Load button.
                _speechVoice = UiKit.InputField(voiceRow, "", 512f);
                _speechVoice.SetTextWithoutNotify(voiceSetting.Value);
                UiKit.Button(voiceRow, Lang.Get("voice.load"), 260f,
                    () => LoadVoiceLists(force: true), out TextMeshProUGUI load);
                load.fontSize = 22f;
                // What the server said it has, when it was asked.
                List<VoiceInfo> serverVoices = VoiceService.CurrentServerVoices;
                // The dropdown is offered only once the server has returned at least one voice;
                // picking one overwrites the text box through the config and Rebuild.
                if (serverVoices != null && serverVoices.Count > 0)
                {
                    DropdownRow(Lang.Get("voice.server_list"), Lang.Get("voice.pick"),
                        serverVoices.Select(v => (VoiceLabel(v.Name, v.Language, v.Gender), v.Id)).ToList(),
                        voiceSetting.Value.Trim(),
                        id => { ApplyFields(); voiceSetting.Value = id; Rebuild(); });
                }
                // Only "server" gets a key row; its key is stored under "speech-server", which
                // SaveSpeechKey uses for every provider it does not list by name.
                if (!isLocal)
                {
                    _speechKey = KeyRow("server");
                    string key = SecretStore.Get("speech-server");
                    Note(key != null ? Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))) : Lang.Get("voice.key_optional"));
                }
                break;
            }
        }

        if (mode != "off")
        {
            // Shown as a percentage: 1.0 becomes "100%". Each press changes it by 0.1, with
            // rounding and clamping done in SetVolume.
            Stepper(Personal(Lang.Get("voice.volume")), $"{Mathf.RoundToInt(Plugin.VoiceVolume.Value * 100)}%",
                () => SetVolume(Plugin.VoiceVolume.Value - 0.1f), () => SetVolume(Plugin.VoiceVolume.Value + 0.1f));
            // Formatted with the invariant culture, so the decimal mark is a point whatever the
            // system locale.
            Stepper(Personal(Lang.Get("voice.pitch")), Plugin.VoicePitch.Value.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                () => SetPitch(Plugin.VoicePitch.Value - 0.05f), () => SetPitch(Plugin.VoicePitch.Value + 0.05f));
            // Speed is displayed from VoiceService.Speed but written through SetSpeed to
            // Plugin.VoiceSpeed.
            Stepper(Lang.Get("voice.speed"), VoiceService.Speed.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
                () => SetSpeed(VoiceService.Speed - 0.05f), () => SetSpeed(VoiceService.Speed + 0.05f));
            Note(Lang.Get("voice.pitch_note"));

            // Spending against a key, and how many seconds of voice that is.
            _usage = Note(UsageNote());
        }
    }

    private void BuildListenTab()
    {
        // The listening provider id, for example "off", "local", "server", or an online id such as
        // "groq" or "openai".
        string mode = ListenService.Provider;
        bool online = ListenService.IsOnline(mode);
        if (online) s_lastListenOnline = mode;

        RectTransform groupRow = UiKit.Row(_panel, "ListenKind", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(groupRow, Lang.Get("listen.provider"));
        // Three chips and two 10-pixel gaps in 784 pixels: (784 - 20) / 3 = 254.666…, the same
        // width used by the three-chip rows on the Behaviour tab.
        float chipWidth = (FieldsWidth - 20f) / 3f;
        // A no-op when an online provider is already chosen; otherwise it returns to the last
        // online one drawn.
        UiKit.Chip(groupRow, Lang.Get("settings.group_online"), chipWidth, online,
            () => { if (!ListenService.IsOnline(ListenService.Provider)) SetListenProvider(s_lastListenOnline); });
        UiKit.Chip(groupRow, Lang.Get("settings.group_local"), chipWidth, mode == "local",
            () => SetListenProvider("local"));
        UiKit.Chip(groupRow, Lang.Get("listen.off"), chipWidth, mode == "off",
            () => SetListenProvider("off"));

        if (online)
        {
            DropdownRow("", Lang.Get("listen." + mode),
                ListenService.OnlineProviders.Select(p => (Lang.Get("listen." + p), p)).ToList(),
                mode, SetListenProvider);
        }

        // The keys it listens for are the ones set for the game.
        string ask = Plugin.AskKey.Value.ToUpperInvariant();
        // Both keys are upper-cased for display in the notes below.
        string talk = Plugin.TalkKey.Value.ToUpperInvariant();
        // Each mode has its own note key, and every note is given the Ask key.
        Note(Lang.Get("listen.note." + mode, ("ask", ask)));

        switch (mode)
        {
            // With listening off, the tab stops here: there is no key row, microphone note or
            // usage line.
            case "off":
                return;

            case "local":
                _listenUrl = FieldRow(Lang.Get("listen.url"), Plugin.ListenLocalUrl.Value, "http://localhost:8080/v1");
                _listenModel = FieldRow(Lang.Get("listen.model"), Plugin.ListenLocalModel.Value, Lang.Get("listen.model_any"));
                break;

            case "server":
                _listenUrl = FieldRow(Lang.Get("listen.url"), Plugin.ListenServerUrl.Value, "https://…/v1");
                _listenModel = FieldRow(Lang.Get("listen.model"), Plugin.ListenServerModel.Value, Lang.Get("listen.model_any"));
                break;

            // Any other mode is an online one. "openai" uses its own model list and config entry,
            // and every other id uses the Groq ones.
            default:
            {
                var models = mode == "openai" ? ListenService.OpenAiModels : ListenService.GroqModels;
                var model = mode == "openai" ? Plugin.ListenOpenAiModel : Plugin.ListenGroqModel;
                // The box and the chips edit the same entry. A chip saves typed fields first, so
                // the box's text is not lost, and then rebuilds.
                _listenModel = FieldRow(Lang.Get("listen.model"), model.Value, "");
                ChipGrid(Lang.Get("settings.models_title"),
                    models.Select(id => (ModelLabel(id), id)), model.Value.Trim(),
                    id => { ApplyFields(); model.Value = id; Rebuild(); },
                    id => Lang.Find("listen_card." + mode + ":" + id));
                break;
            }
        }

        // Every mode except local reaches here with a key row; for "server" the key is optional
        // according to ListenKeyNote.
        if (mode != "local")
        {
            _listenKey = FieldRow(Secret(Lang.Get("listen.key")), "", Lang.Get("settings.key_placeholder"), password: true);
            // Saved when editing ends; ApplyFields also saves it when some other choice is made.
            _listenKey.onEndEdit.AddListener(_ => SaveListenKey());
            _listenKeyInfo = Note(ListenKeyNote(mode));
        }

        // Names the microphone the game uses, or a generic word when none is set.
        Note(Lang.Get("listen.mic", ("name", ListenService.GameMicrophone ?? Lang.Get("listen.mic_default"))));
        Note(Lang.Get("listen.how", ("ask", ask), ("talk", talk)));
        _usage = Note(UsageNote());
    }

    private static string ListenKeyNote(string provider)
    {
        // The key name comes from ListenService, so each listening provider keeps its own key.
        string key = SecretStore.Get(ListenService.KeyName(provider));
        if (key != null) return Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key)));
        // With no key saved, "server" is told the key is optional, and the online services are
        // told where to make one; "openai" gets its own page and every other provider gets the
        // other page.
        return provider == "server" ? Lang.Get("voice.key_optional")
            : Lang.Get("settings.key_where", ("site", provider == "openai" ? "platform.openai.com" : "console.groq.com/keys"));
    }

    private void BuildMemoryTab()
    {
        // A few sizes that each mean something; the box takes anything up to 100.
        PresetRow(Lang.Get("memory_ui.pairs"), new[] { (6, Lang.Get("memory_ui.short")), (12, Lang.Get("memory_ui.normal")), (24, Lang.Get("memory_ui.long")), (40, Lang.Get("memory_ui.huge")) },
            Plugin.MemoryPairs.Value, 1, 100, value => { Plugin.MemoryPairs.Value = value; Rebuild(); });
        // The note repeats the current number of remembered pairs.
        Note(Lang.Get("settings.memory_note", ("n", Plugin.MemoryPairs.Value)));

        // This tab holds none of the tracked input fields, so SetRunSummary writes without calling
        // ApplyFields first.
        RectTransform summaryRow = UiKit.Row(_panel, "Summary", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(summaryRow, Lang.Get("memory_ui.summary"));
        UiKit.Chip(summaryRow, Lang.Get("memory_ui.summary_on"), 250f, Plugin.RunSummary.Value,
            () => SetRunSummary(true));
        UiKit.Chip(summaryRow, Lang.Get("memory_ui.summary_off"), 250f, !Plugin.RunSummary.Value,
            () => SetRunSummary(false));
        Note(Lang.Get("memory_ui.summary_note"));

        // Past-run counts allow 0 to 20 in the box; 0 is also one of the chips.
        PresetRow(Lang.Get("memory_ui.past"),
            new[] { (0, Lang.Get("memory_ui.past_none")), (1, Lang.Get("memory_ui.past_one")), (3, Lang.Get("memory_ui.past_three")), (5, Lang.Get("memory_ui.past_five")) },
            Plugin.PastRuns.Value, 0, 20, value => { Plugin.PastRuns.Value = value; Rebuild(); });
        Note(Lang.Get("memory_ui.past_note"));

        // What is remembered now, so it can be seen before it is forgotten.
        Note(RunMemory.Summary.Length > 0
            ? Lang.Get("settings.memory_now", ("summary", Squeeze(RunMemory.Summary, 240)))
            : Lang.Get("settings.memory_empty"));
        // The first entry of PastRuns.All is treated as the newest and summarised; the note also
        // gives the total count.
        PastRuns.Run newest = PastRuns.All.FirstOrDefault();
        Note(newest != null
            ? Lang.Get("memory_ui.past_list", ("count", PastRuns.All.Count), ("date", newest.Date), ("summary", Squeeze(newest.Summary, 200)))
            : Lang.Get("memory_ui.past_empty"));

        // An empty block as wide as the labels, so the buttons line up with the fields.
        RectTransform forgetRow = UiKit.Row(_panel, "Forget", 12f, TextAnchor.MiddleLeft, Content);
        var indent = UiKit.Rect(forgetRow, "Indent").gameObject.AddComponent<LayoutElement>();
        indent.minWidth = indent.preferredWidth = LabelWidth;
        // The status is set with a rebuild so the memory lines above are drawn again, now empty.
        UiKit.Button(forgetRow, Lang.Get("memory_ui.forget_run"), 280f,
            () => { RunMemory.Reset(); SetStatus(Lang.Get("memory_ui.forgotten"), UiKit.Ink, rebuild: true); }, out var reset);
        reset.fontSize = 22f;
        UiKit.Button(forgetRow, Lang.Get("memory_ui.forget_past"), 280f,
            () => { PastRuns.Clear(); SetStatus(Lang.Get("memory_ui.forgotten"), UiKit.Ink, rebuild: true); }, out var past);
        past.fontSize = 22f;
    }

    private static string Squeeze(string text, int max)
    {
        // Only "\n" becomes a space, giving one line.
        string one = text.Replace("\n", " ");
        // Cut to max - 1 characters plus "…", so the result is never longer than max: a
        // 300-character summary with max 240 becomes 239 characters and the ellipsis.
        return one.Length <= max ? one : one.Substring(0, max - 1) + "…";
    }

    // Chips for the numbers that each mean something, and a box for the rest.
    private void PresetRow(string label, (int value, string name)[] presets, int current, int min, int max, Action<int> set)
    {
        RectTransform row = UiKit.Row(_panel, "Presets", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(row, label);
        const float boxWidth = 120f;
        // The chips share 654 pixels less 10 per chip: four presets give (654 - 40) / 4 = 153.5
        // each.
        float chipWidth = (654f - 10f * presets.Length) / presets.Length;
        foreach (var (value, name) in presets)
        {
            var button = UiKit.Chip(row, $"{name} · {value}", chipWidth, value == current, () => set(value));
            button.GetComponentInChildren<TextMeshProUGUI>().fontSize = 19f;
        }
        // The box sits after the chips and is for values that are not presets.
        TMP_InputField box = UiKit.InputField(row, Lang.Get("memory_ui.custom"), boxWidth);
        box.contentType = TMP_InputField.ContentType.IntegerNumber;
        // IntegerNumber with three characters caps what can be typed; values outside min..max are
        // clamped on end edit.
        box.characterLimit = 3;
        // The box shows the current value only when no chip stands for it, so exactly one of the
        // two shows the choice.
        if (!presets.Any(p => p.value == current))
            box.SetTextWithoutNotify(current.ToString(System.Globalization.CultureInfo.InvariantCulture));
        box.onEndEdit.AddListener(text =>
        {
            // Text that does not parse is ignored and the value stays. A parsed value is clamped,
            // so typing 150 for pairs saves 100.
            if (int.TryParse(text.Trim(),
                    System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out int value))
                set(Mathf.Clamp(value, min, max));
        });
    }

    // "Name · gender · language · tags · description", from the voice's name
    // and what the service says about it.
    private static string ElevenVoiceLabel(VoiceInfo voice)
    {
        // Trimmed first, so a name with surrounding spaces still splits at " - ".
        string name = voice.Name.Trim();
        // A description after " - " in the name itself goes last.
        string description = "";
        int cut = name.IndexOf(" - ", StringComparison.Ordinal);
        // "Rachel - calm narrator" becomes the name "Rachel" and the description "calm narrator". A dash
        // at position 0 is not a split.
        if (cut > 0) { description = name.Substring(cut + 3).Trim(); name = name.Substring(0, cut).Trim(); }
        var parts = new List<string> { name };
        // Uses the short gender word when Lang has one, else the lower-cased raw value.
        if (voice.Gender.Length > 0)
            parts.Add(Lang.Find("voice.gender_short." + voice.Gender.ToLowerInvariant()) ?? voice.Gender.ToLowerInvariant());
        if (voice.Language.Length > 0) parts.Add(voice.Language);
        // Library voices are marked as paid.
        if (voice.Library) parts.Add(Lang.Get("voice.eleven_paid_tag"));
        if (description.Length > 0) parts.Add(description);
        // With no translation found, a non-library voice named "Anna - calm narrator" with gender
        // "Female" and language "en" reads "Anna · female · en · calm narrator".
        return string.Join(" · ", parts);
    }

    // "Name · language · gender", the gender translated when there is a word
    // for it.
    private static string VoiceLabel(string name, string language, string gender)
    {
        // Empty parts are skipped: a name with no language or gender is shown as just the name.
        var parts = new List<string> { name };
        if (language.Length > 0) parts.Add(language);
        // Uses the full gender word, not the short one used in ElevenVoiceLabel.
        if (gender.Length > 0) parts.Add(Lang.Find("voice.gender." + gender.ToLowerInvariant()) ?? gender.ToLowerInvariant());
        return string.Join(" · ", parts);
    }

    private void DropdownRow(string label, string current,
        IReadOnlyList<(string, string)> options, string selected, Action<string> pick,
        string buttonText = null, UnityEngine.Events.UnityAction onButton = null)
    {
        // An empty label still gets a label column, so the dropdown starts where the fields start.
        RectTransform row = UiKit.Row(_panel, "Dropdown", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(row, label);
        // Optionally with a button after it on the same line.
        UiKit.Dropdown(row, _root, buttonText != null ? 512f : FieldsWidth, current, options, selected, pick);
        // The extra button appears only when both its text and its handler are given.
        if (buttonText != null && onButton != null)
        {
            UiKit.Button(row, buttonText, 260f, onButton, out TextMeshProUGUI buttonLabel);
            buttonLabel.fontSize = 22f;
        }
    }

    private void VoiceModelRow(string provider, IReadOnlyList<string> models, string current, Action<string> pick)
    {
        // Chips show the first line of the model's card, with the whole card as the tooltip.
        ChipGrid(Lang.Get("voice.model"),
            models.Select(id => (VoiceModelShort(provider, id), id)), current,
            id => { ApplyFields(); pick(id); Rebuild(); },
            id => Lang.Find("voice_card." + provider + ":" + id), smallLabel: false);
    }

    // The first line of the model's card, or the id when there is none.
    private static string VoiceModelShort(string provider, string id) =>
        Lang.Find("voice_card." + provider + ":" + id) is string text && text.IndexOf('\n') is int i && i > 0
            ? text.Substring(0, i) : id;

    private TMP_InputField KeyRow(string provider)
    {
        // The same password box pattern as the brain key: always empty on draw, so a stored key is
        // never shown.
        var field = FieldRow(Secret(Lang.Get("voice.key")), "", Lang.Get("settings.key_placeholder"), password: true);
        // SaveSpeechKey returns false for a blank field, so an empty edit does not start a reload.
        // Loading the voice lists needs the key, so saving one reloads them at once.
        field.onEndEdit.AddListener(_ => { if (SaveSpeechKey(provider) && provider == "elevenlabs") LoadVoiceLists(force: true); });
        return field;
    }

    private void BuildBehaviourTab()
    {
        // Rows tagged personal apply to this computer only; the others are the
        // lobby's.
        RectTransform enabledRow = UiKit.Row(_panel, "Enabled", 12f, TextAnchor.MiddleLeft, Content);
        // Personal adds a second line, so RowLabel does not add the lobby tag.
        RowLabel(enabledRow, Personal(Lang.Get("settings.enabled")));
        UiKit.Chip(enabledRow, Lang.Get("settings.ai_on"), 250f, Plugin.AiEnabled.Value, () => SetEnabled(true));
        UiKit.Chip(enabledRow, Lang.Get("settings.ai_off"), 250f, !Plugin.AiEnabled.Value, () => SetEnabled(false));
        Note(Lang.Get("settings.enabled_note"));

        // No Personal tag here, so this row is labelled as the lobby's.
        RectTransform namesRow = UiKit.Row(_panel, "Nicknames", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(namesRow, Lang.Get("settings.nicknames"));
        UiKit.Chip(namesRow, Lang.Get("settings.nick_off"), 250f, !Plugin.SendNicknames.Value, () => SetNicknames(false));
        UiKit.Chip(namesRow, Lang.Get("settings.nick_on"), 250f, Plugin.SendNicknames.Value, () => SetNicknames(true));
        Note(Lang.Get("settings.nick_note"));

        // How BingBong should address this player.
        RectTransform addressRow = UiKit.Row(_panel, "AddressMeAs", 10f, TextAnchor.MiddleLeft, Content);
        // The three chips use the same 254.666… width as the listening chips.
        RowLabel(addressRow, Personal(Lang.Get("settings.address")));
        foreach (var (choice, label) in new[] { ("he", "settings.address_he"), ("she", "settings.address_she"), ("any", "settings.address_any") })
        {
            // Stored values are trimmed and lower-cased before the comparison.
            var address = Plugin.AddressMeAs.Value.Trim().ToLowerInvariant();
            // Anything other than "he" or "she" lights "any": a stored "They" becomes "they" and
            // selects it.
            bool selected = address == choice || (choice == "any" && address != "he" && address != "she");
            UiKit.Chip(addressRow, Lang.Get(label), (FieldsWidth - 20f) / 3f, selected,
                () => { ApplyFields(); Plugin.AddressMeAs.Value = choice; Rebuild(); });
        }
        Note(Lang.Get("settings.address_note"));

        // One toggle per way of being called: several can be on at once, and
        // none on means no name is sent.
        var called = BingBongAI.Net.Brain.LocalCall ?? new CallPrefs(false, false, false, "");
        // Each chip shows one flag of the current preferences; with LocalCall null, all three
        // start off.
        RectTransform callRow = UiKit.Row(_panel, "CallMeBy", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(callRow, Personal(Lang.Get("settings.call")));
        foreach (var (which, key) in new[] { ("name", "settings.call_name"), ("nick", "settings.call_nick"), ("colour", "settings.call_colour") })
        {
            // Any value other than "name" or "nick" reads the colour flag.
            bool on = which switch { "name" => called.ByName, "nick" => called.ByNick, _ => called.ByColour };
            // Three chips of 254.66667 plus two 10-pixel gaps make 784.
            UiKit.Chip(callRow, Lang.Get(key), 254.66667f, on, () =>
            {
                ApplyFields();
                // The value is read again at click time rather than taken from the captured one,
                // so each press flips the flag as it stands now.
                var value = BingBongAI.Net.Brain.LocalCall ?? new CallPrefs(false, false, false, "");
                switch (which)
                {
                    case "name": value = value with { ByName = !value.ByName }; break;
                    case "nick": value = value with { ByNick = !value.ByNick }; break;
                    default: value = value with { ByColour = !value.ByColour }; break;
                }
                // Only the Flags form is stored; the name itself is saved separately in MyName.
                Plugin.CallMeBy.Value = value.Flags;
                Rebuild();
            });
        }

        // The typed name, shown only while it is one of the ways to be called.
        if (called.ByName)
        {
            // Shown only while calling by name is on, so turning that flag off also takes the box
            // away.
            _myName = FieldRow(Personal(Lang.Get("settings.my_name")), Plugin.MyName.Value,
                Lang.Get("settings.my_name_placeholder"));
            // The name is cut at 20 characters, and CallPrefs.Clean is applied both here and in
            // ApplyFields.
            _myName.characterLimit = 20;
            _myName.onEndEdit.AddListener(text => Plugin.MyName.Value = CallPrefs.Clean(text));
        }

        // When LocalCall is null, a different note explains that no name is sent.
        Note(Lang.Get(BingBongAI.Net.Brain.LocalCall == null ? "settings.call_note_none" : "settings.call_note"));

        RectTransform shareRow = UiKit.Row(_panel, "Coop", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(shareRow, Lang.Get("settings.coop"));
        UiKit.Chip(shareRow, Lang.Get("settings.coop_share"), 250f, Plugin.ShareAi.Value, () => SetShareAi(true));
        UiKit.Chip(shareRow, Lang.Get("settings.coop_private"), 250f, !Plugin.ShareAi.Value, () => SetShareAi(false));
        // The note is filled from the guest limits and the current brain holder.
        Note(Lang.Get("settings.coop_note",
            ("seconds", Plugin.GuestMinSeconds.Value),
            ("count", Plugin.GuestPerMinute.Value),
            ("brain", BrainStatus())));

        RectTransform reactRow = UiKit.Row(_panel, "SpeaksUp", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(reactRow, Lang.Get("settings.speaks_up"));
        // Four independent toggles, each flipping its own config entry. Four chips of 188.5 plus
        // three 10-pixel gaps make 784.
        foreach (var (key, entry) in new[] { ("settings.speak_self", Plugin.Reactions), ("settings.speak_events", Plugin.GameEvents), ("settings.speak_basketball", Plugin.Basketball), ("settings.speak_pigs", Plugin.GuineaPigs) })
        {
            var option = UiKit.Chip(reactRow, Lang.Get(key), 188.5f, entry.Value, () => { ApplyFields(); entry.Value = !entry.Value; Rebuild(); });
            option.GetComponentInChildren<TextMeshProUGUI>().fontSize = 20f;
        }
        // A sentence about the missing pigs mod is appended only when PigsLink reports it is not
        // installed.
        Note(Lang.Get("settings.speaks_up_note",
            ("seconds", Plugin.ReactionCooldownSeconds.Value),
            ("events", Plugin.GameEventMinutes.Value),
            ("play", Plugin.CommentatorMinutes.Value),
            ("rest", Plugin.CommentatorRestMinutes.Value),
            ("pigs", Plugin.PigRemarkMinutes.Value))
            + (BingBongAI.Pigs.PigsLink.Installed ? "" : " " + Lang.Get("settings.pigs_missing")));

        // Hiding the board also hides it in game at once; see SetScoreboard.
        RectTransform boardRow = UiKit.Row(_panel, "Scoreboard", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(boardRow, Personal(Lang.Get("settings.board")));
        UiKit.Chip(boardRow, Lang.Get("settings.board_show"), 250f, Plugin.ShowScoreboard.Value,
            () => SetScoreboard(true));
        UiKit.Chip(boardRow, Lang.Get("settings.board_hide"), 250f, !Plugin.ShowScoreboard.Value,
            () => SetScoreboard(false));
        Note(Lang.Get("settings.board_note"));

        // Each personality's note is its tooltip, and the same note is shown again below for the
        // chosen one.
        ChipGrid(Lang.Get("settings.personality"), Prompts.Personalities.Select(id => (Lang.Get("persona_ui." + id), id)),
            Prompts.Personality, id => { ApplyFields(); Plugin.Personality.Value = id; Rebuild(); },
            id => Lang.Get("persona_ui.note." + id), smallLabel: false);

        if (Prompts.Personality == "custom")
        {
            // The custom text box appears only while the "custom" personality is chosen and is cut
            // at 400 characters.
            _persona = FieldRow(Lang.Get("settings.personality_custom"), Plugin.PersonalityCustom.Value, Lang.Get("persona_ui.custom_placeholder"));
            _persona.characterLimit = 400;
        }
        Note(Lang.Get("persona_ui.note." + Prompts.Personality));

        RectTransform lengthRow = UiKit.Row(_panel, "Length", 10f, TextAnchor.MiddleLeft, Content);
        RowLabel(lengthRow, Lang.Get("settings.length"));
        // One chip per reply length, each 254.66667 wide.
        foreach (string id in Prompts.Lengths)
            UiKit.Chip(lengthRow, Lang.Get("length_ui." + id), 254.66667f, Prompts.Length == id,
                () => { ApplyFields(); Plugin.ReplyLength.Value = id; Rebuild(); });
        // Which language BingBong speaks, apart from the game's own.
        string uiLanguage = SpeechLanguage.NativeName(Lang.CodeFor(LocalizedText.CURRENT_LANGUAGE));
        // The "auto" option comes first and names the language the game is shown in.
        var speechOptions = new List<(string, string)>
        {
            (Lang.Get("settings.speech_auto", ("lang", uiLanguage)), "auto"),
        };
        speechOptions.AddRange(SpeechLanguage.All.Select(l => (l.Item3, l.Item1)));
        // The selected value must be "auto" or an id from SpeechLanguage.All, because First below
        // finds its label in this list.
        string speechSelected = SpeechLanguage.IsAuto ? "auto" : SpeechLanguage.Current;
        DropdownRow(Lang.Get("settings.speech_language"),
            speechOptions.First(o => o.Item2 == speechSelected).Item1, speechOptions, speechSelected,
            code => { ApplyFields(); Plugin.BingBongLanguage.Value = code; Rebuild(); });
        Note(Lang.Get("settings.speech_note"));

        // A plain on/off row; the choice goes through SetRealDate.
        RectTransform dateRow = UiKit.Row(_panel, "RealDate", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(dateRow, Lang.Get("settings.real_date"));
        UiKit.Chip(dateRow, Lang.Get("settings.real_date_on"), 250f, Plugin.RealDate.Value, () => SetRealDate(true));
        UiKit.Chip(dateRow, Lang.Get("settings.real_date_off"), 250f, !Plugin.RealDate.Value, () => SetRealDate(false));
        Note(Lang.Get("settings.real_date_note"));

        // What the mod does and why the brain last answered what it did - for
        // looking at when a reply is wrong or nothing is said.
        bool log = Plugin.VerboseLogging.Value;
        // One chip pair drives two config entries; see SetLog.
        RectTransform logRow = UiKit.Row(_panel, "Log", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(logRow, Personal(Lang.Get("settings.log")));
        UiKit.Chip(logRow, Lang.Get("settings.log_on"), 250f, log, () => SetLog(true));
        UiKit.Chip(logRow, Lang.Get("settings.log_off"), 250f, !log, () => SetLog(false));
        Note(Lang.Get("settings.log_note"));
    }

    // What LM Studio has loaded right now, since only a loaded model answers;
    // with two or more loaded, they can be picked from.
    private void LmStudioModelRows()
    {
        // A text line stands where the model box would be, since what LM Studio has loaded is what
        // answers.
        RectTransform row = UiKit.Row(_panel, "Model", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(row, Lang.Get("settings.model"));
        // Four states: not known and checking, not known after a failure, nothing loaded, or the
        // loaded ids joined with commas.
        string info = _lmLoaded == null ? Lang.Get(_lmFailed ? "settings.lmstudio_unknown" : "settings.lmstudio_checking")
            : _lmLoaded.Count == 0 ? Lang.Get("settings.lmstudio_nothing") : string.Join(", ", _lmLoaded);
        // Ink colour only when at least one model is loaded; the soft colour otherwise.
        var text = UiKit.Text(row, info, 24f, _lmLoaded != null && _lmLoaded.Count > 0 ? UiKit.Ink : UiKit.InkSoft, TextAlignmentOptions.Left);
        // A long list of loaded ids is cut with an ellipsis rather than wrapping.
        text.overflowMode = TextOverflowModes.Ellipsis;
        var layout = text.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = FieldsWidth;
        layout.minHeight = 52f;
        // With a single loaded model there is nothing to choose, so chips appear only from two
        // upward.
        if (_lmLoaded != null && _lmLoaded.Count >= 2)
            ChipGrid(Lang.Get("settings.models_loaded_title"), _lmLoaded.Select(id => (ModelLabel(id), id)),
                Plugin.Model.Value.Trim(), PickModel, smallLabel: true);
        // Picks "down" only after a failure with no list; otherwise "none" when the list is known
        // and empty, and "how" in every other case, including while still checking.
        Note(Lang.Get(_lmLoaded != null || !_lmFailed ? _lmLoaded != null && _lmLoaded.Count == 0 ? "settings.lmstudio_none" : "settings.lmstudio_how" : "settings.lmstudio_down"));
    }

    private void SetRealDate(bool on)
    {
        ApplyFields();
        Plugin.RealDate.Value = on;
        Rebuild();
    }

    private void SetScoreboard(bool show)
    {
        ApplyFields();
        Plugin.ShowScoreboard.Value = show;
        // Hiding also takes the board off screen now rather than waiting for something else to do
        // it.
        if (!show) HoloBoard.Hide();
        Rebuild();
    }

    // A grid of chips instead of a dropdown, so every choice is seen at once.
    private void ChipGrid(string label, IEnumerable<(string label, string value)> options,
        string selected, Action<string> pick, Func<string, string> hint = null, bool smallLabel = true)
    {
        // Materialised once, since it is counted and then enumerated.
        var list = options.ToList();
        // An empty option list draws no row at all, not even its label.
        if (list.Count == 0) return;
        // Top aligned, so the label stays beside the first line of chips.
        RectTransform row = UiKit.Row(_panel, "Choices", 12f, TextAnchor.UpperLeft, Content);
        // Grids with a small label use 22-point text in the label column.
        TextMeshProUGUI labelText = RowLabel(row, label);
        if (smallLabel) labelText.fontSize = 22f;
        const float wantedWidth = LabelWidth - 10f;
        const float chipHeight = 44f;
        // Four columns of 190 by 44 cells, laid out in the 784-pixel field column.
        RectTransform grid = UiKit.Grid(row, "Grid", 4, new Vector2(wantedWidth, chipHeight), FieldsWidth);
        foreach (var (text, value) in list)
        {
            // A width of 0 is passed because the grid sizes the cells.
            Button chip = UiKit.Chip(grid, text, 0f,
                string.Equals(value, selected, StringComparison.OrdinalIgnoreCase), () => pick(value));
            var chipText = chip.GetComponentInChildren<TextMeshProUGUI>();
            chipText.fontSize = 20f;
            // A tooltip with the hint, or the id when the label differs from it,
            // or the whole text when it does not fit.
            bool doesNotFit = UiKit.FitChipText(chipText, text, wantedWidth, 15f);
            // A given hint function always wins, even if it returns null. Without one, the id
            // becomes the tooltip only when the label differs from it.
            string tooltip = hint != null ? hint(value) : text != value ? value : null;
            // A label that does not fit gets a tooltip even with no hint, and then shows the full
            // label text.
            if (tooltip != null || doesNotFit)
                UiKit.Hint(chip.gameObject, _root, tooltip ?? text);
        }
    }

    private void Stepper(string label, string value, UnityEngine.Events.UnityAction minus, UnityEngine.Events.UnityAction plus)
    {
        RectTransform row = UiKit.Row(_panel, "Stepper", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(row, label);
        // The minus and plus buttons are 60 wide around a 110-wide value in the accent colour.
        UiKit.Button(row, "-", 60f, minus, out _);
        var text = UiKit.Text(row, value, 28f, UiKit.Accent, TextAlignmentOptions.Center);
        var layout = text.gameObject.AddComponent<LayoutElement>();
        layout.minWidth = layout.preferredWidth = 110f;
        UiKit.Button(row, "+", 60f, plus, out _);
    }

    private TMP_InputField FieldRow(string label, string value, string placeholder, bool password = false)
    {
        RectTransform row = UiKit.Row(_panel, "Field", 12f, TextAnchor.MiddleLeft, Content);
        RowLabel(row, label);
        var field = UiKit.InputField(row, placeholder, FieldsWidth, password);
        // Set without notify, so filling in the saved value does not fire the field's change or
        // end-of-edit handlers.
        field.SetTextWithoutNotify(value);
        return field;
    }

    // A note under a row, indented to start where the fields start.
    private TextMeshProUGUI Note(string text)
    {
        RectTransform row = UiKit.Row(_panel, "Note", 12f, TextAnchor.UpperLeft, Content);
        var indent = UiKit.Rect(row, "Indent").gameObject.AddComponent<LayoutElement>();
        indent.minWidth = indent.preferredWidth = LabelWidth;
        // The paragraph is in the field column, after an indent as wide as the labels.
        var note = UiKit.Paragraph(row, text ?? "", 20f, UiKit.InkSoft, FieldsWidth);
        // A note with nothing in it must not take a line of its own.
        row.gameObject.SetActive(!string.IsNullOrEmpty(text));
        // The paragraph is returned even when its row is hidden, so a caller can fill it later and
        // show the row again, as RefreshKeyInfo does.
        return note;
    }

    /// <summary>
    /// Called after a key is saved, so the delete button and the key note change without a Rebuild.
    /// </summary>
    private void RefreshKeyInfo()
    {
        var preset = BingBongBrain.Preset;
        // Only a saved key can be deleted.
        if (_deleteKey != null) _deleteKey.interactable = SecretStore.Has(preset.KeyName);

        // Null on tabs other than Brain; then only the button state above can change.
        if (_keyInfo != null)
        {
            _keyInfo.text = KeyInfo(preset);
            // The parent is the row Note made, so an empty text hides the whole line by the same
            // rule Note uses.
            _keyInfo.transform.parent.gameObject.SetActive(_keyInfo.text.Length > 0);
        }
    }

    /// <summary>
    /// Builds up to three sentences: the masked saved key, or that none is needed; where to make a
    /// key while none is saved; and a warning when the store is unprotected and a key is saved.
    /// </summary>
    private static string KeyInfo(ProviderPreset preset)
    {
        // Read under the preset's own key name, so each service has its own key.
        string key = SecretStore.Get(preset.KeyName);
        var parts = new List<string>();
        // A saved key is described by its mask only.
        if (key != null) parts.Add(Lang.Get("settings.key_saved", ("mask", SecretStore.Mask(key))));
        else if (!preset.NeedsKey)
        {
            // The service's own sentence when it has one, else the generic one.
            parts.Add(Lang.Find("settings.key_note." + preset.Id) ?? Lang.Get("settings.key_not_needed"));
        }
        // Where to make a key, while there is none.
        if (key == null && !string.IsNullOrEmpty(preset.KeyPage))
            parts.Add(Lang.Get("settings.key_where", ("site", preset.KeyPage)));
        // The unprotected warning is added only when a key is actually stored.
        if (SecretStore.Unprotected && key != null) parts.Add(Lang.Get("settings.unprotected"));
        // May be empty, for example when a key is needed, none is saved and the preset gives no
        // key page; RefreshKeyInfo then hides the row.
        return string.Join(" ", parts.ToArray());
    }

    private void SetStatus(string text, Color color, bool rebuild = false)
    {
        // Stored before any rebuild, so the recreated status paragraph picks it up.
        _statusText = text;
        _statusColor = color;
        // With a rebuild, the whole frame is drawn with the new message and nothing else needs
        // updating.
        if (rebuild) { Rebuild(); return; }
        // Without a rebuild, the existing paragraph is updated in place, if one exists yet.
        if (_status != null)
        {
            _status.text = text;
            _status.color = color;
            _status.gameObject.SetActive(text.Length > 0);
            // A message takes a line, so the window is fitted again.
            FitToScreen();
        }
    }

    private void SetShareAi(bool on)
    {
        ApplyFields();
        Plugin.ShareAi.Value = on;
        Rebuild();
    }

    // THIS computer's own setting.
    private static string Personal(string label) => Tag(label, Lang.Get("settings.personal_tag"), UiKit.Accent);

    /// <summary>
    /// A secret row is tagged in the "good" colour; key rows use it.
    /// </summary>
    private static string Secret(string label) => Tag(label, Lang.Get("settings.secret_tag"), UiKit.Good);

    // Rows with no tag of their own are the lobby's.
    private static TextMeshProUGUI RowLabel(Transform row, string text)
        => UiKit.Label(row, text.Length == 0 || text.Contains('\n') ? text : Tag(text, Lang.Get("settings.lobby_tag"), UiKit.InkSoft), LabelWidth);

    /// <summary>
    /// The tag goes on a second line at 62% size. Its newline is what RowLabel checks to leave
    /// already-tagged labels alone.
    /// </summary>
    private static string Tag(string label, string tag, Color colour)
        => label + "\n<size=62%><color=#" + ColorUtility.ToHtmlStringRGB(colour) + ">" + tag + "</color></size>";

    // Who holds the brain, once somebody else in the room has the mod too.
    private static string RoleNote()
    {
        // Whoever currently holds the brain, or null.
        Photon.Realtime.Player host = BingBongAI.Net.Brain.Current;
        // Nothing is said in a room where nobody else has the mod, or when there is no brain
        // holder.
        if (host == null || BingBongAI.Net.Brain.ModdedOthers() == 0) return null;
        return host.IsLocal
            ? Lang.Get("settings.role_brain")
            : Lang.Get("settings.role_remote", ("who", BingBongAI.Net.Brain.NameOf(host)));
    }

    private static string BuildsNote()
    {
        // Players whose build of the mod differs from this one.
        var others = BingBongAI.Net.Brain.OtherBuilds().ToList();
        // Null when there are none, so Rebuild adds no paragraph.
        if (others.Count == 0) return null;
        // Players on another build of the mod, older or newer than this one.
        List<string> parts = others.Select(player =>
        {
            string build = BingBongAI.Net.Brain.BuildOf(player);
            // A comparison below zero is labelled older; zero or above is labelled newer.
            return Lang.Get(BingBongAI.Net.Brain.CompareBuilds(build, Plugin.Version) < 0 ? "settings.build_older" : "settings.build_newer",
                ("who", player.NickName), ("build", build));
        }).ToList();
        // All entries are joined with semicolons after this build's own version.
        return Lang.Get("settings.builds", ("mine", Plugin.Version), ("list", string.Join("; ", parts.ToArray())));
    }

    private static string BrainStatus()
    {
        Photon.Realtime.Player host = BingBongAI.Net.Brain.Current;
        // With nobody holding the brain, the text tells apart being in a room and being offline.
        if (host == null) return Lang.Get(BingBongAI.Net.Brain.InRoom ? "settings.brain_none" : "settings.brain_offline");
        return host.IsLocal ? Lang.Get("settings.brain_me") : Lang.Get("settings.brain_other", ("who", BingBongAI.Net.Brain.NameOf(host)));
    }

    // The frame is cut to what the screen holds; the scrolling part is
    // whatever the cut leaves over.
    private void FitToScreen()
    {
        if (_frame != null && _scroll != null)
        {
            // The frame may be at most 48 pixels shorter than the canvas; FitScrollArea returns
            // the height it fitted, which LateUpdate compares against.
            _fittedHeight = UiKit.FitScrollArea(_frame, _scroll, _root.rect.height - 48f);
            _fittedScreenHeight = _root.rect.height;
        }
    }

    private void LateUpdate()
    {
        // Nothing to do while closed or before the first build.
        if (!isOpen || _scroll == null || _scroll.content == null) return;
        // Fitted again only when the content or the screen has changed size.
        float wanted = LayoutUtility.GetPreferredHeight(_scroll.content);
        // A change of more than one pixel in either the content or the screen height triggers a
        // refit, so tiny layout jitter does not refit every frame.
        if (Mathf.Abs(wanted - _fittedHeight) > 1f || Mathf.Abs(_root.rect.height - _fittedScreenHeight) > 1f)
            FitToScreen();

        // The usage line grows while the window is open; once a second is
        // often enough to keep it current.
        if (_usage != null && Time.unscaledTime - _usageShownAt > 1f)
        {
            // Unscaled time, so the once-a-second refresh continues while the game's time scale is
            // zero.
            _usageShownAt = Time.unscaledTime;
            // A tab with no usage gets an empty line rather than null.
            string fresh = UsageNote() ?? "";
            // The text is assigned only when it changed, avoiding needless text rebuilds.
            if (_usage.text != fresh) _usage.text = fresh;
        }
    }

    private string UsageNote()
    {
        Usage.Tally t;
        string note;
        // Only the Brain, Voice and Listen tabs count usage; other tabs return null.
        switch (_tab)
        {
            case Tab.Brain:
                // Brain usage is keyed by the current base URL, so each address keeps its own
                // tally.
                t = Usage.Of(Usage.Brain(BingBongBrain.BaseUrl));
                // With no requests, a "none yet" sentence is shown; otherwise requests, input and
                // output are shown in short form.
                note = t.Count == 0
                    ? Lang.Get("usage.brain_none")
                    : Lang.Get("usage.brain", ("requests", Lang.Count(t.Count, "usage.requests")),
                        ("in", Lang.Short(t.Input)), ("out", Lang.Short(t.Output)));
                break;
            case Tab.Voice:
                // A voice or listening provider that is off shows no usage line at all.
                if (VoiceService.Provider == "off") return null;
                t = Usage.Of(Usage.Voice(VoiceService.Provider));
                note = t.Count == 0
                    ? Lang.Get("usage.voice_none")
                    : Lang.Get("usage.voice", ("phrases", Lang.Count(t.Count, "usage.phrases")),
                        ("letters", Lang.Count(t.Input, "usage.letters")), ("time", Duration(t.Seconds)));
                break;
            case Tab.Listen:
                if (ListenService.Provider == "off") return null;
                t = Usage.Of(Usage.Listen(ListenService.Provider));
                note = t.Count == 0
                    ? Lang.Get("usage.listen_none")
                    : Lang.Get("usage.listen", ("count", Lang.Count(t.Count, "usage.recognitions")),
                        ("time", Duration(t.Seconds)));
                break;
            default:
                return null;
        }
        // Somebody else holds the brain, so their usage is not counted here.
        Photon.Realtime.Player host = BingBongAI.Net.Brain.Current;
        // The remote note is appended whenever another player holds the brain, on any of the three
        // tabs.
        if (host != null && !host.IsLocal) note += " " + Lang.Get("usage.remote", ("who", BingBongAI.Net.Brain.NameOf(host)));
        return note;
    }

    private static string Duration(double seconds)
    {
        // Math.Round rounds halves to even by default: 125.4 becomes 125 and 2.5 becomes 2.
        int whole = (int)Math.Round(seconds);
        // 125 seconds read as 2 minutes 5 seconds; anything under 60 is shown as seconds only.
        return whole >= 60 ? Lang.Get("usage.minutes", ("m", whole / 60), ("s", whole % 60)) : Lang.Get("usage.seconds", ("s", whole));
    }

    // Called when there is no brain yet: opens the window first and puts the
    // support panel over it; closing the panel then closes the window too.
    public static void ShowSupport(bool last)
    {
        // If the window is already open, it stays open when the support panel is closed.
        if (!IsOpen)
        {
            Toggle();
            // The window could not be opened: nothing more to do.
            if (!IsOpen) return;
            // Set only when this call opened the window, so closing the panel closes the window
            // too.
            s_instance._closeWithSupport = true;
        }
        // Builds on the existing window either way, replacing any panel already shown.
        s_instance.BuildSupport(last);
    }

    private void BuildSupport(bool last)
    {
        // Any earlier panel is removed first, so at most one exists.
        CloseSupport();
        UiKit.CloseDropdown();
        _support = UiKit.Rect(_root, "Support");
        // Stretched over the whole canvas; the dark image below also takes the clicks meant for
        // the window behind it.
        UiKit.Stretch(_support);
        var dim = _support.gameObject.AddComponent<Image>();
        // Black at 55% opacity dims the window behind.
        dim.color = new Color(0f, 0f, 0f, 0.55f);

        var box = UiKit.Panel(_support, "Box", UiKit.Paper);
        RectTransform card = box.rectTransform;
        // Anchored and pivoted at the centre, with its size set by the ContentSizeFitter from its
        // contents.
        card.anchorMin = card.anchorMax = new Vector2(0.5f, 0.5f);
        card.pivot = new Vector2(0.5f, 0.5f);
        var layout = box.gameObject.AddComponent<VerticalLayoutGroup>();
        layout.padding = new RectOffset(30, 30, 24, 24);
        layout.spacing = 16f;
        layout.childAlignment = TextAnchor.UpperCenter;
        layout.childControlWidth = true;
        layout.childControlHeight = true;
        layout.childForceExpandWidth = false;
        layout.childForceExpandHeight = false;
        // Both axes follow the preferred size of the layout, so the card grows with the picture
        // and the text.
        var fitter = box.gameObject.AddComponent<ContentSizeFitter>();
        fitter.horizontalFit = ContentSizeFitter.FitMode.PreferredSize;
        fitter.verticalFit = ContentSizeFitter.FitMode.PreferredSize;

        // The title is centred above the picture and text row.
        var header = UiKit.Text(card, Lang.Get("support.title"), 34f, UiKit.Ink, TextAlignmentOptions.Center);
        header.characterSpacing = 1f;

        RectTransform middle = UiKit.Row(card, "Middle", 24f, TextAnchor.MiddleLeft, -1f);

        // The picture, when there is one, at a fixed width.
        var picture = Support.Picture();
        // With no picture, the row holds only the text.
        if (picture != null)
        {
            RectTransform pictureRect = UiKit.Rect(middle, "Picture");
            var pictureSize = pictureRect.gameObject.AddComponent<LayoutElement>();
            pictureSize.minWidth = pictureSize.preferredWidth = 320f;
            // Width fixed at 320 with the aspect kept: a 640 by 480 picture is shown at 320 by
            // 240.
            pictureSize.minHeight = pictureSize.preferredHeight = 320f * picture.height / picture.width;
            var image = pictureRect.gameObject.AddComponent<RawImage>();
            image.texture = picture;
            image.raycastTarget = false;
        }

        // The last time it is shown, it also says where the settings are.
        string text = Lang.Get("support.text");
        // Only the last showing adds the sentence naming the settings key.
        if (last)
        {
            text += "\n\n<color=#B4632B>" + Lang.Get("support.last",
                ("key", Plugin.SettingsKey.Value.ToUpperInvariant())) + "</color>";
        }
        var message = UiKit.Text(middle, text, 21f, UiKit.Ink, TextAlignmentOptions.Left);
        // Normal wrapping inside a preferred width of 460 lets the text flow beside the picture.
        message.textWrappingMode = TextWrappingModes.Normal;
        message.gameObject.AddComponent<LayoutElement>().preferredWidth = 460f;

        // Buttons in a centred row; the Close button is added last.
        RectTransform buttons = UiKit.Row(card, "Buttons", 14f, TextAnchor.MiddleCenter, -1f);
        // Each gets an icon the way the links at the bottom of the main window
        // do, and the same heart as those.
        IconButton(buttons, "DonationAlerts", 250f, UiKit.HeartSprite, Color.white,
            () => Support.Open("https://donate.example/streamer"));
        // The middle button takes LabelWidth, 200, as its width.
        IconButton(buttons, "DeStream", LabelWidth, UiKit.HeartSprite, Color.white,
            () => Support.Open("https://tips.example/streamer/donate"));
        IconButton(buttons, Lang.Get("support.feedback"), 250f, UiKit.BubbleSprite, UiKit.Accent,
            () => Support.Open(Support.FeedbackForm));
        // The flag is read when pressed, so it reflects how this panel was opened.
        _supportClose = UiKit.Button(buttons, Lang.Get("settings.close"), 170f,
            () => CloseSupport(alsoWindow: _closeWithSupport), out _);
        UiKit.ApplyGameFont(_support.gameObject);
        // Last sibling, so it draws over the frame.
        _support.SetAsLastSibling();
        // So a gamepad has something selected.
        UIInputHandler.SetSelectedObject(_supportClose.gameObject);
    }

    // A button with an icon on its left, the text moved over to make room.
    private static void IconButton(Transform parent, string text, float width, Sprite icon, Color tint, UnityEngine.Events.UnityAction onClick)
    {
        Button button = UiKit.Button(parent, text, width, onClick, out TextMeshProUGUI label);
        // The 46-pixel left margin leaves room for the icon, which starts 16 pixels in and is 22
        // wide.
        label.margin = new Vector4(46f, 0f, 12f, 0f);
        // Autosizing can shrink the text down to 16 points, never above the size the button
        // started with.
        label.enableAutoSizing = true;
        label.fontSizeMin = 16f;
        label.fontSizeMax = label.fontSize;
        // The icon is a child of the button, anchored to its left edge and centred vertically.
        RectTransform iconRect = UiKit.Rect(button.transform, "Icon");
        iconRect.anchorMin = iconRect.anchorMax = new Vector2(0f, 0.5f);
        iconRect.pivot = new Vector2(0f, 0.5f);
        iconRect.anchoredPosition = new Vector2(16f, 0f);
        iconRect.sizeDelta = new Vector2(22f, 22f);
        var image = iconRect.gameObject.AddComponent<Image>();
        image.sprite = icon;
        image.color = tint;
        image.raycastTarget = false;
    }

    private void CloseSupport(bool alsoWindow = false)
    {
        // Safe to call with no panel open; it then only resets the fields and the selection.
        if (_support != null) Destroy(_support.gameObject);
        _support = null;
        _supportClose = null;
        // Closing the window also runs OnClose, which clears the panel state again. Otherwise,
        // focus returns to the Brain chip for gamepads.
        if (alsoWindow) CloseWindow();
        else if (isOpen && _firstSelectable != null)
            UIInputHandler.SetSelectedObject(_firstSelectable.gameObject);
    }

    private void SwitchTab(Tab tab)
    {
        // Fields are saved before the tab changes, since the rebuild that follows drops them.
        ApplyFields();
        _tab = tab;
        // The rebuild clears the old message and draws the new tab with a fresh scroll position.
        SetStatus("", UiKit.Ink, rebuild: true);
        // Listing comes after the rebuild, so its "loading" status is not wiped.
        if (tab == Tab.Brain && NeedsModelList()) OnListModels();
        if (tab == Tab.Voice) LoadVoiceLists(force: false);
    }

    // Changes the language of the mod's texts right away.
    private void OnLanguage()
    {
        // Typed text is saved first, because the rebuild redraws every row in the new language.
        ApplyFields();
        // Moves the override to the next language; the rebuild then reads every Lang string again.
        Lang.CycleOverride();
        SetStatus("", UiKit.Ink, rebuild: true);
    }

    private void SetEnabled(bool enabled)
    {
        ApplyFields();
        Plugin.AiEnabled.Value = enabled;
        Rebuild();
    }

    private void SetNicknames(bool send)
    {
        ApplyFields();
        Plugin.SendNicknames.Value = send;
        Rebuild();
    }

    private void SetVoiceProvider(string provider)
    {
        ApplyFields();
        // The provider is written before the rebuild, so the rebuild draws its rows.
        Plugin.VoiceProvider.Value = provider;
        // Remembering online providers is what lets the Online chip return to this one later.
        if (VoiceService.IsOnline(provider)) Plugin.OnlineVoice.Value = provider;
        SetStatus("", UiKit.Ink, rebuild: true);
        // Runs after the rebuild; it does nothing for providers without a list to fetch.
        LoadVoiceLists(force: false);
    }

    // The lists a service can offer are only really found out by asking it.
    private async void LoadVoiceLists(bool force)
    {
        // Saves typed fields first; a reload with force comes from a Load button and must not lose
        // them.
        ApplyFields();
        // Captured so a reply for another provider can be recognised and dropped after the await.
        string provider = VoiceService.Provider;
        Task<string> loading;
        if (provider == "elevenlabs")
        {
            // ElevenLabs needs a stored key. Without force, an existing list is reused rather than
            // fetched again.
            if (!SecretStore.Has("elevenlabs") || (!force && VoiceService.ElevenVoices != null)) return;
            loading = VoiceService.LoadElevenLabsAsync();
        }
        else if (VoiceService.IsSpeechServer(provider))
        {
            // Speech servers need no key; without force, an existing list is reused.
            if (!force && VoiceService.CurrentServerVoices != null) return;
            loading = VoiceService.LoadServerVoicesAsync();
        }
        else return;

        // No rebuild here; the message only updates the status line.
        SetStatus(Lang.Get("voice.loading"), UiKit.InkSoft);
        // The task yields an error text, or null on success.
        string error = await loading;
        // In Unity, a destroyed component compares equal to null, so this also covers a window
        // destroyed during the request; moving to another tab or provider drops the result too.
        if (this == null || _tab != Tab.Voice || VoiceService.Provider != provider) return;
        // A silent, unforced load of a speech server that fails just clears the status; a forced
        // load or any ElevenLabs load reports the error. Either way the tab is drawn again with
        // the new lists.
        if (error != null && (force || provider == "elevenlabs")) SetStatus(Lang.Get("voice.load_failed", ("error", error)), UiKit.Bad, rebuild: true);
        else SetStatus("", UiKit.Ink, rebuild: true);
    }

    /// <summary>
    /// No list needs loading for listening, so a rebuild is all that follows.
    /// </summary>
    private void SetListenProvider(string provider)
    {
        ApplyFields();
        Plugin.ListenProvider.Value = provider;
        SetStatus("", UiKit.Ink, rebuild: true);
    }

    // Saved under the listening provider's own key name.
    private bool SaveListenKey()
    {
        // A blank box leaves the stored key alone and returns false.
        if (_listenKey == null || _listenKey.text.Trim().Length == 0) return false;
        string provider = ListenService.Provider;
        // The key is stored under the listening provider's own name, not under the voice or brain
        // key.
        SecretStore.Set(ListenService.KeyName(provider), _listenKey.text.Trim());
        // Cleared after saving, so the key is not left visible in the field.
        _listenKey.SetTextWithoutNotify("");
        // The note is updated in place to the new mask without a rebuild.
        if (_listenKeyInfo != null) _listenKeyInfo.text = ListenKeyNote(provider);
        return true;
    }

    // Records a few seconds from the microphone and shows what was recognised.
    private async void OnMicTest()
    {
        // Saves any typed address, model or key first, so the test uses them.
        ApplyFields();
        // Nothing is recorded until the listening side is configured.
        if (!ListenService.IsConfigured)
        {
            SetStatus(Lang.Get("listen.need_setup"), UiKit.Bad);
            return;
        }

        MicRecorder recording;
        // A microphone that cannot start is reported here, before any state changes.
        try { recording = ListenService.StartRecording(); }
        catch (Exception e)
        {
            SetStatus(Lang.Get("msg.mic_failed", ("detail", e.Message)), UiKit.Bad);
            return;
        }
        // Disabled for the length of the test, so a second recording is not started on top of the
        // first.
        if (_micTestButton != null) _micTestButton.interactable = false;
        try
        {
            // About four seconds of speech: the count shows 4, 3, 2, 1 with a one-second wait
            // after each.
            for (int left = 4; left > 0; left--)
            {
                SetStatus(Lang.Get("listen.test_speak", ("seconds", left)), UiKit.Accent);
                await Task.Delay(1000);
                // Leaving when the window is gone; the finally block still disposes the recording.
                if (this == null) return;
            }
            // Stopping returns the samples recorded so far, which are then sent for recognition.
            short[] audio = recording.Stop();
            SetStatus(Lang.Get("listen.test_recognizing"), UiKit.InkSoft);
            // Passing default means no cancellation token, so the request runs to its end even if
            // the window closes.
            string heard = await ListenService.RecognizeAsync(audio, default);
            if (this == null) return;
            // A null result means nothing was heard, which is reported as such rather than as an
            // error.
            if (heard != null) SetStatus(Lang.Get("listen.test_ok", ("text", heard)), UiKit.Good);
            else SetStatus(Lang.Get("msg.not_heard"), UiKit.Bad);
        }
        catch (ChatException e)
        {
            // Service errors use the same wording as the brain, with the listening endpoint named.
            if (this != null) SetStatus(BingBongBrain.ErrorText(e, ListenService.Endpoint), UiKit.Bad);
        }
        catch (Exception e)
        {
            // The full exception goes to the log; the status shows only its type name.
            Plugin.Log.LogError($"Microphone test failed: {e}");
            if (this != null) SetStatus(Lang.Get("msg.error.other", ("detail", e.GetType().Name)), UiKit.Bad);
        }
        finally
        {
            // Disposed on every path once recording has started.
            recording.Dispose();
            if (this != null && _micTestButton != null) _micTestButton.interactable = true;
        }
    }

    private void SetPitch(float pitch)
    {
        ApplyFields();
        // Rounded to steps of 0.05 and held between 0.5 and 2: 1.07 becomes 1.05.
        Plugin.VoicePitch.Value = Mathf.Clamp(Mathf.Round(pitch * 20f) / 20f, 0.5f, 2f);
        Rebuild();
    }

    private void SetLog(bool on)
    {
        ApplyFields();
        Plugin.VerboseLogging.Value = on;
        // Verbose logging and prompt logging are switched together by the one row.
        Plugin.LogPrompts.Value = on;
        Rebuild();
    }

    private void SetRunSummary(bool on)
    {
        // No ApplyFields, since the Memory tab has no tracked fields to lose.
        Plugin.RunSummary.Value = on;
        Rebuild();
    }

    // Steps of 10%, between 10% and 200%.
    private void SetVolume(float volume)
    {
        ApplyFields();
        // Rounded to tenths and held between 0.1 and 2. Mathf.Round rounds halves to even, so 0.25
        // becomes 0.2; pressing minus at 0.1 gives 0.0, which is clamped back to 0.1.
        Plugin.VoiceVolume.Value = Mathf.Clamp(Mathf.Round(volume * 10f) / 10f, 0.1f, 2f);
        Rebuild();
    }

    // Steps of 5%, between 0.7 and 1.5.
    private void SetSpeed(float speed)
    {
        ApplyFields();
        // Rounded to steps of 0.05 and held between 0.7 and 1.5: 0.72 becomes 0.7.
        Plugin.VoiceSpeed.Value = Mathf.Clamp(Mathf.Round(speed * 20f) / 20f, 0.7f, 1.5f);
        Rebuild();
    }

    /// <summary>
    /// Local and custom services share a group: both run on a computer the
    /// player chooses rather than on a company's website.
    /// </summary>
    private static bool IsLocalGroup(ProviderPreset preset) => preset.IsLocal || preset.IsCustom;

    // The translated name when the preset has one, else its own name.
    private static string PresetName(ProviderPreset preset)
        => preset.NameKey != null ? Lang.Get(preset.NameKey) : preset.Name;

    /// <summary>
    /// Switching to a different kind of computer takes that kind of service
    /// with it: DeepSeek does not run on a PC on the LAN, and LM Studio is
    /// not run by anybody's website. Comes back to whichever one of that
    /// kind was chosen last.
    /// </summary>
    private void SwitchGroup(bool local)
    {
        // Does nothing when the chosen preset is already in that group.
        if (IsLocalGroup(BingBongBrain.Preset) == local) return;
        // The last preset used in the target group, as recorded by RememberPrevious.
        string last = local ? s_lastLocal : s_lastOnline;
        // When the remembered id is gone or now belongs to the other group, the first preset of
        // the target group is used.
        ProviderPreset target = ProviderPreset.All.FirstOrDefault(p => p.Id == last && IsLocalGroup(p) == local)
                                ?? ProviderPreset.All.First(p => IsLocalGroup(p) == local);
        SwitchProvider(target);
    }

    private void SwitchProvider(ProviderPreset preset)
    {
        // The order matters. Typed fields are saved while the old preset is still current, the
        // generation bump makes any pending answer stale, and RememberPrevious must read the old
        // preset before Provider is overwritten.
        ApplyFields();
        _generation++;
        RememberPrevious();
        // Writing the provider id is what changes BingBongBrain.Preset.
        Plugin.Provider.Value = preset.Id;
        if (!preset.OwnAddress)
        {
            // A ready-made service gets its own address and default model back,
            // so no key is sent to another service's address.
            Plugin.BaseUrl.Value = preset.BaseUrl;
            // The default model replaces whatever was chosen for the old service.
            Plugin.Model.Value = preset.DefaultModel;
        }
        else if (s_typed.TryGetValue(preset.Id, out var saved))
        {
            // A service with its own address gets back what was in use when it was last left
            // during this run.
            Plugin.BaseUrl.Value = saved.Item1;
            Plugin.Model.Value = saved.Item2;
        }
        else if (IsReadyMadeAddress(Plugin.BaseUrl.Value))
        {
            // An own-address service seen for the first time drops a ready-made service's address
            // and model instead of inheriting them.
            Plugin.BaseUrl.Value = "";
            Plugin.Model.Value = "";
        }
        // Rebuilt after the config is written, so the new preset's rows are drawn.
        SetStatus("", UiKit.Ink, rebuild: true);
        // Listing comes after the rebuild, so the "loading" status stays visible.
        if (NeedsModelList()) OnListModels();
    }

    // What was typed last time a service was chosen, so going back to it
    // restores it instead of a default. Kept only for the run: across runs
    // the chosen service is what is remembered.
    private static void RememberPrevious()
    {
        // Must run before Provider changes, since it reads the preset being left.
        ProviderPreset previous = BingBongBrain.Preset;
        // Each group remembers its own last preset, so SwitchGroup can return to it.
        if (IsLocalGroup(previous)) s_lastLocal = previous.Id;
        else s_lastOnline = previous.Id;
        // Typed addresses are kept only for own-address presets; ready-made ones get theirs back
        // from the preset.
        if (previous.OwnAddress) s_typed[previous.Id] = (Plugin.BaseUrl.Value, Plugin.Model.Value);
    }

    // The helper is a separate program shipped beside the mod; it is started
    // from here unless it is already running.
    private void OnHelper()
    {
        // The plugin's folder is taken from the assembly location; if that gives no directory,
        // BepInEx's plugin path is used.
        string folder = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? BepInEx.Paths.PluginPath;
        // The helper is expected in a BingBongHelper folder beside the plugin.
        string program = Path.Combine(folder, "BingBongHelper", "BingBongHelper.exe");
        try
        {
            // Already running: say so rather than start a second one.
            if (Mutex.TryOpenExisting("BingBongAI.LocalHelper", out Mutex existing))
            {
                // Opening the named mutex only tests for it, so the handle is released at once.
                existing.Dispose();
                SetStatus(Lang.Get("settings.helper_open"), UiKit.Good);
                return;
            }
            // A missing file is reported with its path instead of trying to launch.
            if (!File.Exists(program))
            {
                SetStatus(Lang.Get("settings.helper_missing", ("path", program)), UiKit.Accent);
                return;
            }
            // Started through the shell, with its own folder as the working directory.
            Process.Start(new ProcessStartInfo(program) { UseShellExecute = true, WorkingDirectory = Path.GetDirectoryName(program) });
            SetStatus(Lang.Get("settings.helper_started"), UiKit.Good);
        }
        catch (Exception ex) // a file in the way, a blocked launch: say it rather than nothing
        {
            Plugin.Log.LogWarning("Could not open the helper: " + ex.Message);
            SetStatus(Lang.Get("settings.helper_failed", ("error", ex.Message)), UiKit.Accent);
        }
    }

    /// <summary>
    /// One press: voice and listening go to this computer, and the brain to
    /// whichever local service answers, LM Studio first, then Ollama.
    /// </summary>
    private async void OnAllLocal()
    {
        // Fields and the previous preset are saved before anything is changed.
        ApplyFields();
        // The preset being left is remembered, so the group chips can return to it later.
        RememberPrevious();
        // A new generation, so any listing or test still running for the old preset is dropped,
        // and so is this call if the player switches again while it waits.
        int generation = ++_generation;
        // Voice and listening are set to local at once, whatever the brain probe finds.
        Plugin.VoiceProvider.Value = "local";
        Plugin.ListenProvider.Value = "local";
        // No rebuild while checking; only the status line changes.
        SetStatus(Lang.Get("settings.all_local_checking"), UiKit.InkSoft);
        // The "no AI" text stays unless a service answers.
        string brain = Lang.Get("settings.all_local_no_ai");
        bool found = false;
        // Services are tried in this order, and the first one that answers is used.
        foreach (string id in new[] { "lmstudio", "ollama" })
        {
            // Each probe uses the preset's own address.
            ProviderPreset preset = ProviderPreset.Find(id);
            try
            {
                // No key is sent to the local service.
                ChatEndpoint endpoint = new ChatEndpoint(preset.BaseUrl, "", null, ChatProtocol.OpenAiCompatible, false, false);
                // A ChatException here, such as a service not running, moves on to the next id.
                List<string> models = await ChatClient.ListModelsAsync(endpoint, default);
                // Non-chat models are filtered out, and for LM Studio the loaded ones are moved to
                // the front.
                var (shown, loaded) = await LoadedFirst(preset, endpoint, preset.Filter(models).Where(IsChatModel).ToList());
                // The player may have switched provider or closed the window during the awaits;
                // the result is then dropped.
                if (generation != _generation || this == null) return;
                Plugin.Provider.Value = preset.Id;
                Plugin.BaseUrl.Value = preset.BaseUrl;
                // How many ids at the front of the list are loaded; LoadedFirst put them there, so
                // they form a prefix.
                int asLoaded = shown.Count(m => loaded != null && loaded.Contains(m, StringComparer.OrdinalIgnoreCase));
                // The position of the current model in the list, or -1; List.IndexOf matches case
                // exactly.
                int chosen = shown.IndexOf(Plugin.Model.Value.Trim());
                // The current model is kept only if it is loaded, or if nothing is reported
                // loaded. E.g. shown list [a, b, c] with asLoaded 1 and current "c" (index 2 >=
                // 1): "a" is chosen.
                Plugin.Model.Value = (chosen < 0 || (chosen >= asLoaded && asLoaded != 0))
                    ? shown.FirstOrDefault() ?? "" : shown[chosen];
                // The fetched list is cached, so the Brain tab can show it without asking again.
                _fetchedFor = preset.Id;
                _fetchedModels = shown;
                _lmLoaded = loaded;
                // A service that answers with no chat models still counts as found, but the status
                // names no model.
                brain = shown.Count > 0
                    ? Lang.Get("settings.all_local_ai", ("service", preset.Name), ("model", Plugin.Model.Value))
                    : Lang.Get("settings.all_local_no_model", ("service", preset.Name));
                found = true;
                break;
            }
            catch (ChatException) { continue; }
        }
        // Checked again in case the loop ended with nothing found.
        if (generation != _generation || this == null) return;
        if (!found)
        {
            // Nothing answered: LM Studio is chosen with no model, so the tab
            // shows that nothing is running.
            var lm = ProviderPreset.Find("lmstudio");
            Plugin.Provider.Value = lm.Id;
            Plugin.BaseUrl.Value = lm.BaseUrl;
            Plugin.Model.Value = "";
        }
        // The result is shown on the Brain tab, where the chosen service and model are drawn.
        _tab = Tab.Brain;
        SetStatus(Lang.Get("settings.all_local_done", ("brain", brain)), found ? UiKit.Good : UiKit.Accent, rebuild: true);
    }

    // Whether the address is one of the ready-made services' own.
    private static bool IsReadyMadeAddress(string url) =>
        ProviderPreset.IsReadyMade(url);

    private void SaveKeyFromField()
    {
        // Nothing to save when the Brain tab's key box is not on screen.
        if (_key == null) return;
        string typed = _key.text.Trim();
        // A blank field leaves the stored key as it is.
        if (typed.Length == 0) return;
        // Stored under the current preset's key name, so switching presets switches keys.
        SecretStore.Set(BingBongBrain.Preset.KeyName, typed);
        // The box is emptied, so the key is not left visible in the field.
        _key.SetTextWithoutNotify("");
        RefreshKeyInfo();
    }

    private void OnDeleteKey()
    {
        // Clears the key stored under the current preset's name; the rebuild then redraws the key
        // note and button.
        SecretStore.Set(BingBongBrain.Preset.KeyName, null);
        SetStatus(Lang.Get("settings.key_deleted"), UiKit.Ink, rebuild: true);
    }

    /// <summary>
    /// Saves whatever is currently typed, so closing the window never loses a
    /// field.
    /// </summary>
    private void ApplyFields()
    {
        // Only the rows that exist on the current tab are saved; the null checks skip the rest.
        if (_url != null) Plugin.BaseUrl.Value = _url.text.Trim();
        if (_model != null) Plugin.Model.Value = _model.text.Trim();
        SaveKeyFromField();
        // The voice provider chooses which config entries the shared speech boxes write to.
        // ApplyFields must therefore run before the provider changes, which every setter here
        // does.
        bool openai = VoiceService.Provider == "openai";
        bool local = VoiceService.Provider == "local";
        // The model box goes to the OpenAI entry for "openai", to the local entry for "local", and
        // to the server entry otherwise.
        if (_speechModel != null)
            (openai ? Plugin.OpenAiSpeechModel : local ? Plugin.SpeechLocalModel : Plugin.SpeechServerModel).Value = _speechModel.text.Trim();
        // The address and voice boxes go to the local entries for "local" and to the server
        // entries otherwise.
        if (_speechUrl != null) (local ? Plugin.SpeechLocalUrl : Plugin.SpeechServerUrl).Value = _speechUrl.text.Trim();
        if (_speechVoice != null) (local ? Plugin.SpeechLocalVoice : Plugin.SpeechServerVoice).Value = _speechVoice.text.Trim();
        if (_instructions != null) Plugin.SpeechInstructions.Value = _instructions.text.Trim();
        if (_persona != null) Plugin.PersonalityCustom.Value = _persona.text.Trim();
        // Cleaned the same way as in the box's own end-of-edit handler.
        if (_myName != null) Plugin.MyName.Value = CallPrefs.Clean(_myName.text);
        // The speech key is saved under the name for the current voice provider.
        SaveSpeechKey(VoiceService.Provider);
        // The listening fields, saved against the listening provider.
        string listenProvider = ListenService.Provider;
        // The listening address goes to the local entry for "local" and to the server entry for
        // any other provider.
        if (_listenUrl != null)
            (listenProvider == "local" ? Plugin.ListenLocalUrl : Plugin.ListenServerUrl).Value = _listenUrl.text.Trim();
        // The model goes to "openai", "server" or "local" by name; any other listening provider
        // writes the Groq entry.
        if (_listenModel != null)
            (listenProvider == "openai" ? Plugin.ListenOpenAiModel : listenProvider == "server" ? Plugin.ListenServerModel
                : listenProvider == "local" ? Plugin.ListenLocalModel : Plugin.ListenGroqModel).Value = _listenModel.text.Trim();
        SaveListenKey();
    }

    private bool SaveSpeechKey(string provider)
    {
        // A blank box stores nothing and returns false, which KeyRow uses to skip a reload.
        if (_speechKey == null || _speechKey.text.Trim().Length == 0) return false;
        // "google" is stored as "gemini", the name the Google voice tab reads. Every provider not
        // listed, such as "server" or "local", shares "speech-server".
        string name = provider switch
        {
            "openai" => "openai",
            "elevenlabs" => "elevenlabs",
            "kie" => "kie",
            "google" => "gemini",
            "fal" => "fal",
            _ => "speech-server",
        };
        // The key is stored trimmed and the box emptied, as with the other key fields.
        SecretStore.Set(name, _speechKey.text.Trim());
        _speechKey.SetTextWithoutNotify("");
        return true;
    }

    /// <summary>
    /// A model picked from a list; the address follows the model when the
    /// service routes it to one of its own.
    /// </summary>
    private void PickModel(string id)
    {
        // Typed fields are saved before the model is replaced.
        ApplyFields();
        Plugin.Model.Value = id;
        // When the preset routes this model to one of its own addresses, the address changes with
        // it; a null result keeps the current address.
        string suggested = BingBongBrain.Preset.BaseUrlFor(id);
        if (suggested != null) Plugin.BaseUrl.Value = suggested;
        SetStatus("", UiKit.Ink, rebuild: true);
    }

    private async void OnListModels()
    {
        // Typed address and key are saved first, since the listing uses them.
        ApplyFields();
        ProviderPreset preset = BingBongBrain.Preset;
        // Without an address there is nothing to ask; the reason goes to the status line.
        if (string.IsNullOrWhiteSpace(BingBongBrain.BaseUrl))
        {
            SetStatus(Lang.Get("settings.need_url"), UiKit.Bad);
            return;
        }

        // Captured, not incremented: a provider switch during the request bumps it, and the answer
        // is then dropped.
        int generation = _generation;
        // Earlier failure marks are cleared, so the "checking" and "loading" texts show while the
        // request runs.
        _lmFailed = false;
        _modelsFailedFor = null;
        // Only the status line changes; no rebuild yet.
        SetStatus(Lang.Get("settings.models_loading"), UiKit.InkSoft);
        try
        {
            // The whole list is taken from the service.
            List<string> all = await ChatClient.ListModelsAsync(BingBongBrain.Endpoint, default);
            // Then cut by the preset's filter and IsChatModel; for LM Studio the loaded models are
            // moved to the front.
            var (shown, loaded) = await LoadedFirst(preset, BingBongBrain.Endpoint, preset.Filter(all).Where(IsChatModel).ToList());
            // Dropped if the preset changed or the window was destroyed while waiting.
            if (generation != _generation || this == null) return;
            _fetchedFor = preset.Id;
            _fetchedModels = shown;
            _lmLoaded = loaded;
            // A model that is not loaded would not answer: the first loaded one
            // takes its place.
            if (loaded != null && loaded.Count > 0 && !loaded.Contains(Plugin.Model.Value.Trim(), StringComparer.OrdinalIgnoreCase))
                Plugin.Model.Value = loaded[0];
            // A local service with no model chosen gets the first in the list, so the brain has
            // something to use.
            if (preset.IsLocal && string.IsNullOrWhiteSpace(Plugin.Model.Value) && _fetchedModels.Count > 0)
                Plugin.Model.Value = _fetchedModels[0];
            // A service that answers with an empty list is reported in the "bad" colour.
            bool none = _fetchedModels.Count == 0;
            SetStatus(none ? Lang.Get("settings.models_none") : "", none ? UiKit.Bad : UiKit.Ink,
                rebuild: _tab == Tab.Brain);
        }
        catch (ChatException e)
        {
            // A failure for an old preset, or after the window is gone, is ignored.
            if (generation == _generation && this != null)
            {
                _lmLoaded = null;
                // Only the "lmstudio" preset marks the loaded list as failed; other presets record
                // the failure in _modelsFailedFor.
                _lmFailed = preset.Id == "lmstudio";
                _modelsFailedFor = preset.Id;
                if (_tab == Tab.Brain) SetStatus(BingBongBrain.ErrorText(e), UiKit.Bad, rebuild: true);
                else SetStatus(BingBongBrain.ErrorText(e), UiKit.Bad);
            }
        }
    }

    // For LM Studio, the models loaded right now come first, and the second
    // list is what is loaded; for other services, or when LM Studio does not
    // say, the list stays as it is and the second is null.
    private static async Task<(List<string> shown, List<string> loaded)> LoadedFirst(
        ProviderPreset preset, ChatEndpoint endpoint, List<string> models)
    {
        // Presets other than "lmstudio" keep the list as it is, with no loaded list.
        if (preset.Id != "lmstudio") return (models, null);
        try
        {
            // A ChatException here falls back to the plain list with loaded reported as null.
            List<string> loaded = await ChatClient.LoadedLmStudioModelsAsync(endpoint, default);
            // Matched ignoring case: with models [a, b, c] and loaded [C], byLoaded is [c].
            var byLoaded = models.Where(m => loaded.Contains(m, StringComparer.OrdinalIgnoreCase)).ToList();
            var ordered = new List<string>(byLoaded);
            // Except is a set operation, so the rest follows the loaded ids and repeated names are
            // dropped: the example gives [c, a, b].
            ordered.AddRange(models.Except(byLoaded));
            return (ordered, loaded);
        }
        catch (ChatException) { return (models, null); }
    }

    /// <summary>
    /// Whether the model list should be asked for now: a local service until
    /// it has answered (LM Studio always, since what is loaded changes), an
    /// online one when it lists models, has no fixed list, has not answered
    /// yet and has the key it needs.
    /// </summary>
    private bool NeedsModelList()
    {
        // Read from config each time, so it reflects the preset chosen most recently.
        ProviderPreset preset = BingBongBrain.Preset;
        // A local preset is asked until it has answered once; LM Studio is asked every time, since
        // what is loaded changes.
        if (preset.IsLocal) return _fetchedFor != preset.Id || preset.Id == "lmstudio";
        // Online presets are asked only when they list models, have no typed box and no fixed
        // list, have not answered yet, and either need no key or have one stored.
        return !preset.TypedIn && preset.ListsModels && preset.KnownModels.Length == 0 && _fetchedFor != preset.Id
            && (!preset.NeedsKey || SecretStore.Has(preset.KeyName));
    }

    /// <summary>
    /// A fetched or suggested list of models, or why there is none: that the
    /// key is missing, that the list could not be had, or that it is loading.
    /// </summary>
    private void ModelChoiceRow(ProviderPreset preset)
    {
        // Trimmed, so stray spaces do not make a saved model look different from a listed one.
        string current = Plugin.Model.Value.Trim();
        // A fixed list wins; otherwise the fetched list, with dated snapshots removed, is used
        // only when it belongs to this preset; otherwise the list is empty.
        List<string> models = preset.KnownModels.Length > 0
                              ? preset.KnownModels.ToList()
                              : _fetchedFor == preset.Id && _fetchedModels != null
                                    ? WithoutSnapshots(_fetchedModels) : new List<string>();
        // For a service with routes: a saved model none of them covers is
        // reported rather than listed.
        string unrouted = preset.Routes.Length > 0 && current.Length > 0
                       && preset.BaseUrlFor(current) == null ? current : null;
        // A saved model missing from the list is put first so the selection stays visible, unless
        // it is reported below as not routed.
        if (unrouted == null && current.Length > 0 && !models.Contains(current, StringComparer.OrdinalIgnoreCase))
            models.Insert(0, current);

        // A reason is given only when there is no fixed list and no answer yet: missing key first,
        // then a failed listing, else "loading".
        string why = preset.KnownModels.Length > 0 || _fetchedFor == preset.Id ? null
            : preset.NeedsKey && !SecretStore.Has(preset.KeyName) ? Lang.Get("settings.models_after_key")
            : _modelsFailedFor == preset.Id ? Lang.Get("settings.models_unavailable") : Lang.Get("settings.models_loading");
        // No models and no saved one: the reason stands where the choices would be.
        if (models.Count == 0)
        {
            RectTransform empty = UiKit.Row(_panel, "Model", 12f, TextAnchor.MiddleLeft, Content);
            RowLabel(empty, Lang.Get("settings.model"));
            UiKit.Paragraph(empty, why ?? Lang.Get("settings.models_none"), 22f, UiKit.InkSoft, FieldsWidth);
            return;
        }

        // Up to 12 models are shown as chips; more become a dropdown.
        if (models.Count <= MaxModelButtons)
        {
            // The service's own hint for the model first, then the general one.
            ChipGrid(Lang.Get("settings.model"), models.Select(id => (ModelLabel(id), id)), current, PickModel,
                id => Lang.Find("model_hint." + preset.Id + ":" + id) ?? ModelHint(id), smallLabel: false);
        }
        else
        {
            // Too many for buttons: a dropdown, each line with its short hint.
            DropdownRow(Lang.Get("settings.model"), current.Length > 0 ? ModelLine(preset, current) : Lang.Get("settings.model_pick"),
                models.Select(id => (ModelLine(preset, id), id)).ToList(),
                current, PickModel);
        }
        // With a reason present, the list usually holds only the saved model, so the note explains
        // why nothing else is offered.
        if (why != null) Note(why);

        // A saved model that none of the preset's routes covers is named in a note rather than
        // offered.
        if (unrouted != null) Note(Lang.Get("settings.model_gone", ("model", unrouted)));
    }

    // Models shown as buttons before a list is cut short or becomes a dropdown.
    private const int MaxModelButtons = 12;

    /// <summary>
    /// The hint written for this model, found by its full id or by the name
    /// after the last slash; else the id itself when the label shortens it,
    /// else null.
    /// </summary>
    private static string ModelHint(string id)
    {
        // The full id is looked up first.
        string got = Lang.Find("model_hint." + id);
        if (got == null)
        {
            // Then the name after the last slash; an id without a slash looks up the same key
            // again.
            got = Lang.Find("model_hint." + id.Substring(id.LastIndexOf('/') + 1));
            // With no hint at all, the full id becomes the tooltip only when ModelLabel shortens
            // it: "team/tiny-7b-instruct" gives "team/tiny-7b-instruct", while a bare "tiny-7b"
            // gives null.
            if (got == null) return ModelLabel(id) != id ? id : null;
        }
        return got;
    }

    /// <summary>
    /// The dropdown's line: the id with the last line of its hint after it.
    /// </summary>
    private static string ModelLine(ProviderPreset preset, string id)
    {
        // The same three lookups as ModelHint, with the preset-specific key tried first.
        string hint = Lang.Find("model_hint." + preset.Id + ":" + id)
                      ?? Lang.Find("model_hint." + id)
                      ?? Lang.Find("model_hint." + id.Substring(id.LastIndexOf('/') + 1));
        // Only the hint's last line is used.
        int i = hint?.LastIndexOf('\n') ?? -1;
        // "id · last line" when the hint has more than one line; a one-line hint, or none, leaves
        // the bare id.
        return i > 0 ? id + " · " + hint.Substring(i + 1) : id;
    }

    /// <summary>
    /// Drops dated snapshots (…-2025-01-31, …-20250131) whose undated name is
    /// also in the list.
    /// </summary>
    private static List<string> WithoutSnapshots(List<string> models)
    {
        // Case-insensitive, so the undated name is found whatever its case.
        var names = new HashSet<string>(models, StringComparer.OrdinalIgnoreCase);
        // With [alpha, alpha-2025-01-31, beta-20250101], only alpha-2025-01-31 is dropped;
        // beta-20250101 stays because beta is not in the list.
        return models.Where(id =>
            { Match end = s_snapshot.Match(id); return !end.Success || !names.Contains(id.Substring(0, end.Index)); })
            .ToList();
    }

    /// <summary>
    /// Matches a trailing dash followed by either a dashed date of 4, 2 and 2 digits or 8 digits in
    /// a row.
    /// </summary>
    private static readonly Regex s_snapshot = new Regex(@"-(\d{4}-\d{2}-\d{2}|\d{8})$");

    /// <summary>
    /// The short name for a model: the part after the last slash, without
    /// the instruct, format and quantisation tails. A name that would be
    /// left empty shows the id.
    /// </summary>
    private static string ModelLabel(string id)
    {
        // A name without a slash is kept whole, since LastIndexOf returns -1.
        string name = id.Substring(id.LastIndexOf('/') + 1);
        // The tail pattern repeats, so "team/tiny-7b-instruct-q4_k_m" becomes "tiny-7b".
        name = s_modelTail.Replace(name, "");
        // When stripping leaves nothing, the whole id is shown.
        return name.Length > 0 ? name : id;
    }

    /// <summary>
    /// Each tail starts with one of - _ . @ and must run to the end of the name. The quantisation
    /// form covers q followed by a digit, optionally with _k, _k_m/_s/_l, or _ and a digit, for
    /// example -q8_0.
    /// </summary>
    private static readonly Regex s_modelTail = new Regex(
        @"([-_.@](instruct|it|chat|gguf|mlx|fp16|bf16|q\d(_k(_[msl])?|_\d)?))+$",
        RegexOptions.IgnoreCase);

    /// <summary>
    /// Chat models from what a service listed, without the ones whose names
    /// show they are for something else (transcription, speech, images,
    /// embeddings, moderation and the like). Unknown names are kept.
    /// </summary>
    private static bool IsChatModel(string id)
    {
        // Matched as substrings of the lower-cased id, so "Text-Embed-Small" is dropped and
        // "tiny-7b" is kept.
        string lower = id.ToLowerInvariant();
        return !s_notChatModels.Any(part => lower.Contains(part));
    }

    // Parts of a model name that mark something other than a chat model.
    private static readonly string[] s_notChatModels =
    {
        "embed", "whisper", "tts", "dall-e", "moderation",
        "transcribe", "image", "audio", "realtime", "rerank", "search", "aqa",
        "veo", "imagen", "lyria", "sora",
        "codex",
        "computer-use", "robotics",
        "guard",
        "babbage", "davinci",
        "-live", "orpheus", "playai",
    };

    private async void OnTest()
    {
        ApplyFields();
        // Both an address and a model must be present before anything is sent.
        if (string.IsNullOrWhiteSpace(BingBongBrain.BaseUrl))
        {
            SetStatus(Lang.Get("settings.need_url"), UiKit.Bad);
            return;
        }
        if (string.IsNullOrWhiteSpace(Plugin.Model.Value))
        {
            SetStatus(Lang.Get("settings.need_model"), UiKit.Bad);
            return;
        }

        // Captured without incrementing, so a provider switch during the test drops its result.
        int generation = _generation;
        // The button stays disabled until the finally block, even when the result is dropped.
        if (_testButton != null) _testButton.interactable = false;
        SetStatus(Lang.Get("settings.testing"), UiKit.InkSoft);
        try
        {
            // The endpoint is first adjusted through WithLoadedModel before the test request is
            // sent.
            ChatEndpoint endpoint = await BingBongBrain.WithLoadedModel(BingBongBrain.Endpoint);
            ChatReply reply = await BingBongBrain.TestAsync(endpoint);
            // A stale or orphaned result is discarded; the finally block still runs.
            if (generation != _generation || this == null) return;
            // The reply is cleaned and cut to 160 characters for the status line.
            string text = ReplyCleaner.Clean(reply.Text, 160);
            // Elapsed seconds are shown with one decimal in the invariant culture: 2.345 seconds
            // reads "2.3".
            string result = Lang.Get("settings.test_ok",
                ("seconds", reply.Elapsed.TotalSeconds.ToString("0.0", System.Globalization.CultureInfo.InvariantCulture)),
                ("reply", text));
            // A model that reasons first answers slower than a reply needs.
            if (reply.Reasoned) result += " " + Lang.Get("settings.reasoning_warning");
            // A reply that reasoned first is shown in the accent colour, with the extra warning
            // added above.
            SetStatus(result, reply.Reasoned ? UiKit.Accent : UiKit.Good);
        }
        catch (ChatException e)
        {
            // Service errors are logged with their kind whether or not the result is still
            // current.
            Plugin.Log.LogWarning($"Test of {Plugin.Model.Value.Trim()} at {BingBongBrain.BaseUrl} failed: {e.Kind}: {e.Message}");
            if (generation == _generation && this != null) SetStatus(BingBongBrain.ErrorText(e), UiKit.Bad);
        }
        catch (Exception e)
        {
            // Anything else is logged in full; the status shows only the exception's type name.
            Plugin.Log.LogError($"Test failed: {e}");
            if (generation == _generation && this != null)
                SetStatus(Lang.Get("msg.error.other", ("detail", e.GetType().Name)), UiKit.Bad);
        }
        finally
        {
            // Re-enabled on every path, provided the window still exists.
            if (this != null && _testButton != null) _testButton.interactable = true;
        }
    }

    // Speaks a sample line: through the BingBong being held when there is
    // one, else through a preview source on the same mixer group.
    private async void OnListen()
    {
        // Typed voice settings are saved first, so the sample uses them.
        ApplyFields();
        if (_listenButton != null) _listenButton.interactable = false;
        SetStatus(Lang.Get("voice.preparing"), UiKit.InkSoft);
        try
        {
            // Synthesis uses whatever voice provider is currently configured.
            AudioClip clip = await VoiceService.SpeakAsync(Lang.Get("voice.sample"));
            if (this == null) return;
            // A null clip means synthesis failed; VoiceService.LastError holds the reason.
            if (clip == null)
            {
                SetStatus(Lang.Get("voice.failed", ("error", VoiceService.LastError)), UiKit.Bad);
                return;
            }
            string standIn = VoiceService.LastStandIn != null
                ? " " + Lang.Get("voice.stand_in", ("chosen", Plugin.KieSpeechModel.Value.Trim()), ("used", VoiceService.LastStandIn))
                : "";
            Action_AskBingBong held = Hotkeys.HeldBingBong();
            // If the player is holding a BingBong, the sample is spoken through it instead of the
            // preview source.
            if (held != null)
            {
                BingBongSpeech.For(held).Say(Lang.Get("voice.sample"), clip);
                SetStatus(Lang.Get("voice.playing_bingbong") + standIn, UiKit.Good);
                return;
            }
            // The preview source is created once and reused by later presses.
            if (_preview == null)
            {
                _preview = gameObject.AddComponent<AudioSource>();
                _preview.playOnAwake = false;
                // A spatial blend of 0 makes it a 2D source, heard the same wherever the listener
                // is.
                _preview.spatialBlend = 0f;
            }
            Action_AskBingBong bingBong = BingBongFinder.Find(Guid.Empty);
            // The mixer group is copied from a found BingBong's audio source, so the sample plays
            // through the same mixing; with none found, no group is set.
            _preview.outputAudioMixerGroup = bingBong != null && bingBong.source != null ? bingBong.source.outputAudioMixerGroup : null;
            // Stopped first, so a sample still playing is cut off rather than overlapped.
            _preview.Stop();
            // The preview applies the pitch setting itself.
            _preview.pitch = Plugin.VoicePitch.Value;
            _preview.clip = clip;
            _preview.Play();
            SetStatus(Lang.Get("voice.playing") + standIn, UiKit.Good);
        }
        finally
        {
            if (this != null && _listenButton != null) _listenButton.interactable = true;
        }
    }

    /// <summary>
    /// _tab starts at the default value 0, Brain, so the first opening shows the Brain tab.
    /// </summary>
    private enum Tab
    {
        Brain = 0,
        Voice = 1,
        Listen = 2,
        Behaviour = 3,
        Memory = 4,
    }
}
