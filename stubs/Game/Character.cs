// Stand-in for the game's scouts (Assembly-CSharp, global namespace): Character with its data, statuses,
// colour and inventory (CharacterItems, Player, ItemSlot), and PlayerHandler. Plain state. The host spawns
// scouts (Character.Spawn) and makes things happen to them through the entries marked "Host entry", which run
// the same methods the game runs, so BingBongAI's Harmony patches on them fire. Patched methods stay non-inlined.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public class Character : MonoBehaviour
{
    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName = "";
    public bool isBot;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();
    public Player player = new Player();

    public PhotonView photonView => GetComponent<PhotonView>();
    public bool IsLocal => this == localCharacter;
    /// <summary>The middle of the body: the object's own position.</summary>
    public Vector3 Center => transform.position;
    public Vector3 Head => Center + Vector3.up * 0.6f;

    /// <summary>
    /// Host entry: a scout of <paramref name="owner"/> (this game's player when null) standing at
    /// <paramref name="position"/>. The first non-bot scout of this game's own player is the local character, played
    /// with the cursor locked.
    /// </summary>
    public static Character Spawn(string name, Vector3 position, Color colour, Photon.Realtime.Player owner = null, bool bot = false)
    {
        var go = new GameObject("Character " + name);
        go.transform.position = position;
        go.AddComponent<PhotonView>().Owner = owner;
        var scout = go.AddComponent<Character>();
        scout.characterName = name;
        scout.isBot = bot;
        scout.refs.customization.PlayerColor = colour;
        if (bot || scout.photonView.Owner?.IsLocal == false || localCharacter != null) return scout;
        // This game's own scout is played: the cursor is locked to the view.
        localCharacter = scout;
        Cursor.lockState = CursorLockMode.Locked;
        return scout;
    }

    private void Awake()
    {
        refs.afflictions = gameObject.AddComponent<CharacterAfflictions>();
        refs.items = gameObject.AddComponent<CharacterItems>();
        refs.items.character = this;
        refs.customization = gameObject.AddComponent<CharacterCustomization>();
        AllCharacters.Add(this);
    }

    private void OnDestroy() => AllCharacters.Remove(this);

    /// <summary>Host entry: the scout collapses (RPCA_PassOut on every game).</summary>
    public void PassOut() => photonView.RPC(nameof(RPCA_PassOut), RpcTarget.All);

    /// <summary>Host entry: the scout comes to (RPCA_UnPassOut).</summary>
    public void WakeUp() => photonView.RPC(nameof(RPCA_UnPassOut), RpcTarget.All);

    /// <summary>Host entry: the scout dies (RPCA_Die).</summary>
    public void Die() => photonView.RPC(nameof(RPCA_Die), RpcTarget.All);

    /// <summary>Host entry: the scout is brought back at a place (RPCA_ReviveAtPosition).</summary>
    public void Revive(Vector3 position) => photonView.RPC(nameof(RPCA_ReviveAtPosition), RpcTarget.All, position);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PassOut() => data.passedOut = data.fullyPassedOut = true;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_UnPassOut() => data.passedOut = data.fullyPassedOut = false;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_Die()
    {
        if (data.currentItem != null) refs.items.DropItemRpc(0f, data.currentItem.data);
        data.dead = true;
        data.passedOut = data.fullyPassedOut = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_ReviveAtPosition(Vector3 position)
    {
        data.dead = data.passedOut = data.fullyPassedOut = false;
        transform.position = position;
    }
}

public class CharacterData
{
    public bool dead, passedOut, fullyPassedOut, isClimbing, isInWater;
    public Item currentItem;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterCustomization customization;
}

public class CharacterCustomization : MonoBehaviour
{
    public Color PlayerColor = Color.white;
}

public static class CharacterStats
{
    /// <summary>The stand-in world's units are metres.</summary>
    public static float unitsToMeters = 1f;
}

/// <summary>A scout's statuses, each a share of the bar from 0 to 1.</summary>
public class CharacterAfflictions : MonoBehaviour
{
    public enum STATUSTYPE { Injury, Hunger, Cold, Poison, Hot, Drowsy, Curse, Spores, Thorns }

    private readonly float[] _status = new float[Enum.GetValues(typeof(STATUSTYPE)).Length];

    public float GetCurrentStatus(STATUSTYPE type) => _status[(int)type];
}

/// <summary>What a scout holds and lets go of. A pocketed item leaves the world until it is taken out.</summary>
public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    /// <summary>Host entry: picks up a world item into the first free pocket (else the spare slot) and holds it.</summary>
    public void PickUp(Item item)
    {
        var slot = character.player.itemSlots.FirstOrDefault(s => s.IsEmpty()) ?? character.player.tempFullSlot;
        slot.prefab = item;
        slot.data = item.data;
        Equip(slot.itemSlotID);
    }

    /// <summary>Host entry: takes the item in that slot in hand, pocketing the one held.</summary>
    public void Equip(byte slotID)
    {
        Pocket();
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var item = slot.prefab;
        item.gameObject.SetActive(true);
        item.holderCharacter = character;
        item.itemState = ItemState.Held;
        character.data.currentItem = item;
        currentSelectedSlot = Optionable<byte>.Some(slotID);
    }

    /// <summary>Host entry: puts the held item away in its pocket.</summary>
    public void Pocket()
    {
        var item = character.data.currentItem;
        if (item == null) return;
        character.data.currentItem = null;
        currentSelectedSlot = Optionable<byte>.None;
        item.gameObject.SetActive(false);
    }

    /// <summary>Host entry: throws the held item with a charge of 0..1 (0 sets it down); runs DropItemRpc.</summary>
    public void Throw(float charge)
    {
        if (character.data.currentItem != null) DropItemRpc(charge, character.data.currentItem.data);
    }

    /// <summary>Host entry: the item in that pocket (or the backpack) falls out; runs DropItemFromSlotRPC.</summary>
    public void DropFromSlot(byte slotID) => DropItemFromSlotRPC(slotID);

    /// <summary>The held item leaves the hand: set down, or thrown forward and up as hard as the charge.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemRpc(float throwCharge, ItemInstanceData itemInstanceData)
    {
        var item = character.data.currentItem;
        if (item == null) return;
        Release(item);
        item.GetComponent<Rigidbody>().velocity = (character.transform.forward + Vector3.up * 0.5f) * (throwCharge * 12f);
        if (throwCharge > 0f) item.RPC_SetThrownData(character);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DropItemFromSlotRPC(byte slotID)
    {
        var slot = character.player.GetItemSlot(slotID);
        if (slot == null || slot.IsEmpty()) return;
        var item = slot.prefab;
        Release(item);
        item.transform.position = character.Center;
        item.gameObject.SetActive(true);
    }

    private void Release(Item item)
    {
        foreach (var slot in character.player.AllSlots.Where(s => s.prefab == item)) { slot.prefab = null; slot.data = null; }
        if (character.data.currentItem == item)
        {
            character.data.currentItem = null;
            currentSelectedSlot = Optionable<byte>.None;
        }
        item.holderCharacter = null;
        item.itemState = ItemState.Ground;
    }
}

/// <summary>The game's own player record of a scout (not Photon's Player): the pockets and the backpack.</summary>
public class Player
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2) };
    public ItemSlot tempFullSlot = new ItemSlot(250);
    public ItemSlot backpackSlot = new ItemSlot(3);

    internal IEnumerable<ItemSlot> AllSlots => itemSlots.Append(tempFullSlot).Append(backpackSlot);

    public ItemSlot GetItemSlot(byte slotID) => AllSlots.FirstOrDefault(s => s.itemSlotID == slotID);
}

public class ItemSlot
{
    public ItemSlot(byte id) => itemSlotID = id;

    public byte itemSlotID;
    public Item prefab;
    public ItemInstanceData data;

    public bool IsEmpty() => prefab == null;
}

/// <summary>What a worn backpack holds.</summary>
public class BackpackData
{
    public ItemSlot[] itemSlots = { new ItemSlot(0), new ItemSlot(1), new ItemSlot(2), new ItemSlot(3) };
}

public static class PlayerHandler
{
    /// <summary>The scout of a player in the room, or null.</summary>
    public static Character GetPlayerCharacter(Photon.Realtime.Player player) => Character.AllCharacters.FirstOrDefault(c
        => c != null && !c.isBot && c.photonView.Owner?.ActorNumber == player.ActorNumber);
}
