using System;
using BingBongAI.Brain;

namespace BingBongAI.BingBong;

/// <summary>
/// Finds the Bing Bong a given thing happens to — by its id, not by where it stands.
/// </summary>
internal static class BingBongFinder
{
    /// <summary>the one with that id; with no id, any of them; else none at all</summary>
    public static Action_AskBingBong? Find(Guid id)
    {
        // The first one met is kept as the fallback for an empty id.
        Action_AskBingBong? other = null;
        foreach (var candidate in UnityEngine.Object.FindObjectsByType<Action_AskBingBong>(UnityEngine.FindObjectsSortMode.None))
        {
            if (JournalPatches.IdOf(candidate.item) == id)
                return candidate;
            other ??= candidate;
        }
        // A real id that matches nothing yields null rather than some other Bing Bong.
        return id == Guid.Empty ? other : null;
    }
}
