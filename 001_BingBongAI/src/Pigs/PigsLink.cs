using System;
using BepInEx.Bootstrap;
using UnityEngine;

namespace BingBongAI.Pigs;

/// <summary>
/// Finding the guinea pig mod, and asking it things when it is here.
///
/// Every call into the pig mod goes through Safely, so a failure there only turns the pig readings off.
/// </summary>
internal static class PigsLink
{
  public const string PigModId = "GalteTo.GuineaPigsAndTreats";

  private static bool s_usable; // the pig mod is here and its service answers

  public static bool Installed => s_usable;
  /// <summary>
  /// Both the mod being usable and the player's setting are needed.
  /// </summary>
  public static bool Active => s_usable && Plugin.GuineaPigs.Value;

  public static void Init()
  {
    // Checked before touching PigsBridge, whose pig mod types would fail to load when the mod is
    // absent.
    if (!Chainloader.PluginInfos.ContainsKey(PigModId))
    {
      Plugin.Verbose("Guinea pig mod not installed: Bing Bong does not look for pigs.");
      return;
    }
    try
    {
      PigsBridge.Start();
      // Set only after subscribing succeeded, so a failing Start leaves everything off.
      s_usable = true;
      Plugin.Log.LogInfo("Guinea pig mod found: Bing Bong notices the pigs.");
    }
    catch (Exception e)
    {
      Plugin.Log.LogWarning("The guinea pig mod is too old for Bing Bong to see the pigs (" + e.GetType().Name +
          "). Update it.");
    }
  }

  /// <summary>What the player's adult may read about the pigs, or null when there are none in sight.</summary>
  public static string Describe(Vector3 origin, Character carrier)
  {
    if (!Active) return null;
    return Safely(() => PigsBridge.Describe(origin, carrier));
  }

  public static void Tick()
  {
    if (!Active) return;
    Safely(() => { PigsBridge.Tick(); return null; });
  }

  /// <summary>The pig mod's service is the part that can fall behind the game; nothing it says may take this mod with it.</summary>
  private static string Safely(Func<string> call)
  {
    try { return call(); }
    catch (Exception e)
    {
      // One failure turns the pig readings off for the rest of the session; nothing sets this back
      // to true.
      s_usable = false;
      Plugin.Log.LogError("Bing Bong stopped looking at the guinea pigs: " + e);
      return null;
    }
  }
}
