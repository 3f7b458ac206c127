// Stand-in for the game's interface and settings (Assembly-CSharp, global namespace): menu windows
// (MenuWindow, UIInputHandler), the GUI manager with its badges, the game's localisation (LocalizedText) and
// its settings (GameHandler, SettingsHandler, MicrophoneSetting). Plain state; only the members BingBongAI
// calls, plus LocalizedText.SetText for the host to fill the game's text table.
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

/// <summary>
/// A window of the game's menus: Open shows it (freeing the cursor) and Close hides it (locking the cursor for play
/// again); Escape closes it when it allows.
/// </summary>
public abstract class MenuWindow : MonoBehaviour
{
    public bool isOpen { get; private set; }
    public abstract bool openOnStart { get; }
    public abstract bool closeOnPause { get; }
    public abstract bool closeOnUICancel { get; }
    public abstract bool blocksPlayerInput { get; }
    public abstract bool showCursorWhileOpen { get; }
    public abstract Selectable objectToSelectOnOpen { get; }

    protected virtual void Start()
    {
        if (openOnStart && !isOpen) Open();
    }

    protected virtual void Update()
    {
        if (isOpen && closeOnUICancel && Keyboard.current[Key.Escape].wasPressedThisFrame) Close();
    }

    public void Open()
    {
        if (isOpen) return;
        isOpen = true;
        gameObject.SetActive(true);
        if (showCursorWhileOpen) Cursor.lockState = CursorLockMode.None;
        OnOpen();
        if (objectToSelectOnOpen != null) UIInputHandler.SetSelectedObject(objectToSelectOnOpen.gameObject);
    }

    public void Close()
    {
        if (!isOpen) return;
        isOpen = false;
        OnClose();
        if (showCursorWhileOpen) Cursor.lockState = CursorLockMode.Locked;
        gameObject.SetActive(false);
    }

    public virtual void OnOpen() { }

    public virtual void OnClose() { }
}

public static class UIInputHandler
{
    /// <summary>The object the keyboard and gamepad act on in the menus.</summary>
    public static GameObject SelectedObject { get; private set; }

    public static void SetSelectedObject(GameObject selected) => SelectedObject = selected;
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public BadgeManager mainBadgeManager = new BadgeManager();
    public TMPro.TextMeshProUGUI interactPromptText;

    /// <summary>A menu window is open that takes the player's input.</summary>
    public bool windowBlockingInput => FindObjectsByType<MenuWindow>(FindObjectsSortMode.None).Any(w => w.isOpen && w.blocksPlayerInput);

    private void Awake() => instance = this;
}

public class BadgeManager
{
    public BadgeData[] badgeData = Array.Empty<BadgeData>();
}

/// <summary>A badge; its name and how it is earned are the game's texts NAME_/DESC_ + displayName in upper case.</summary>
public class BadgeData : ScriptableObject
{
    public bool secret;
    public string displayName = "";
}

/// <summary>The game's texts in its languages; a text it lacks reads "LOC: " and its id.</summary>
public class LocalizedText
{
    public enum Language { English, French, Italian, German, SpanishSp, SpanishLa, PortBr, Russian, Ukrainian, Chinese, ChineseTrad, Japanese, Korean, Polish, Turkish }

    public static Language CURRENT_LANGUAGE = Language.English;

    private static readonly Dictionary<(string, Language), string> s_table = new Dictionary<(string, Language), string>();

    public static string GetText(string id) => GetText(id, CURRENT_LANGUAGE);

    public static string GetText(string id, Language language) =>
        s_table.TryGetValue((id, language), out string text) ? text : "LOC: " + id;

    /// <summary>Host entry: the game's text for an id in a language.</summary>
    public static void SetText(string id, Language language, string text) => s_table[(id, language)] = text;
}

public class GameHandler
{
    public static GameHandler Instance { get; } = new GameHandler();

    public SettingsHandler SettingsHandler { get; } = new SettingsHandler();
}

/// <summary>The game's settings, one of each kind.</summary>
public class SettingsHandler
{
    private readonly List<Setting> _settings = new List<Setting>();

    public T GetSetting<T>() where T : Setting, new()
    {
        var setting = _settings.OfType<T>().FirstOrDefault();
        if (setting == null) _settings.Add(setting = new T());
        return setting;
    }
}

public abstract class Setting { }

/// <summary>The microphone chosen in the game's settings; an empty id is the system's default.</summary>
public class MicrophoneSetting : Setting
{
    public struct MicrophoneInfo
    {
        public string id;
    }

    public MicrophoneInfo Value;
}
