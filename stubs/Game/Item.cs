// Stand-in for the game's items (Assembly-CSharp, global namespace): Item with its instance data, the item
// database, cooking (ItemCooking), the item actions GameKnowledge reads (ItemAction, Action_*), the Bing Bong
// plush (Action_AskBingBong, BingBongMouth) and the marker components. Plain state. The host spawns items
// (Item.Spawn) and drives them through the entries marked "Host entry"; the stand-in world's ground is the plane
// y = 0, where let-go items come to rest. Patched methods stay non-inlined so Harmony can patch them.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Peak.Afflictions;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

public enum ItemState { Ground, Held, InBackpack }

public enum DataEntryKey { Backpack }

public class Item : MonoBehaviour
{
    [Flags]
    public enum ItemTags { None = 0, Berry = 1, Mushroom = 2 }

    public class ItemUIData
    {
        public string itemName = "";
    }

    public ItemUIData UIData = new ItemUIData();
    public ItemTags itemTags;
    public int totalUses = 1;
    public ItemInstanceData data = new ItemInstanceData();
    public ItemState itemState;
    public Character holderCharacter;
    public Character lastThrownCharacter;
    public float lastThrownTime;

    public PhotonView photonView => GetComponent<PhotonView>();

    /// <summary>Host entry: an item lying at <paramref name="position"/>, with the given parts (e.g. Action_AskBingBong, ItemCooking, Basketball).</summary>
    public static Item Spawn(string itemName, Vector3 position, params Type[] parts)
    {
        var go = new GameObject(itemName, typeof(PhotonView), typeof(Rigidbody), typeof(BoxCollider));
        go.transform.position = position;
        go.GetComponent<BoxCollider>().size = Vector3.one * 0.3f;
        var item = go.AddComponent<Item>();
        item.UIData.itemName = itemName;
        foreach (var part in parts) go.AddComponent(part);
        return item;
    }

    public string GetItemName(ItemInstanceData data = null) => UIData.itemName;

    public string GetName() => UIData.itemName;

    /// <summary>Host entry: the holder uses the item; each of its actions runs (Action_AskBingBong.RunAction for Bing Bong).</summary>
    public void Use()
    {
        foreach (var action in GetComponentsInChildren<ItemAction>()) action.RunAction();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetThrownData(Character thrower)
    {
        lastThrownCharacter = thrower;
        lastThrownTime = Time.time;
    }

    // A held item is in its holder's hand; a let-go one flies and falls until it rests on the ground.
    private void Update()
    {
        var body = GetComponent<Rigidbody>();
        if (holderCharacter != null)
        {
            transform.position = holderCharacter.Center;
            return;
        }
        if (transform.position.y <= 0f && body.velocity.sqrMagnitude == 0f) return;
        body.velocity += Vector3.down * (9.81f * Time.deltaTime);
        var at = transform.position + body.velocity * Time.deltaTime;
        if (at.y <= 0f)
        {
            at.y = 0f;
            body.velocity = Vector3.zero;
        }
        transform.position = at;
    }
}

public class ItemInstanceData
{
    public Guid guid = Guid.NewGuid();
    public Dictionary<DataEntryKey, object> entries = new Dictionary<DataEntryKey, object>();

    public bool TryGetDataEntry<T>(DataEntryKey key, out T value)
    {
        bool found = entries.TryGetValue(key, out object entry) && entry is T;
        value = found ? (T)entry : default;
        return found;
    }
}

/// <summary>Every kind of item there is, by id (the host registers them).</summary>
public class ItemDatabase : SingletonAsset<ItemDatabase>
{
    public Dictionary<ushort, Item> itemLookup = new Dictionary<ushort, Item>();
}

/// <summary>
/// An item near a lit campfire smokes, cooks after cookSeconds and explodes after three times that; taken away
/// while smoking it stops. Each change runs SyncCookingStateRPC.
/// </summary>
public class ItemCooking : MonoBehaviour
{
    public enum NetworkedCooking { Smoking, Stopped, Cooked, Exploded }

    public Item item;
    public bool canBeCooked = true;
    public bool wreckWhenCooked;
    public float cookSeconds = 30f;
    public float cookedAmount;
    public NetworkedCooking state = NetworkedCooking.Stopped;

