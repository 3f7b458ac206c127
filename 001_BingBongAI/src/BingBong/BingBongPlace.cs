using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;

namespace BingBongAI.BingBong;

/// <summary>
/// Where Bing Bong happens to be — held, in a pocket, in a backpack, or set down somewhere.
/// </summary>
internal sealed class BingBongPlace
{
    /// <summary>
    /// Template is the Action_AskBingBong that carries his behaviour; for a loaded one it is the
    /// instance itself, for a pocketed one the prefab's.
    /// </summary>
    private BingBongPlace(Guid id, BingBongSpot spot, Action_AskBingBong? instance,
        Action_AskBingBong? template, Character? carrier)
    {
        Id = id;
        Spot = spot;
        Instance = instance;
        Template = template;
        Carrier = carrier;
    }

    public Guid Id { get; }
    public BingBongSpot Spot { get; }
    public Action_AskBingBong? Instance { get; }
    public Action_AskBingBong? Template { get; }
    public Character? Carrier { get; }

    /// <summary>A loaded instance is in the world; otherwise we make do with where its
    /// carrier is.</summary>
    public Vector3 Position => Instance != null ? Instance.transform.position
                              : Carrier != null ? Carrier.Center
                              : Vector3.zero;

    /// <summary>The place of a Bing Bong that is loaded — its own item and holder say
    /// where he is.</summary>
    public static BingBongPlace Of(Action_AskBingBong action)
    {
        var item = action.item;
        var id = JournalPatches.IdOf(item);
        if (item != null && item.itemState == ItemState.InBackpack)
        {
            // In a backpack — whoever wears it is the carrier.
            var wearer = WearerOf(id);
            // A backpack nobody wears is a backpack lying on the ground.
            return new BingBongPlace(id,
                wearer != null ? BingBongSpot.Backpack : BingBongSpot.GroundBackpack,
                action, action, wearer);
        }

        // Neither in a backpack nor held: Spot is Ground and Carrier is null.
        var carrier = item != null ? item.holderCharacter : null;
        return new BingBongPlace(id,
            carrier != null ? BingBongSpot.Hand : BingBongSpot.Ground,
            action, action, carrier);
    }

    /// <summary>The Bing Bong with that id; with no id, one the local character carries,
    /// else any of them.</summary>
    public static BingBongPlace? Find(Guid id)
    {
        var all = All();
        if (id != Guid.Empty)
            return all.FirstOrDefault(p => p.Id == id);
        // With no id, the local character's own Bing Bong comes first.
        return all.FirstOrDefault(p => p.Carrier != null && p.Carrier.IsLocal) ?? all.FirstOrDefault();
    }

    /// <summary>
    /// The one the local character holds — else one in its pocket, else one in its backpack.
    /// </summary>
    public static BingBongPlace? OfLocalScout()
    {
        // Several Bing Bongs may be the local character's; the order of the checks sets which one
        // wins.
        var mine = All().Where(p => p.Carrier != null && p.Carrier.IsLocal).ToList();
        return mine.FirstOrDefault(p => p.Spot == BingBongSpot.Hand)
            ?? mine.FirstOrDefault(p => p.Spot == BingBongSpot.Pocket)
            ?? mine.FirstOrDefault(p => p.Spot == BingBongSpot.Backpack);
    }

    public static List<BingBongPlace> All()
    {
        var places = new List<BingBongPlace>();
        var seen = new HashSet<Guid>();

        // Loaded instances first, the held ones ahead of the rest.
        var loaded = UnityEngine.Object.FindObjectsByType<Action_AskBingBong>(FindObjectsSortMode.None)
            .Where(a => a != null && a.item != null)
            .OrderBy(a => a.item.itemState == ItemState.Held ? 0 : 1);

        foreach (var instance in loaded)
        {
            var id = JournalPatches.IdOf(instance.item);
            // An instance with no id is skipped, and a pocket entry with an id already seen is not
            // added twice.
            if (id == Guid.Empty || !seen.Add(id))
                continue;
            places.Add(Of(instance));
        }

        // And the ones with no instance at all: one in a player's pocket.
        foreach (var character in Character.AllCharacters)
        {
            // Bots carry no player inventory worth searching.
            if (character == null || character.isBot)
                continue;
            var player = character.player;
            if (player == null)
                continue;

            foreach (var slot in PocketSlots(player))
            {
                if (slot == null || slot.IsEmpty() || slot.data == null || !JournalPatches.IsBingBong(slot.prefab))
                    continue;
                if (!seen.Add(slot.data.guid))
                    continue;
                // IsBingBong having passed, the prefab is taken as present here.
                var template = slot.prefab!.GetComponent<Action_AskBingBong>();
                places.Add(new BingBongPlace(slot.data.guid, BingBongSpot.Pocket, null, template, character));
            }
        }
        return places;
    }

    private static System.Collections.Generic.IEnumerable<ItemSlot> PocketSlots(Player player)
    {
        if (player.itemSlots != null)
            foreach (var slot in player.itemSlots)
                yield return slot;
        // The temporary full slot is searched too, so a Bing Bong held there is still found.
        yield return player.tempFullSlot;
    }

    /// <summary>Whoever of the characters is wearing the backpack a Bing Bong is in.</summary>
    private static Character? WearerOf(Guid id)
    {
        foreach (var character in Character.AllCharacters)
        {
            var player = character != null ? character.player : null;
            if (player == null || player.backpackSlot == null || player.backpackSlot.IsEmpty() || player.backpackSlot.data == null)
                continue;
            // Only a worn backpack is looked into; one lying on the ground has no wearer.
            if (!player.backpackSlot.data.TryGetDataEntry(DataEntryKey.Backpack, out BackpackData data))
                continue;
            if (data?.itemSlots != null && data.itemSlots.Any(slot => slot != null && !slot.IsEmpty() && slot.data != null && slot.data.guid == id))
                return character;
        }
        return null;
    }
}
