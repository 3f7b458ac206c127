using Photon.Pun;
using UnityEngine;

namespace BingBongAI.UI;

/// <summary>Shows <see cref="Support"/>'s message once a while: a few lines after the first time the mod is used, and then
/// again a week later. Never over a settings window, an ask window, or a conversation, and not while the player is on the way.</summary>
internal sealed class SupportWatcher : MonoBehaviour
{
    private const float PollSeconds = 2f;
    private const float SettleSeconds = 8f;

    private float _nextPoll;
    private float _inAirportSince = -1f;

    private void Update()
    {
        if (Time.unscaledTime < _nextPoll)
            return;
        // Unscaled time, so a paused or slowed game still polls every two seconds.
        _nextPoll = Time.unscaledTime + PollSeconds;

        // Somewhere else is no use for a message there: wait until the player is back in the airport, and for a moment after.
        bool in_airport = Character.localCharacter != null && Zorro.Core.Singleton<MapHandler>.Instance == null;
        if (!in_airport)
        {
            // Leaving resets the timer, so every return to the airport waits the full settle time
            // again.
            _inAirportSince = -1f;
            return;
        }
        if (_inAirportSince < 0f)
            _inAirportSince = Time.unscaledTime;
        // Eight seconds in the airport before the message may appear, and only when nothing else
        // holds the screen.
        if (Time.unscaledTime - _inAirportSince < SettleSeconds || !Free())
            return;

        int which = Support.Due();
        if (which == 0)
            return;

        SettingsWindow.ShowSupport(which == 2);
        // Marked after showing, so a show that throws is not counted.
        Support.MarkShown();
    }

    private static bool Free()
        => Cursor.lockState == CursorLockMode.Locked
           && !SettingsWindow.IsOpen
           && !AskWindow.IsOpen
           && (GUIManager.instance == null || !GUIManager.instance.windowBlockingInput);
}
