using System.Collections.Generic;
using BingBongAI.Brain;
using BingBongAI.Game;
using BingBongAI.UI;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace BingBongAI.Net;

using Player = Photon.Realtime.Player;

/// <summary>
/// Who writes Bing Bong's lines for the lobby.
///
/// It has to be one person. The host holds the job when they're a candidate; otherwise it goes
/// to the candidate with the lowest player number. Every modded player publishes their settings
/// as custom properties, and since those are only delivered once a join has finished, the
/// holder is read fresh every time rather than tracked from events.
/// </summary>
internal static class Brain
{
    // ---- the lobby protocol ---------------------------------------------------------------

    /// <summary>Distinguishes a player who runs the mod from one who doesn't.</summary>
    const string VersionKey = "bbai.v";

    /// <summary>The protocol version this build publishes and understands.</summary>
    public const int Protocol = 1;
    const string CandidateKey = "bbai.brain";
    const string GenderKey = "bbai.g";
    const string CallKey = "bbai.call";
    const string NameKey = "bbai.name";

    /// <summary>The published mod version, so a mismatch among players can be noticed.</summary>
    const string BuildKey = "bbai.build";

    /// <summary>
    /// The build assumed for a modded player who doesn't publish one.
    /// </summary>
    const string FirstBuild = "0.1.0";

    /// <summary>
    /// Null means nothing has been published in this room yet, so the first tick always publishes.
    /// </summary>
    static bool? s_announced;
    static string s_announcedGender;
    static string s_announcedCall;

    static readonly HashSet<string> s_buildsTold = [];

    /// <summary>
    /// -1 means the brain hasn't been looked at in this room yet.
    /// </summary>
    static int s_lastBrainActor = -1;

    public static bool InRoom => PhotonNetwork.InRoom && PhotonNetwork.CurrentRoom != null;

    /// <summary>
    /// The host when they're a candidate, otherwise the candidate with the lowest actor number.
    /// </summary>
    public static Player Current
    {
        get {
            if (!InRoom) {
                return null;
            }
            Player best = null;
            foreach (Player candidate in PhotonNetwork.PlayerList) {
                // A player counts only with this protocol and an explicit true, so unmodded
                // players and those who turned sharing off are never chosen.
                if (candidate is null || !IsCandidate(candidate))
                    continue;
                // The master client wins outright, even when a candidate with a lower actor number
                // was already seen.
                if (candidate.IsMasterClient) {
                    return candidate;
                }
                if (best is null || candidate.ActorNumber < best.ActorNumber) {
                    best = candidate;
                }
            }
            return best;
        }
    }

    /// <summary>Is the remark brain somebody else in this lobby?</summary>
    public static bool Remote => Current is Player { IsLocal: false };

    /// <summary>Is this game deciding Bing Bong's remarks for the lobby?</summary>
    public static bool ForRoom => Current is { IsLocal: true };

    /// <summary>
    /// Is this game deciding Bing Bong's remarks, for the lobby or, with nobody in the lobby
    /// holding the job, on its own?
    /// </summary>
    public static bool DecidesRemarks => ForRoom || (Current is null && BingBongBrain.IsActive);

    /// <summary>Does this player run a build of the mod that speaks this protocol?</summary>
    public static bool HasMod(Player player) => Version(player) is Protocol;

    /// <summary>
    /// Counts modded players other than this one; zero outside a room.
    /// </summary>
    public static int ModdedOthers()
    {
        if (!InRoom) {
            return 0;
        }
        int moddedPlayers = 0;
        foreach (Player candidate in PhotonNetwork.PlayerList) {
            if (candidate is not null && !candidate.IsLocal && HasMod(candidate)) {
                moddedPlayers++;
            }
        }
        return moddedPlayers;
    }

    /// <summary>
    /// The scout's name when the player has a character, otherwise their nickname.
    /// </summary>
    public static string NameOf(Player player)
    {
        // With no character, for example before spawning, the Photon nickname is used.
        Character character = PlayerHandler.GetPlayerCharacter(player);
        return character != null ? ScoutNames.Of(character) : player.NickName;
    }

