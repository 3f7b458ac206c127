using System;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace BingBongAI.UI;

/// <summary>
/// The box to type a question to one Bing Bong in: Enter or Ask sends it to him, Escape or Close
/// lets it go.
/// </summary>
internal sealed class AskWindow : MenuWindow
{
    /// <summary>True only while the window exists and is open.</summary>
    public static bool IsOpen => s_instance != null && s_instance.isOpen;
    public override bool openOnStart => false;
    public override bool closeOnPause => true;
    public override bool closeOnUICancel => true;
    public override bool blocksPlayerInput => true;
    public override bool showCursorWhileOpen => true;
    public override Selectable objectToSelectOnOpen => _question;

    private const float Width = 900f;
    private const float Content = Width - 64f;
    private const float ButtonWidth = 180f;

    private static AskWindow s_instance;
    private RectTransform _root;
    private RectTransform _frame;
    private TMP_InputField _question;
    /// <summary>The Bing Bong the question goes to, by his network id.</summary>
    private Guid _bingBong;

    /// <summary>Creates the window the first time it is needed, on its own canvas, and opens it for that Bing Bong.</summary>
    public static void Open(Guid bingBong)
    {
        if (s_instance == null)
        {
            var canvas = UiKit.CreateCanvas("BingBongAsk", 610);
            s_instance = canvas.gameObject.AddComponent<AskWindow>();
            s_instance._root = (RectTransform)canvas.transform;
        }
        s_instance._bingBong = bingBong;
        if (!s_instance.isOpen) s_instance.Open();
    }

    public override void OnOpen()
    {
        if (_frame != null) Destroy(_frame.gameObject);
        _frame = UiKit.CentredPanel(_root, Width);
        UiKit.Text(_frame, Lang.Get("ask.title"), 34f, UiKit.Ink, TextAlignmentOptions.Left);
        RectTransform row = UiKit.Row(_frame, "Question", 12f, TextAnchor.MiddleLeft, Content);
        _question = UiKit.InputField(row, Lang.Get("ask.placeholder"), Content - 2f * (ButtonWidth + 12f));
        // Enter sends; leaving the field without it does not.
        _question.onSubmit.AddListener(Send);
        UiKit.Button(row, Lang.Get("ask.send"), ButtonWidth, () => Send(_question.text), out _);
        UiKit.Button(row, Lang.Get("settings.close"), ButtonWidth, Close, out _);
        UiKit.ApplyGameFont(gameObject);
        UIInputHandler.SetSelectedObject(_question.gameObject);
    }

    public override void OnClose()
    {
        if (_frame != null) Destroy(_frame.gameObject);
        _frame = null;
        _question = null;
    }

    private void Send(string text)
    {
        Close();
        if (string.IsNullOrWhiteSpace(text)) return;
        // Looked up again, since he may have moved while the question was typed.
        BingBongPlace place = BingBongPlace.Find(_bingBong);
        if (place == null)
        {
            Messages.Show(Lang.Get("msg.listen_gone"));
            return;
        }
        // The squish plays only when a question is really accepted, with the toy held and the
        // brain idle.
        if (!BingBongBrain.Busy && place.Instance != null && place.Spot == BingBongSpot.Hand)
            AskPatch.Squish(place.Instance);
        BingBongBrain.Ask(place, text);
    }
}
