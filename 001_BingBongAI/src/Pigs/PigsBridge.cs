using System;
using System.Collections.Generic;
using System.Linq;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Game;
using GuineaPigsAndTreats;
using UnityEngine;

namespace BingBongAI.Pigs;

/// <summary>
/// Talking to the guinea pig mod, and nothing else, lives here.
///
/// This file is the only one that names a GuineaPigsAndTreats type. PigsLink and PigWatcher must not, so that the
/// rest of the mod still loads when the pig mod is not installed.
/// </summary>
internal static class PigsBridge
{
  private const float HearingDistance = 30f;

  public static void Start()
  {
    PigsApi.SetNewsLanguage(Lang.Current);
    PigsApi.News += OnNews;
  }

  // --- what the player's adult sees: the carrier's pigs and every pig nearby -------------------------------------

  public static string Describe(Vector3 origin, Character carrier)
  {
    // A carrier's own pigs are included at any distance; others only within 30 units of origin.
    var pigs = PigsApi.Pigs(Lang.Current).Where(p => (p.Owner != null && p.Owner == carrier)
        || Vector3.Distance(p.Position, origin) < HearingDistance).ToList();
    if (pigs.Count == 0) return null;
    var list = string.Join("; ", pigs.Select(p => Lang.Get("ctx.pig", ("name", p.Name),
        ("owner", ScoutNames.Of(p.Owner)), ("traits", p.Traits), ("doing", Doing(p)))));
    return Lang.Get("ctx.pigs", ("list", list));
  }

  private static string Doing(PigInfo pig)
  {
    var text = pig.Doing switch
    {
      PigDoing.Walking => Lang.Get("pig.doing.walking"),
      PigDoing.Resting => Lang.Get("pig.doing.resting"),
      PigDoing.Sleeping => Lang.Get("pig.doing.sleeping"),
      PigDoing.Riding => Lang.Get("pig.doing.riding"),
      PigDoing.Begging => Lang.Get(pig.WantsTreat ? "pig.doing.begging_treat" : "pig.doing.begging",
          ("who", ScoutNames.Of(pig.BeggingFrom))),
      PigDoing.BeingPetted => Lang.Get("pig.doing.petted"),
      _ => Lang.Get("pig.doing.idle"),
    };
    // Adds the hunger note once a pig has gone 1200 seconds unfed, e.g. 1500 seconds reads as 25
    // minutes.
    if (Unfed(pig) >= HungrySeconds) text += Lang.Get("pig.doing.unfed", ("minutes", Mathf.RoundToInt(Unfed(pig) / 60f)));
    return text;
  }

  // --- telling the nearest Bing Bong what the pigs are up to -----------------------------------------------------
  //
  // Begging and hunger are noticed here from the pigs' state and said by the nearest Bing Bong.

  private const float BegSeconds = 6f;
  private const float HungrySeconds = 1200f; // twenty minutes

  private static readonly Dictionary<string, float> s_begSince = new();
  private static readonly HashSet<string> s_begTold = new();
  // At most once per twenty minutes for each pig.
  private static readonly Dictionary<string, float> s_hungerToldAt = new();
  private static float s_nextHungerCheck;
  private const float HungryCheckSeconds = 120f;

  /// <summary>
  /// A pig never fed counts from when it was summoned.
  /// </summary>
  private static float Unfed(PigInfo pig) => pig.SecondsSinceFed ?? pig.SecondsSinceSummoned;
  /// <summary>
  /// The owner's instance id is part of the key so same-keyed pigs of different owners are tracked
  /// apart; no owner uses 0.
  /// </summary>
  private static string Key(PigInfo pig) => pig.Key + "@" + (pig.Owner != null ? pig.Owner.GetInstanceID() : 0);