    // ---- elected once, agreed everywhere ---------------------------------------------------

    /// <summary>
    /// Publishes this game's settings when they change, and tells the player when the lobby's
    /// brain changes.
    /// </summary>
    public static void Tick()
    {
        if (!InRoom) {
            // Leaving the room forgets everything published and told, so the next room gets a
            // fresh publish, a fresh first look and fresh build notices.
            s_announced = null;
            s_announcedGender = null;
            s_announcedCall = null;
            s_lastBrainActor = -1;
            s_buildsTold.Clear();
            return;
        }

        Player local = PhotonNetwork.LocalPlayer;

        // Only a game with its own brain running and sharing switched on offers to hold the job.
        bool candidate = BingBongBrain.IsActive && Plugin.ShareAi.Value;
        string gender = LocalGender;
        CallPrefs? callPrefs = LocalCall;
        string flags = callPrefs?.Flags ?? "";
        string nick = callPrefs is { ByName: true }
            ? callPrefs.Value.Name
            : "";
        // Flags and nickname are joined so one comparison catches a change in either; with flags
        // "n" and name "Sam" this is "n|Sam".
        string call = flags + "|" + nick;
        // The cached values only cover what this game last sent; the version and build checks
        // re-read the published properties, so a lost or overwritten publish is sent again on a
        // later tick.
        if (s_announced != candidate || s_announcedGender != gender || s_announcedCall != call
                || Version(local) != Protocol || PublishedBuild(local) != Plugin.Version) {
            local.SetCustomProperties(new ExitGames.Client.Photon.Hashtable {
                [VersionKey] = Protocol,
                [CandidateKey] = candidate,
                [GenderKey] = gender,
                [CallKey] = flags,
                [NameKey] = nick,
                [BuildKey] = Plugin.Version
            });
            s_announced = candidate;
            s_announcedGender = gender;
            s_announcedCall = call;
        }

        TellAboutBuilds();

        Player brain = Current;
        // Zero stands for "no brain", which stays distinct from the -1 that marks "not looked
        // yet", so the first look always logs.
        int actor = brain?.ActorNumber ?? 0;
        if (actor == s_lastBrainActor) {
            return;
        }
        bool firstLook = s_lastBrainActor == -1;
        s_lastBrainActor = actor;
        Plugin.Log.LogInfo($"Bing Bong's brain in this lobby: {(brain is not null ? $"{brain.NickName} (actor {actor}{(brain.IsLocal ? ", this game" : "")})" : "none")}.");

        /* Losing the brain is only worth a line when there was one before; on the first
         * look in a lobby without one, it says nothing. */
        if (brain is null) {
            if (!firstLook) {
                Messages.Show(Lang.Get("msg.brain_none"));
            }
            return;
        }

        if (!brain.IsLocal) {
            Messages.Show(Lang.Get("msg.brain_other", ("who", NameOf(brain))));
            return;
        }

        // The "this game decides" notice is skipped when nobody else is modded, since no other
        // player's remarks depend on it.
        if (ModdedOthers() > 0) {
            Messages.Show(Lang.Get("msg.brain_me_lobby"));
        }
    }

    /// <summary>How Bing Bong refers to this scout: "" when they haven't said.</summary>
    public static string LocalGender => Plugin.AddressMeAs.Value.Trim().ToLowerInvariant() switch {
        "he" => "m",
        "she" => "f",
        _ => ""
    };

    /// <summary>The gender a scout asked to be called by, from their published settings.</summary>
    public static string GenderOf(Character scout)
    {
        // A remote scout with no owner, no properties or a non-string value falls through to null.
        string shared = (scout.IsLocal
            ? LocalGender
            : (scout.photonView != null ? scout.photonView.Owner : null) is Player player
                && player.CustomProperties != null
                && player.CustomProperties.TryGetValue(GenderKey, out object published) ? published as string : null);
        // Anything but "m" or "f", including the empty value for "unsaid", becomes null.
        return shared is "m" or "f" ? shared : null;
    }

