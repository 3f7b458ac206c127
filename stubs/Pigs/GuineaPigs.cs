// Stand-in for the GuineaPigsAndTreats mod (another BepInEx plug-in, "GalteTo.GuineaPigsAndTreats"): guinea
// pigs a scout summons, who follow their owner, beg, eat treats, sleep and are petted. PigsApi is what other
// mods read: the pigs (PigInfo) and the news of what just happened (PigNews). Plain state; texts are as the host
// gives them (one language). The host loads PigsPlugin before BingBongAI and acts through the "Host entry" members.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx;
using UnityEngine;

namespace GuineaPigsAndTreats
{
    /// <summary>The mod's plug-in (BepInEx enters it in its list of plug-ins).</summary>
    [BepInPlugin(Id, "Guinea Pigs and Treats", "1.0.0")]
    public class PigsPlugin : BaseUnityPlugin
    {
        public const string Id = "GalteTo.GuineaPigsAndTreats";

        private void Awake()
        {
            Logger.LogInfo("Guinea pigs are ready for treats.");
        }
    }

    public enum PigDoing { Idle, Walking, Resting, Sleeping, Riding, Begging, BeingPetted }

    public enum PigHappening { Summoned, Ate, AteFavourite, Refused, Petted, HadEnough, Nipped, Argument, Snuggle }

    /// <summary>A pig as it is now.</summary>
    public class PigInfo
    {
        public string Key, Name, Traits;
        public Character Owner;
        public Vector3 Position;
        public PigDoing Doing;
        public bool WantsTreat;
        public Character BeggingFrom;
        /// <summary>Null when it was never fed.</summary>
        public float? SecondsSinceFed;
        public float SecondsSinceSummoned;
    }

    /// <summary>Something a pig just did; By is the scout concerned, Other the other pig of an argument or snuggle.</summary>
    public class PigNews
    {
        public PigInfo Pig, Other;
        public Character By;
        public string Food = "", Reason = "";
        public PigHappening What;
    }

    public static class PigsApi
    {
        public static event Action<PigNews> News;

        /// <summary>The language news texts are asked in: the stand-in's texts have one.</summary>
        public static void SetNewsLanguage(string language) { }

        public static IEnumerable<PigInfo> Pigs(string language) =>
            UnityEngine.Object.FindObjectsByType<GuineaPig>(FindObjectsSortMode.InstanceID).Select(pig => pig.Info()).ToList();

        internal static void Tell(PigNews news) => News?.Invoke(news);
    }

    /// <summary>One guinea pig in the world.</summary>
    public class GuineaPig : MonoBehaviour
    {
        private const float FullAfterTreats = 3, FullSeconds = 120f, PetSeconds = 3f;

        public Character owner;
        public string pigName = "", traits = "", favourite = "";
        public PigDoing doing = PigDoing.Resting;
        public bool wantsTreat;
        public Character beggingFrom;
        private float _summonedAt, _pettedUntil;
        private float? _lastFed;
        private readonly List<float> _fedAt = new List<float>();

        /// <summary>Host entry: a scout summons a pig, which appears beside them (news: Summoned).</summary>
        public static GuineaPig Summon(Character owner, string name, string traits, string favourite)
        {
            var pig = new GameObject("Guinea pig " + name).AddComponent<GuineaPig>();
            pig.owner = owner;
            pig.pigName = name;
            pig.traits = traits;
            pig.favourite = favourite;
            pig._summonedAt = Time.time;
            pig.transform.position = owner.Center + Vector3.right;
            pig.Tell(PigHappening.Summoned, owner);
            return pig;
        }

        /// <summary>Host entry: the pig starts doing something (sleeping, begging …); begging is from a scout, for a treat or not.</summary>
        public void Do(PigDoing what, Character from = null, bool treat = false)
        {
            doing = what;
            beggingFrom = what == PigDoing.Begging ? from : null;
            wantsTreat = what == PigDoing.Begging && treat;
        }

        /// <summary>Host entry: a scout offers food: a sleeping pig refuses it, a full one has had enough, else it eats.</summary>
        public void Feed(Character by, string food)
        {
            if (doing == PigDoing.Sleeping) { Tell(PigHappening.Refused, by, food, "asleep"); return; }
            _fedAt.RemoveAll(at => Time.time - at > FullSeconds);
            if (_fedAt.Count >= FullAfterTreats) { Tell(PigHappening.HadEnough, by, food); return; }
            _fedAt.Add(Time.time);
            _lastFed = Time.time;
            Do(PigDoing.Resting);
            Tell(string.Equals(food, favourite, StringComparison.OrdinalIgnoreCase) ? PigHappening.AteFavourite : PigHappening.Ate, by, food);
        }

        /// <summary>Host entry: a scout pets the pig; woken from sleep it nips them.</summary>
        public void Pet(Character by)
        {
            bool woken = doing == PigDoing.Sleeping;
            Do(woken ? PigDoing.Resting : PigDoing.BeingPetted);
            _pettedUntil = Time.time + PetSeconds;
            Tell(woken ? PigHappening.Nipped : PigHappening.Petted, by);
        }

        // Follows its owner: walks while more than 3 units away, else rests; a petting ends after 3 s. Sleeping and
        // begging pigs stay put.
        private void Update()
        {
            if (doing == PigDoing.BeingPetted && Time.time >= _pettedUntil) doing = PigDoing.Resting;
            if (owner == null) return;
            if (doing != PigDoing.Walking && doing != PigDoing.Resting) return;
            Vector3 gap = owner.Center - transform.position;
            float far = gap.magnitude;
            doing = far > 3f ? PigDoing.Walking : PigDoing.Resting;
            if (far > 3f) transform.position += gap * (Mathf.Min(far - 2f, 4f * Time.deltaTime) / far);
        }

        internal PigInfo Info() => new PigInfo
        {
            Key = pigName, Name = pigName, Traits = traits, Owner = owner, Position = transform.position, Doing = doing,
            WantsTreat = wantsTreat, BeggingFrom = beggingFrom,
            SecondsSinceFed = Time.time - _lastFed,
            SecondsSinceSummoned = Time.time - _summonedAt,
        };

        private void Tell(PigHappening what, Character by, string food = "", string reason = "") =>
            PigsApi.Tell(new PigNews { Pig = Info(), By = by, Food = food ?? "", Reason = reason, What = what });
    }
}
