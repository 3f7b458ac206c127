using HarmonyLib;
using Photon.Pun;

namespace BingBongAI.BingBong;

/// <summary>
/// Bing Bong "talks" when you use it; with the AI on, it thinks instead, and then speaks.
/// </summary>
[HarmonyPatch(typeof(Action_AskBingBong), nameof(Action_AskBingBong.RunAction))]
internal static class AskPatch
{
    private static bool s_hintShown;

    /// <summary>
    /// Returning false skips the game's own RunAction; true lets the canned line play.
    /// </summary>
    private static bool Prefix(Action_AskBingBong __instance)
    {
        if (!Plugin.AiEnabled.Value)
            return true; // vanilla behaviour

        // A scout asks the host.
        if (Net.Brain.Remote)
        {
            // The squish plays at once even when no new question goes out, so the press is never
            // silent.
            Squish(__instance);
            // While a question to the host is still unanswered, further presses only squish.
            if (!Net.BrainNet.HasPending) // one question at a time
                Brain.BingBongBrain.Squeeze(__instance);
            return false;
        }

        if (!Brain.BingBongBrain.IsConfigured)
        {
            // Shown once per run, not on every press.
            if (!s_hintShown)
            {
                s_hintShown = true;
                UI.Messages.Show(Lang.Get("msg.not_configured", ("key", Plugin.SettingsKey.Value.ToUpperInvariant())));
            }
            return true; // not configured: vanilla behaviour
        }

        Squish(__instance);
        // A press during a reply in progress squishes but starts no second one.
        if (!Brain.BingBongBrain.Busy)
            Brain.BingBongBrain.Squeeze(__instance);
        return false; // No "POP!!" — Bing Bong talks when it is ready
    }

    /// <summary>So that someone standing nearby can see that it spoke.</summary>
    public static void Squish(Action_AskBingBong bingBong)
    {
        // Without a holder the RPC is not sent, so a Bing Bong lying on the ground is not
        // squished.
        var item = bingBong.item;
        if (item != null && item.photonView != null && item.holderCharacter != null)
            item.photonView.RPC("Ask", RpcTarget.All, 0, true);
    }
}