    /// <summary>How this scout asked to be called: by name or not, and what name.</summary>
    public static CallPrefs? LocalCall => CallPrefs.Parse(Plugin.CallMeBy.Value, Plugin.MyName.Value);

    /// <summary>How a scout asked to be called, from their published settings.</summary>
    public static CallPrefs? CallOf(Character scout)
    {
        if (scout.IsLocal) {
            return LocalCall;
        }
        // Settings from a player not on this protocol are ignored rather than parsed.
        if ((scout.photonView != null ? scout.photonView.Owner : null) is not Player player || player.CustomProperties is null || !HasMod(player)) {
            return null;
        }
        // A missing or non-string value reads as empty, so Parse always receives strings.
        string flags = player.CustomProperties.TryGetValue(CallKey, out object published) ? published as string ?? "" : "";
        string nick = player.CustomProperties.TryGetValue(NameKey, out object publishedName) ? publishedName as string ?? "" : "";
        return CallPrefs.Parse(flags, nick);
    }

    /// <summary>
    /// The build a scout's mod reported; players who didn't say are counted as the
    /// first release.
    /// </summary>
    public static string BuildOf(Player player) => PublishedBuild(player) ?? FirstBuild;

    /// <summary>
    /// Which build is newer, comparing them as versions.
    /// </summary>
    /// <returns>Negative when a is older, positive when newer, and zero when the same or unreadable.</returns>
    public static int CompareBuilds(string a, string b)
    {
        // Either side unreadable gives zero, not an order.
        if (!System.Version.TryParse(a, out var versionA) || !System.Version.TryParse(b, out var versionB)) {
            return 0;
        }
        return versionA.CompareTo(versionB);
    }

    /// <summary>The modded players whose build isn't this one.</summary>
    public static IEnumerable<Player> OtherBuilds()
    {
        if (!InRoom) {
            yield break;
        }
        foreach (Player other in PhotonNetwork.PlayerList) {
            if (other is not null && !other.IsLocal && HasMod(other)
                    && CompareBuilds(BuildOf(other), Plugin.Version) is not 0) {
                yield return other;
            }
        }
    }

    /// <summary>Tells this player, once for each, about modded players on another build.</summary>
    static void TellAboutBuilds()
    {
        foreach (Player other in OtherBuilds()) {
            string build = BuildOf(other);
            // The key holds actor and build together, so each player is reported once per build,
            // and again if they rejoin on a different one.
            if (s_buildsTold.Add($"{other.ActorNumber}|{build}")) {
                Plugin.Log.LogInfo($"{other.NickName} has Bing Bong AI {build}, this game has {Plugin.Version}.");
                BingBongAI.UI.Messages.Show(Lang.Get(CompareBuilds(build, Plugin.Version) < 0 ? "msg.mod_older" : "msg.mod_newer",
                    ("who", other.NickName), ("theirs", build), ("mine", Plugin.Version)));
            }
        }
    }

    // ---- reading someone else's settings ---------------------------------------------------

    static string PublishedBuild(Player player) => player.CustomProperties is not null && player.CustomProperties.TryGetValue(BuildKey, out object value)
                                                   && value is string { Length: > 0 } build ? build : null;

    static bool IsCandidate(Player player) => player.CustomProperties is not null && HasMod(player)
                                              && player.CustomProperties.TryGetValue(CandidateKey, out object value)
                                              && value is bool candidate && candidate;

    /// <summary>
    /// A missing or non-int value reads as 0, which never equals Protocol.
    /// </summary>
    static int Version(Player player) => player.CustomProperties is not null
                                         && player.CustomProperties.TryGetValue(VersionKey, out object version)
                                         && version is int number
        ? number
        : 0;
}

internal sealed record Guest(int Actor, int Request, string Heard);
