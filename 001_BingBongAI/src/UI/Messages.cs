using TMPro;
using UnityEngine;

namespace BingBongAI.UI;

/// <summary>
/// Short notices for the local player, low on the screen: one at a time, each for a few seconds,
/// and in the log as well.
/// </summary>
internal sealed class Messages : MonoBehaviour
{
    private const float ShowSeconds = 6f;

    private static Messages s_instance;
    private TextMeshProUGUI _text;
    private float _hideAt;

    /// <summary>A newer notice replaces the one on screen and starts its time afresh.</summary>
    public static void Show(string text)
    {
        Plugin.Log.LogInfo("Message: " + text);
        if (s_instance == null)
        {
            // Above the settings window, so an error from a test there is seen.
            var canvas = UiKit.CreateCanvas("BingBongMessages", 640);
            s_instance = canvas.gameObject.AddComponent<Messages>();
            s_instance._text = UiKit.Paragraph(canvas.transform, "", 30f, Color.white, 1200f);
            RectTransform rect = s_instance._text.rectTransform;
            rect.anchorMin = rect.anchorMax = new Vector2(0.5f, 0.2f);
            rect.sizeDelta = new Vector2(1200f, 160f);
            s_instance._text.alignment = TextAlignmentOptions.Center;
        }
        s_instance._text.text = text;
        s_instance._text.gameObject.SetActive(true);
        // Unscaled time, so a notice shown while the game is paused still goes away.
        s_instance._hideAt = Time.unscaledTime + ShowSeconds;
    }

    private void Update()
    {
        if (_text.gameObject.activeSelf && Time.unscaledTime >= _hideAt)
            _text.gameObject.SetActive(false);
    }
}