    private void Awake() => item = GetComponent<Item>();

    private void Update()
    {
        if (!canBeCooked || state == NetworkedCooking.Exploded) return;
        if (Campfire.HeatAt(transform.position))
        {
            cookedAmount += Time.deltaTime;
            var now = cookedAmount >= 3f * cookSeconds ? NetworkedCooking.Exploded
                : cookedAmount >= cookSeconds ? NetworkedCooking.Cooked : NetworkedCooking.Smoking;
            if (now != state) SyncCookingStateRPC(now);
        }
        else if (state == NetworkedCooking.Smoking) SyncCookingStateRPC(NetworkedCooking.Stopped);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SyncCookingStateRPC(NetworkedCooking newState) => state = newState;
}

/// <summary>What an item does when used.</summary>
public class ItemAction : MonoBehaviour
{
    public Item item;

    protected virtual void Awake() => item = GetComponentInParent<Item>();

    public virtual void RunAction() { }
}

public class Action_RestoreHunger : ItemAction { public float restorationAmount; }

public class Action_ModifyStatus : ItemAction
{
    public CharacterAfflictions.STATUSTYPE statusType;
    public float changeAmount;
}

public class Action_InflictPoison : ItemAction { public float poisonPerSecond, inflictionTime; }

public class Action_GiveExtraStamina : ItemAction { public float amount; }

public class Action_ClearAllStatus : ItemAction { }

public class Action_RandomMushroomEffect : ItemAction { }

public class Action_MoraleBoost : ItemAction { }

public class Action_ApplyAffliction : ItemAction
{
    public Affliction affliction;
    public Affliction[] extraAfflictions;
}

public class Action_ApplyMassAffliction : Action_ApplyAffliction { }

public class Action_GuidebookScroll : ItemAction { }

public class Actions_Binoculars : ItemAction { }

public class Action_ConstructableScoutCannonScroll : ItemAction { }

public class RopeSpool : MonoBehaviour { }

public class ClimbingSpikeComponent : MonoBehaviour { }

public class Basketball : MonoBehaviour { }

/// <summary>A sound the game plays: one of its clips.</summary>
public class SFX_Instance : ScriptableObject
{
    public AudioClip[] clips = Array.Empty<AudioClip>();
}

/// <summary>The plush's mouth, opened through its animator.</summary>
public class BingBongMouth : MonoBehaviour
{
    public Animator animator;
    public string animValue = "Mouth";
    public float maxMouthOpen = 1f;
    public bool canPlay = true;
}

/// <summary>
/// The Bing Bong plush: used, it says one of its canned responses (subtitle and sound) on every game through the
/// "Ask" RPC; a spamming press only squishes him.
/// </summary>
public class Action_AskBingBong : ItemAction
{
    public class BingBongResponse
    {
        public string subtitleID;
        public SFX_Instance sfx;
    }

    public BingBongResponse[] responses = Array.Empty<BingBongResponse>();
    public TMPro.TextMeshPro subtitles;
    public AnimationCurve scaleCurve = new AnimationCurve();
    public AudioSource source;

    protected override void Awake()
    {
        base.Awake();
        source = gameObject.AddComponent<AudioSource>();
        var text = new GameObject("Subtitles");
        text.transform.SetParent(transform, false);
        subtitles = text.AddComponent<TMPro.TextMeshPro>();
        text.SetActive(false);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public override void RunAction()
    {
        if (responses.Length > 0) item.photonView.RPC(nameof(Ask), RpcTarget.All, UnityEngine.Random.Range(0, responses.Length), false);
    }

    public void Ask(int index, bool spamming)
    {
        if (spamming || index < 0 || index >= responses.Length) return;
        subtitles.text = LocalizedText.GetText(responses[index].subtitleID);
        subtitles.gameObject.SetActive(true);
        Invoke(nameof(HideSubtitles), 3f);
        var clips = responses[index].sfx?.clips;
        if (clips == null || clips.Length == 0) return;
        source.clip = clips[0];
        source.Play();
    }

    private void HideSubtitles() => subtitles.gameObject.SetActive(false);
}
