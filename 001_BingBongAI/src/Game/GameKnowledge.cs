/*
 * Builds a small searchable set of game knowledge entries from the game's loaded data, and hands
 * back only the entries that match a request line. Item effects come from each item's action
 * components. Those same items also feed the per-condition helper lists and the berry and mushroom
 * safety entries. Badges come from the game's badge data and localized text, and fixed topics come
 * from the mod's language strings. For() fetches the cached index through Index(), which rebuilds
 * it whenever the mod language or the game language changes, then asks it for up to max matching
 * entries.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Peak.Afflictions;
using UnityEngine;
using Zorro.Core;

namespace BingBongAI.Game;

internal static class GameKnowledge
{
    /// <summary>
    /// Each topic name is looked up as "know.topic.&lt;name&gt;" for its text and
    /// "know.keys.&lt;name&gt;" for its search words; a topic with no text in the current language
    /// is skipped.
    /// </summary>
    private static readonly string[] s_topics =
    {
        "stamina", "passed_out", "revive", "campfire", "night", "heat", "cooking", "weight", "climbing",
        "luggage", "route", "creatures", "scoutmaster", "capybara", "ascents"
    };

    // The conditions that get their own entry, each with the items that help against it.
    private static readonly CharacterAfflictions.STATUSTYPE[] s_states =
    {
        CharacterAfflictions.STATUSTYPE.Injury,
        CharacterAfflictions.STATUSTYPE.Hunger,
        CharacterAfflictions.STATUSTYPE.Cold,
        CharacterAfflictions.STATUSTYPE.Poison,
        CharacterAfflictions.STATUSTYPE.Hot,
        CharacterAfflictions.STATUSTYPE.Drowsy,
        CharacterAfflictions.STATUSTYPE.Curse,
        CharacterAfflictions.STATUSTYPE.Spores,
        CharacterAfflictions.STATUSTYPE.Thorns
    };

    /// <summary>
    /// Holds the cached index shared by every call to For. It stays null until the first build.
    /// </summary>
    private static KnowledgeIndex? s_index;
    /// <summary>
    /// Holds the language pair the cached index was built for. A mismatch with the current pair
    /// forces a rebuild, even after a failed build.
    /// </summary>
    private static string s_builtFor = "";

    // The knowledge the asker needs, and nothing more.
    public static string? For(string line, int max = 3)
    {
        KnowledgeIndex? index = Index();
        if (index is null) return null;
        // The index returns at most max entries. With no match, null is returned so the caller
        // adds no knowledge block at all.
        List<KnowledgeEntry> found = index.Find(line, max);
        if (found.Count == 0) return null;

        Plugin.Verbose("Game knowledge for the request: " + string.Join(", ", found.Select(e => e.Title)));
        // The result is a localized heading line followed by one "- text" line per found entry.
        return Lang.Get("know.title") + "\n" + string.Join("\n", found.Select(e => "- " + e.Text));
    }

    private static KnowledgeIndex Index()
    {
        // Both languages go into the key because entry text mixes the mod's strings with the
        // game's own localized names, so a change in either makes the index stale.
        string built = Lang.Current + "|" + LocalizedText.CURRENT_LANGUAGE;
        if (s_index is not null && s_builtFor == built) return s_index;

        try
        {
            List<KnowledgeEntry> entries = Build();
            s_index = new KnowledgeIndex(entries);
            s_builtFor = built;
            Plugin.Log.LogInfo($"Game knowledge: {s_index.Count} pieces ({built}).");
            // Dump writes the entries to a file only when verbose logging is on.
            Dump(entries);
        }
        catch (Exception e)
        {
            Plugin.Log.LogWarning("The game knowledge could not be built: " + e.Message);
            s_builtFor = built; // Do not try again until something changes.
            // An empty index makes every For call return null until the language pair changes.
            s_index = new KnowledgeIndex(Array.Empty<KnowledgeEntry>());
        }
        return s_index;
    }

    // ---------------------------------------------------------------------
    //  Building it from the game files.
    // ---------------------------------------------------------------------

    private static List<KnowledgeEntry> Build()
    {
        // Items runs first because its list is reused below for the condition helpers and the
        // berry and mushroom entries.
        List<ItemInfo> items = Items();
        var entries = new List<KnowledgeEntry>();

        foreach (ItemInfo i in items.Where(i => i.Facts.Count > 0))
        {
            // The display name and the spaced file name both serve as keys, so either matches. The
            // text reads like "Name: fact one; fact two.".
            entries.Add(new KnowledgeEntry(
                i.Name,
                new[] { i.Name, i.FileName },
                i.Name + ": " + string.Join("; ", i.Facts) + "."));
        }

        foreach (CharacterAfflictions.STATUSTYPE state in s_states)
        {
            // A condition with no description in the mod language gets no entry, and its helpers
            // are not computed.
            string? word = Lang.Find("know.status." + state);
            if (word is null) continue;

            List<string> helpers = Helpers(items, state);
            string text = word + (helpers.Count > 0
                ? " " + Lang.Get("know.helps", ("items", string.Join(", ", helpers)))
                : "");
            entries.Add(new KnowledgeEntry(
                StatusName(state),
                Keys("know.keys.status." + state).Append(StatusName(state)).ToList(),
                text));
        }
        AddBadges(entries);
        AddKind(entries, items, Item.ItemTags.Berry, "berries");
        AddKind(entries, items, Item.ItemTags.Mushroom, "mushrooms");

        foreach (string topic in s_topics)
        {
            string? text = Lang.Find("know.topic." + topic);
            if (text is not null) entries.Add(new KnowledgeEntry(topic, Keys("know.keys." + topic).ToList(), text));
        }
        return entries;
    }

    /// <summary>
    /// Collects one record per distinct display name. Items that are null, lack UI data, throw when
    /// named, or have an empty or prefixed placeholder-style name are skipped.
    /// </summary>
    private static List<ItemInfo> Items()
    {
        var result = new List<ItemInfo>();
        var seen = new HashSet<string>();
        foreach (Item item in SingletonAsset<ItemDatabase>.Instance.itemLookup.Values)
        {
            if (item == null || item.UIData == null) continue;
            string name;
            try { name = item.GetItemName()?.Trim() ?? ""; }
            catch (Exception) { continue; }
            if (name.Length == 0 || name.StartsWith("NAME_", StringComparison.Ordinal) || name.StartsWith("LOC:", StringComparison.Ordinal)) continue;
            // The first item with a given display name wins; later copies are dropped.
            if (!seen.Add(name)) continue; // There are several copies of many items.

            // A space is inserted between a lowercase letter and the following capital, so
            // "RopeSpool" becomes "Rope Spool".
            string file = Regex.Replace(item.UIData.itemName ?? "", "(?<=[a-z])(?=[A-Z])", " ");
            result.Add(new ItemInfo(item, name, file, Facts(item)));
        }
        return result;
    }

    /// <summary>What the item does when it is used. Read from the item's own scripts, so it is what the game does.</summary>
    private static List<string> Facts(Item item)
    {
        var facts = new List<string>();
        // Passing true includes inactive child objects, so actions on disabled children are still
        // read.
        foreach (ItemAction action in item.GetComponentsInChildren<ItemAction>(true))
        {
            switch (action)
            {
                // Amounts are fractions turned into whole percents by Percent, so a
                // restorationAmount of 0.25 reads as 25.
                case Action_RestoreHunger h when h.restorationAmount > 0:
                    facts.Add(Lang.Get("know.hunger", ("n", Percent(h.restorationAmount))));
                    break;
                // Changes smaller than 0.001 in either direction are treated as no effect.
                case Action_ModifyStatus m when Mathf.Abs(m.changeAmount) > 0.001f:
                    facts.Add(StatusChange(m.statusType, m.changeAmount));
                    break;
                case Action_InflictPoison p:
                    // The reported poison is the total over the whole infliction: 0.05 per second
                    // for 4 seconds gives 0.2, shown as 20.
                    facts.Add(Lang.Get("know.poison", ("n", Percent(p.poisonPerSecond * p.inflictionTime))));
                    break;
                case Action_GiveExtraStamina s when s.amount > 0:
                    facts.Add(Lang.Get("know.stamina", ("n", Percent(s.amount))));
                    break;
                case Action_ClearAllStatus:
                    facts.Add(Lang.Get("know.aff.ClearAllStatus"));
                    break;
                case Action_RandomMushroomEffect:
                    facts.Add(Lang.Get("know.mushroom"));
                    break;
                case Action_MoraleBoost:
                    facts.Add(Lang.Get("know.morale"));
                    break;
                // Action_ApplyMassAffliction is passed to Effects as an Action_ApplyAffliction, so
                // it has to be matched before the general case. Each of its effects is worded as
                // applying to everyone.
                case Action_ApplyMassAffliction mass:
                    foreach (string effect in Effects(mass))
                        facts.Add(Lang.Get("know.everyone", ("effect", effect)));
                    break;
                case Action_ApplyAffliction one:
                    facts.AddRange(Effects(one));
                    break;
                default:
                    // Any other action type is described only if the mod has a string named after
                    // the type; otherwise it adds nothing.
                    string? described = Lang.Find("know.action." + action.GetType().Name);
                    if (described is not null) facts.Add(described);
                    break;
            }
        }

        if (item.GetComponentInChildren<RopeSpool>(true) != null) facts.Add(Lang.Get("know.rope"));
        if (item.GetComponentInChildren<ClimbingSpikeComponent>(true) != null) facts.Add(Lang.Get("know.piton"));

        var cook = item.GetComponent<ItemCooking>();
        // The cooking fact is added only for items that restore hunger and can be cooked. The
        // wording depends on whether cooking wrecks the item.
        bool feeds = item.GetComponentsInChildren<Action_RestoreHunger>(true).Length > 0;
        if (cook != null && cook.canBeCooked && feeds)
            facts.Add(Lang.Get(cook.wreckWhenCooked ? "know.cook_spoils" : "know.cookable"));

        // The use count is added only after some other fact exists, so it never gives an item an
        // entry on its own. Build skips items whose Facts are empty.
        if (item.totalUses > 1 && facts.Count > 0)
            facts.Add(Lang.Get("know.uses", ("n", item.totalUses)));

        // Distinct drops repeated sentences, such as two children carrying the same action.
        return facts.Distinct().ToList();
    }

    /// <summary>What each status effect does on its own, described the way one of its users would.</summary>
    private static IEnumerable<string> Effects(Action_ApplyAffliction apply)
    {
        // The main affliction comes first, then the extras. A null main affliction is filtered out
        // by Effect.
        var afflictions = new List<Affliction> { apply.affliction };
        if (apply.extraAfflictions is not null) afflictions.AddRange(apply.extraAfflictions);
        foreach (Affliction affliction in afflictions)
        {
            string? effect = Effect(affliction);
            if (effect is not null) yield return effect;
        }
    }

    private static string? Effect(Affliction? affliction)
    {
        if (affliction is null) return null;
        string? described = affliction switch
        {
            Affliction_AdjustStatus a when Mathf.Abs(a.statusAmount) > 0.001f =>
                StatusChange(a.statusType, a.statusAmount),
            Affliction_AddBonusStamina s =>
                Lang.Get("know.stamina", ("n", Percent(s.staminaAmount))),
            _ => Lang.Find("know.aff." + affliction.GetType().Name.Replace("Affliction_", ""))
        };
        if (described is null) return null;
        // Effects lasting under one second get no duration. Otherwise the time is rounded, so 29.6
        // seconds is shown as 30.
        return affliction.totalTime < 1f
            ? described
            : Lang.Get("know.for", ("effect", described), ("s", Mathf.RoundToInt(affliction.totalTime)));
    }

    /// <summary>
    /// The sign picks the wording and the magnitude becomes the percent, so -0.3 reads as removing
    /// 30.
    /// </summary>
    private static string StatusChange(CharacterAfflictions.STATUSTYPE type, float amount) =>
        Lang.Get(amount < 0 ? "know.removes" : "know.adds", ("status", StatusName(type)), ("n", Percent(Mathf.Abs(amount))));

    // The items that remove a given condition, best first.
    private static List<string> Helpers(List<ItemInfo> items, CharacterAfflictions.STATUSTYPE state)
    {
        var found = new List<(string Name, float Amount)>();
        foreach (ItemInfo i in items)
        {
            // best keeps the largest amount of this condition that any one action of the item
            // removes. A full clear counts as 1.
            float best = 0;
            foreach (ItemAction action in i.Item.GetComponentsInChildren<ItemAction>(true))
            {
                switch (action)
                {
                    case Action_ModifyStatus m when m.statusType == state && m.changeAmount < 0:
                        best = Mathf.Max(best, -m.changeAmount);
                        break;
                    case Action_RestoreHunger h when state == CharacterAfflictions.STATUSTYPE.Hunger:
                        best = Mathf.Max(best, h.restorationAmount);
                        break;
                    // A clear-all action counts as removing the condition fully for every state
                    // except Curse.
                    case Action_ClearAllStatus when state != CharacterAfflictions.STATUSTYPE.Curse:
                        best = Mathf.Max(best, 1);
                        break;
                    case Action_ApplyAffliction apply:
                        var all = new List<Affliction>();
                        if (apply.affliction is not null) all.Add(apply.affliction);
                        if (apply.extraAfflictions is not null) all.AddRange(apply.extraAfflictions);
                        foreach (Affliction a in all)
                        {
                            if (a is Affliction_AdjustStatus adjust && adjust.statusType == state && adjust.statusAmount < 0)
                                best = Mathf.Max(best, -adjust.statusAmount);
                            else if (a is Affliction_ClearAllStatus && state != CharacterAfflictions.STATUSTYPE.Curse)
                                best = Mathf.Max(best, 1);
                        }
                        break;
                }
            }
            if (best > 0) found.Add((i.Name, best));
        }
        // Items are ranked by amount removed and only the top eight names are kept. Items with
        // equal amounts keep their order from the item list.
        return found.OrderByDescending(h => h.Amount).Take(8).Select(h => h.Name).ToList();
    }

    // ---------------------------------------------------------------------

    /// <summary>Every badge there is, from the game's own badge files.</summary>
    private static void AddBadges(List<KnowledgeEntry> entries)
    {
        // The badge manager's list is used when available. Otherwise every loaded BadgeData asset
        // is searched.
        IEnumerable<BadgeData> badges = GUIManager.instance != null && GUIManager.instance.mainBadgeManager != null
            ? GUIManager.instance.mainBadgeManager.badgeData
            : Resources.FindObjectsOfTypeAll<BadgeData>();

        var names = new List<string>();
        var badgeKeys = Keys("know.keys.badges").ToList();
        // Secret and unnamed badges are excluded, and badges sharing a display name collapse to
        // the first one.
        foreach (BadgeData badge in badges.Where(b => b != null && !b.secret && !string.IsNullOrWhiteSpace(b.displayName))
                                          .GroupBy(b => b.displayName).Select(g => g.First()))
        {
            // The game's own text for it, in whatever language the game is shown in.
            string key = badge.displayName.ToUpperInvariant();
            // The uppercased display name forms the game's NAME_ and DESC_ localization keys.
            string? name = GameText("NAME_" + key);
            string? how  = GameText("DESC_" + key);
            if (name is null || how is null) continue; // A badge we cannot describe is not one we can name.
            names.Add(name);
            // The badge's localized name, internal display name and how-to text all serve as
            // search keys.
            entries.Add(new KnowledgeEntry(name, new[] { name, badge.displayName, how },
                Lang.Get("know.badge", ("name", name), ("how", how)), badgeKeys));
        }

        // The summary entry listing all badge names is added only when at least one badge could be
        // named.
        if (names.Count > 0)
        {
            // The index the person actually asks: badges, and which one they mean.
            entries.Add(new KnowledgeEntry("badges", badgeKeys,
                Lang.Get("know.badges", ("names", string.Join(", ", names)))));
        }
        Plugin.Verbose($"Game knowledge: {names.Count} badges.");
    }

    /// <summary>The game's own text for a key, or null when there isn't one for the current language.</summary>
    private static string? GameText(string key)
    {
        // Empty text, text starting with "LOC", or text that just echoes the key back all count as
        // having no translation.
        string text = (LocalizedText.GetText(key) ?? "").Trim();
        return text.Length == 0 || text.StartsWith("LOC", StringComparison.Ordinal)
            || text.Equals(key, StringComparison.OrdinalIgnoreCase) ? null : text;
    }

    private static void AddKind(List<KnowledgeEntry> entries, List<ItemInfo> items, Item.ItemTags tag, string kind)
    {
        // Members are the items whose tag flags include the given tag.
        var members = items.Where(info => info.Item.itemTags.HasFlag(tag)).ToList();
        if (members.Count == 0) return;

        // Items are split by the poisonous test. An empty side is filled with the localized "none"
        // text so the template still reads correctly.
        var bad = members.Where(poisonous).Select(info => info.Name).ToList();
        var safe = members.Where(info => !poisonous(info)).Select(info => info.Name).ToList();
        string text = Lang.Get(
            "know.kind." + kind,
            ("bad", bad.Count > 0 ? string.Join(", ", bad) : Lang.Get("know.none")),
            ("good", safe.Count > 0 ? string.Join(", ", safe) : Lang.Get("know.none")));
        entries.Add(new KnowledgeEntry(kind, Keys("know.keys." + kind).ToList(), text));
    }

    private static void Dump(List<KnowledgeEntry> entries)
    {
        // Nothing is written unless verbose logging is enabled, and a write failure is only
        // logged.
        if (!Plugin.VerboseLogging.Value) return;
        try
        {
            string path = Path.Combine(BepInEx.Paths.BepInExRootPath, "BingBongAI-knowledge.txt");
            // Each entry is written as "[title] (keys)" on one line, with its text below and a
            // blank line after.
            File.WriteAllLines(path, entries.Select(e => "[" + e.Title + "] (" + string.Join(", ", e.Keys) + ")\n" + e.Text + "\n"));
            Plugin.Log.LogInfo("Game knowledge written to " + path);
        }
        catch (Exception e) { Plugin.Verbose("The game knowledge could not be written: " + e.Message); }
    }

    /// <summary>
    /// Reads a comma-separated list from the language strings, trimming each part and dropping
    /// blanks. A missing string yields no keys.
    /// </summary>
    private static IEnumerable<string> Keys(string key) =>
        (Lang.Find(key) ?? "").Split(',').Select(k => k.Trim()).Where(k => k.Length > 0);

    /// <summary>
    /// Without a localized name, the enum name is lowercased, so Cold becomes "cold".
    /// </summary>
    private static string StatusName(CharacterAfflictions.STATUSTYPE type) =>
        Lang.Find("status." + type) ?? type.ToString().ToLowerInvariant();

    /// <summary>
    /// An item counts as poisonous if any action inflicts poison or raises the Poison status.
    /// </summary>
    private static bool poisonous(ItemInfo info) =>
        info.Item.GetComponentsInChildren<ItemAction>(true).Any(action =>
            action is Action_InflictPoison ||
            (action is Action_ModifyStatus m && m.statusType == CharacterAfflictions.STATUSTYPE.Poison && m.changeAmount > 0));

    /// <summary>
    /// Converts a fraction to a rounded whole percent, so 0.35 becomes 35.
    /// </summary>
    private static int Percent(float fraction) => Mathf.RoundToInt(fraction * 100f);

    /// <summary>
    /// Pairs the game item with its display name, its spaced file name and the facts read from it.
    /// </summary>
    private sealed record ItemInfo(Item Item, string Name, string FileName, List<string> Facts);
}
