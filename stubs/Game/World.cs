// Stand-in for the game's world (Assembly-CSharp, global namespace): the map and its segments (MapHandler),
// ascents, the day and night, campfires, the basketball hoop, capybaras and their mirages, the airport photo
// booth, the bugle, water zones and the main camera. Plain state. The host places these objects and makes their
// events happen through the entries marked "Host entry", which run the same methods the game runs, so
// BingBongAI's Harmony patches on them fire. Patched methods stay non-inlined so Harmony can patch them.
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;
using Zorro.Core;

/// <summary>The stretches of the climb, bottom to top.</summary>
public enum Segment { Shore, Jungle, Alpine, Crater, Summit }

/// <summary>The kind of land of each segment.</summary>
public enum Biome { Shore, Jungle, Snow, Volcano, Summit }

/// <summary>The climb's map (absent in the airport): which segment the scouts have reached.</summary>
public class MapHandler : Singleton<MapHandler>
{
    public Segment currentSegment;

    public Segment GetCurrentSegment() => currentSegment;

    public Biome GetCurrentBiome() => (Biome)(int)currentSegment;

    /// <summary>Host entry: the scouts reach the next segment (none after the last).</summary>
    public void NextSegment()
    {
        if (currentSegment < Segment.Summit) currentSegment++;
    }
}

public static class Ascents
{
    /// <summary>The difficulty level of this run; 0 is the plain climb.</summary>
    public static int currentAscent;
}

/// <summary>The clock of the run: hours of the day and the day's number; an hour passes every minute.</summary>
public class DayNightManager : MonoBehaviour
{
    public static DayNightManager instance;

    public float timeOfDay = 9f;
    public int dayCount = 1;
    public float hoursPerSecond = 1f / 60f;

    private void Awake() => instance = this;

    private void Update()
    {
        timeOfDay += Time.deltaTime * hoursPerSecond;
        if (timeOfDay < 24f) return;
        timeOfDay -= 24f;
        dayCount++;
    }

    public string TimeOfDayString()
    {
        float hour = timeOfDay % 24f;
        return hour < 5f ? "Night" : hour < 11f ? "Morning" : hour < 17f ? "Day" : hour < 21f ? "Evening" : "Night";
    }
}

/// <summary>A campfire: once lit it cooks what is held near it; lighting it at a segment's end moves the run on.</summary>
public class Campfire : MonoBehaviour
{
    public bool lit;
    public float cookingRadius = 2f;

    public static bool HeatAt(Vector3 position) => FindObjectsByType<Campfire>(FindObjectsSortMode.None)
        .Any(fire => fire.lit && Vector3.Distance(fire.transform.position, position) < fire.cookingRadius);

    /// <summary>Host entry: a scout lights the fire (Light_Rpc with updateSegment as given).</summary>
    public void Light(bool updateSegment = true) => Light_Rpc(updateSegment);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Light_Rpc(bool updateSegment)
    {
        lit = true;
        if (updateSegment && MapHandler.Instance != null) MapHandler.Instance.NextSegment();
    }
}

/// <summary>A basketball hoop: something leaving its rim downward has gone through and scores.</summary>
public class BasketballHoop : MonoBehaviour
{
    public float lastScoredTime = float.NegativeInfinity;

    /// <summary>Host entry: the item drops through the rim from above (OnTriggerExit with its collider).</summary>
    public void Score(Item item)
    {
        item.transform.position = transform.position + Vector3.down * 0.3f;
        item.GetComponent<Rigidbody>().velocity = Vector3.down;
        OnTriggerExit(item.GetComponent<Collider>());
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnTriggerExit(Collider other)
    {
        if (other != null && other.attachedRigidbody != null && other.transform.position.y < transform.position.y)
            lastScoredTime = Time.time;
    }
}

public class Capybara : MonoBehaviour
{
    /// <summary>How near a bugle must be blown to serenade it.</summary>
    public float serenadeDistance = 10f;
}

/// <summary>A mirage the capybaras play; it fades away when met.</summary>
public class Mirage : MonoBehaviour
{
    /// <summary>Host entry: the mirage fades (fadeMirage), and is gone.</summary>
    public void Fade() => fadeMirage();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void fadeMirage() => gameObject.SetActive(false);
}

/// <summary>The airport's photo booth: a session takes the pictures of those beside its inside plane.</summary>
public class AirportPhotoboothKiosk : MonoBehaviour
{
    public Transform insidePlaneTf;
    public float lastSession = float.NegativeInfinity;

    private void Awake()
    {
        insidePlaneTf = new GameObject("Inside plane").transform;
        insidePlaneTf.SetParent(transform, false);
    }

    /// <summary>Host entry: a scout starts a photo session (InteractRPC).</summary>
    public void Interact() => InteractRPC();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void InteractRPC() => lastSession = Time.time;
}

/// <summary>The bugle's sound: used (Item.Use), it is blown.</summary>
public class BugleEventProc : ItemAction
{
    public float lastBlown = float.NegativeInfinity;

    public override void RunAction() => ThrowBugleEvent();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ThrowBugleEvent() => lastBlown = Time.time;
}

/// <summary>A body of water: whatever is inside its bounds is in the water.</summary>
public class WaterZone : MonoBehaviour
{
    public Bounds zoneBounds;
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;
    public Camera cam;

    private void Awake()
    {
        instance = this;
        cam = GetComponent<Camera>();
    }
}