  /// <summary>Called about once per second by PigWatcher.</summary>
  public static void Tick()
  {
    PigsApi.SetNewsLanguage(Lang.Current);
    var now = Time.time;
    var pigs = PigsApi.Pigs(Lang.Current);
    var begging = new HashSet<string>();
    foreach (var pig in pigs.Where(p => p.Doing == PigDoing.Begging && p.BeggingFrom != null))
    {
      var key = Key(pig);
      begging.Add(key);
      if (!s_begSince.TryGetValue(key, out var since)) s_begSince[key] = since = now;
      // A pig must beg for 6 seconds before it is told, and it is told once per begging spell.
      if (now - since < BegSeconds || s_begTold.Contains(key)) continue;
      // Marked told before looking for a speaker, so a beg with no Bing Bong nearby is not told
      // later either.
      s_begTold.Add(key);
      var speaker = Speaker(pig.Position, pig.Owner);
      if (speaker == null) continue;
      var said = Lang.Get(pig.WantsTreat ? "pig.news.begging_treat" : "pig.news.begging",
          ("name", pig.Name), ("who", ScoutNames.Of(pig.BeggingFrom)));
      Reactions.TryPigRemark(0.6f, speaker.Id, said);
    }
    // A pig that stopped begging is forgotten, so a new spell starts its 6 seconds again.
    foreach (var gone in s_begSince.Keys.Where(k => !begging.Contains(k)).ToList())
    {
      s_begSince.Remove(gone);
      s_begTold.Remove(gone);
    }
    if (now < s_nextHungerCheck) return;
    // Hunger is looked at only every 120 seconds.
    s_nextHungerCheck = now + HungryCheckSeconds;
    // Twenty minutes unfed, but not while the pig sleeps.
    foreach (var pig in pigs.Where(p => Unfed(p) >= HungrySeconds && p.Doing != PigDoing.Sleeping))
    {
      var key = Key(pig);
      // The same pig is not told hungry again within 1200 seconds.
      if (s_hungerToldAt.TryGetValue(key, out var at) && now - at < HungrySeconds) continue;
      var speaker = Speaker(pig.Position, pig.Owner);
      if (speaker == null) continue;
      var said = Lang.Get("pig.news.unfed", ("name", pig.Name), ("minutes", Mathf.RoundToInt(Unfed(pig) / 60f)));
      // At most one hunger remark per check; a refused remark leaves the pig unmarked so it can be
      // tried at the next check.
      if (!Reactions.TryPigRemark(0.25f, speaker.Id, said)) break;
      s_hungerToldAt[key] = now;
      break;
    }
  }

  // --- what the mod just did -------------------------------------------------------------------------------------

  private static void OnNews(PigNews news)
  {
    // News can arrive after the readings were switched off, so it is dropped here.
    if (!PigsLink.Active) return;
    var pig = news.Pig;
    var speaker = Speaker(pig.Position, pig.Owner);
    if (speaker == null) return;
    var name = pig.Name;
    var by = news.By != null ? ScoutNames.Of(news.By) : "?";
    var food = string.IsNullOrWhiteSpace(news.Food) ? "" : Lang.Get("pig.news.food", ("food", news.Food));
    var (weight, text) = news.What switch
    {
      PigHappening.Summoned => (0.5f, Lang.Get("pig.news.summoned", ("name", name), ("owner", ScoutNames.Of(pig.Owner)))),
      PigHappening.Ate => (0.25f, Lang.Get("pig.news.ate", ("name", name), ("by", by), ("food", food))),
      PigHappening.AteFavourite => (0.4f, Lang.Get("pig.news.ate_favourite", ("name", name), ("by", by), ("food", food))),
      PigHappening.Refused => (0.4f, Lang.Get("pig.news.refused", ("name", name), ("by", by), ("food", food),
        ("why", Reason(news.Reason)))),
      PigHappening.Petted => (0.15f, Lang.Get("pig.news.petted", ("name", name), ("by", by))),
      PigHappening.HadEnough => (0.3f, Lang.Get("pig.news.had_enough", ("name", name), ("by", by))),
      PigHappening.Nipped => (0.6f, Lang.Get("pig.news.nipped", ("name", name), ("by", by))),
      PigHappening.Argument => (0.6f, Lang.Get("pig.news.argument", ("name", name), ("other", news.Other?.Name ?? "?"))),
      PigHappening.Snuggle => (0.5f, Lang.Get("pig.news.snuggle", ("name", name), ("other", news.Other?.Name ?? "?"))),
      _ => (0f, ""),
    };
    // Happenings not listed get weight 0 and are never said.
    if (weight > 0f) Reactions.TryPigRemark(weight, speaker.Id, text);
  }

  private static string Reason(string reason)
  {
    if (string.IsNullOrEmpty(reason)) return "";
    var translated = Lang.Find("pig.why." + reason);
    // An unknown reason gives no text rather than an untranslated key.
    return translated == null ? "" : Lang.Get("pig.news.why", ("why", translated));
  }

  /// <summary>The Bing Bong that hears a pig's news: the nearest one within hearing distance.</summary>
  private static BingBongPlace Speaker(Vector3 pigPosition, Character pigOwner)
  {
    var place = BingBongPlace.All().Where(p => Vector3.Distance(p.Position, pigPosition) < HearingDistance)
        .OrderBy(p => Vector3.Distance(p.Position, pigPosition)).FirstOrDefault();
    if (place == null) return null;
    // Only the side that decides remarks speaks; otherwise two of them would say every happening a second apart.
    if (!Net.Brain.DecidesRemarks) return null;
    return place;
  }
}
