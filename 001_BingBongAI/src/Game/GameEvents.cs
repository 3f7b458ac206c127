using System.Collections.Generic;
using System.Linq;
using BingBongAI.BingBong;
using BingBongAI.Brain;
using BingBongAI.Net;
using UnityEngine;

namespace BingBongAI.Game
{
    // What the world says about a scout: passing out, dying, reviving. Remarks are made
    // only where they are decided; everywhere else the speaker is empty and stays silent.
    internal static class GameEvents
    {
        private const float HearingDistance = 60f;
        private const float RepeatSeconds = 30f;
        private const float CapybaraDistance = 15f;
        private const float BoothDistance = 6f;
        private const float BoothHearing = 20f;

        /// <summary>
        /// The last time each scout had each kind of remark, so one event repeated within 30
        /// seconds is spoken only once.
        /// </summary>
        private static readonly Dictionary<(Character, string), float> s_last = new Dictionary<(Character, string), float>();
        /// <summary>
        /// Capybaras by instance ID, so each one is met only once per scene; both sets are cleared
        /// in NewScene.
        /// </summary>
        private static readonly HashSet<int> s_metCapybaras = new HashSet<int>();

        public static bool Enabled
            => Plugin.GameEvents.Value && BingBongBrain.IsActive;

        // Capybaras are watched both where remarks are decided and on remote players,
        // who pass their remark on.
        private static bool CapybarasOn
            => Plugin.GameEvents.Value && (Net.Brain.DecidesRemarks || Net.Brain.Remote);

        // Made here when remarks are decided here, otherwise asked for over the network.
        private static void CapybaraRemark(BingBongPlace place, float chance, string key,
            params (string, string)[] args)
        {
            // Args go over the network as keys and raw values, so the remote side builds the text
            // in its own language.
            if (Net.Brain.DecidesRemarks)
                Reactions.TryCapybaraRemark(chance, place.Id, Lang.Get(key, args.Select(a => (a.Item1, (object)a.Item2)).ToArray()));
            else
                BrainNet.Remark(place.Id, key, args);
        }

        public static void NewScene()
        {
            s_metCapybaras.Clear();
            s_last.Clear();
        }

        // There is no event for a capybara appearing: it is met when Bing Bong comes
        // close to one, once each.
        public static void TickCapybaras()
        {
            if (!CapybarasOn)
                return;

            // This search covers the whole scene, which is why it runs only every two seconds.
            Capybara[] capybaras = Object.FindObjectsByType<Capybara>(FindObjectsSortMode.None);
            if (capybaras.Length == 0)
                return;

            BingBongPlace bingBong = BingBongPlace.OfLocalScout();
            if (bingBong == null)
                return;

            foreach (Capybara capybara in capybaras)
            {
                if (capybara == null || !capybara.isActiveAndEnabled
                    || s_metCapybaras.Contains(capybara.GetInstanceID())
                    || Vector3.Distance(capybara.transform.position, bingBong.Position) > CapybaraDistance)
                    continue;

                s_metCapybaras.Add(capybara.GetInstanceID());
                Plugin.Verbose("Capybara met: " + capybara.name);
                CapybaraRemark(bingBong, 0.7f, "event.capybara");
                // At most one capybara is met per tick, so a group gives one remark, not several
                // at once.
                break;
            }
        }

        // A mirage is what the capybaras play: the game makes one as it fades, and that
        // is the only signal of it there is. Which mirage belongs to which character is
        // unknown, so only the local player's own neighbourhood counts.
        public static void MirageFaded(Mirage mirage)
        {
            bool capybara = IsCapybara(mirage.transform);
            Plugin.Verbose($"Mirage faded: {mirage.name} (capybara: {capybara})");
            // The capybara check runs and is logged first, even when remarks are off.
            if (!CapybarasOn || !capybara)
                return;
            BingBongPlace bingBong = BingBongPlace.OfLocalScout();
            if (bingBong != null)
                CapybaraRemark(bingBong, 0.85f, "event.capybara_mirage");
        }

        // A bugle blown near a capybara serenades it.
        public static void BugleBlown(Item bugle)
        {
            if (!CapybarasOn || bugle == null)
                return;

            bool near = Object.FindObjectsByType<Capybara>(FindObjectsSortMode.None).Any(c
                => c != null && c.isActiveAndEnabled
                && Vector3.Distance(c.transform.position, bugle.transform.position) < Mathf.Max(c.serenadeDistance, CapybaraDistance));
            if (!near)
                return;

            BingBongPlace place = BingBongPlace.OfLocalScout();
            string who = ScoutNames.Of(bugle.holderCharacter != null ? bugle.holderCharacter : Character.localCharacter);
            if (place != null)
                CapybaraRemark(place, 0.9f, "event.capybara_serenade", ("who", who));
        }

        // A capybara is known by the name of one of its parts or of one of its materials.
        private static bool IsCapybara(Transform root)
        {
            if (root.GetComponentsInChildren<Transform>(true).Any(t
                => t.name.IndexOf("capybara", System.StringComparison.OrdinalIgnoreCase) >= 0))
                return true;

            return root.GetComponentsInChildren<Renderer>(true).SelectMany(r => r.sharedMaterials).Any(m
                => m != null && m.name.IndexOf("capybara", System.StringComparison.OrdinalIgnoreCase) >= 0);
        }

        // A scout is in the pictures when they stand beside the booth, where the photo
        // is taken.
        public static void PhotoboothStarted(AirportPhotoboothKiosk kiosk)
        {
            Transform booth = kiosk.insidePlaneTf;
            if (booth == null)
                return;
            Vector3 spot = booth.position;
            // The booth's spot is a point; only the side where x is smaller counts, within
            // BoothDistance.
            bool nearIt(Vector3 p) => p.x < spot.x && Vector3.Distance(p, spot) < BoothDistance;

            List<Character> together = ScoutNames.Scouts().Where(s => !s.data.dead && nearIt(s.Center)).ToList();

            // The Bing Bong nearest the booth; within hearing it takes note even when it
            // is not in the pictures itself.
            BingBongPlace place = BingBongPlace.All().OrderBy(p => Vector3.Distance(p.Position, spot)).FirstOrDefault();
            bool inside = place != null && nearIt(place.Position);
            bool watching = place != null && Vector3.Distance(place.Position, spot) < BoothHearing;
            string names = string.Join(", ", together.Select(ScoutNames.Of));

            Plugin.Verbose("Photo booth: in the pictures [" + names + "]; Bing Bong "
                + (place == null ? "none" : $"{Vector3.Distance(place.Position, spot):0.0} m away, in the pictures: {inside}"));

            // The nearest Bing Bong must be within hearing, and either it or at least one scout
            // must be in the pictures.
            if (!watching || (together.Count == 0 && !inside))
                return;

            // Unconditional record, as a note in the journal.
            BingBongJournal.Add(place.Id, JournalEvent.Photo, "", inside ? 1 : 0, names, null);

            // Journal notes are kept on every player, but the remark is made only where remarks
            // are decided.
            if (!Enabled || !Net.Brain.DecidesRemarks)
                return;

            string text = !inside ? Lang.Get("event.photo_without", ("who", names))
                : names.Length > 0 ? Lang.Get("event.photo_with", ("who", names))
                : Lang.Get("event.photo_alone");
            Reactions.TryPhotoRemark(0.85f, place.Id, text);
        }

        public static void Scout(Character scout, string key, float chance)
        {
            // Bots are left out, so only real scouts are remarked on.
            if (!Enabled || scout == null || scout.isBot)
                return;

            float now = Time.time;
            if (s_last.TryGetValue((scout, key), out float last) && now - last < RepeatSeconds)
                return;
            // The time is stamped before a speaker is looked for, so an event with nobody in
            // hearing still starts the 30-second wait.
            s_last[(scout, key)] = now;

            BingBongPlace place = Speaker(scout.Center, carriedOnly: false);
            if (place != null)
                Reactions.TryGameRemark(chance, place.Id, Lang.Get(key, ("who", ScoutNames.Of(scout))));
        }

        // The campfire is lit: heard by the Bing Bong within hearing of it.
        public static void CampfireLit(Campfire campfire)
        {
            if (!Enabled)
                return;
            BingBongPlace place = Speaker(campfire.transform.position, carriedOnly: false);
            if (place != null)
                Reactions.TryGameRemark(0.5f, place.Id, Lang.Get("event.campfire"));
        }

        // The text is the game's own telling of who has reached where; a carried Bing Bong
        // remarks on it.
        public static void Reached(string text)
        {
            if (!Enabled || string.IsNullOrWhiteSpace(text))
                return;

            // Where the local scout is makes no difference when only carried Bing Bongs count; the
            // position only sorts them.
            BingBongPlace place = Speaker(Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero,
                carriedOnly: true);
            if (place != null)
                Reactions.TryGameRemark(0.7f, place.Id, text);
        }

        // The nearest Bing Bong, carried or within hearing, and only where remarks are
        // decided.
        private static BingBongPlace Speaker(Vector3 where, bool carriedOnly)
        {
            BingBongPlace place = BingBongPlace.All()
                .Where(p => !carriedOnly || p.Carrier != null)
                .Where(p => carriedOnly || Vector3.Distance(p.Position, where) < HearingDistance)
                .OrderBy(p => Vector3.Distance(p.Position, where))
                .FirstOrDefault();
            if (place == null)
                return null;
            // Elsewhere the speaker is empty, so nothing is said.
            return Net.Brain.DecidesRemarks ? place : null;
        }
    }

    [HarmonyLib.HarmonyPatch]
    internal static class GameEventPatches
    {
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_PassOut")]
        private static void AfterPassOut(Character __instance)
            => Safely(() => GameEvents.Scout(__instance, "event.passed_out", 0.6f));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_UnPassOut")]
        private static void AfterUnPassOut(Character __instance)
            => Safely(() => GameEvents.Scout(__instance, "event.came_to", 0.4f));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_Die")]
        private static void AfterDie(Character __instance)
            => Safely(() => GameEvents.Scout(__instance, "event.died", 0.8f));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Character), "RPCA_ReviveAtPosition")]
        private static void AfterRevive(Character __instance)
            => Safely(() => GameEvents.Scout(__instance, "event.revived", 0.7f));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Mirage), "fadeMirage")]
        private static void AfterMirageFade(Mirage __instance)
            => Safely(() => GameEvents.MirageFaded(__instance));

        // The booth's interaction starts a photo session.
        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(AirportPhotoboothKiosk), "InteractRPC")]
        private static void AfterPhotobooth(AirportPhotoboothKiosk __instance)
            => Safely(() => GameEvents.PhotoboothStarted(__instance));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(BugleEventProc), "ThrowBugleEvent")]
        private static void AfterBugle(BugleEventProc __instance)
            => Safely(() => GameEvents.BugleBlown(__instance.item));

        [HarmonyLib.HarmonyPostfix]
        [HarmonyLib.HarmonyPatch(typeof(Campfire), "Light_Rpc")]
        private static void AfterLight(Campfire __instance, bool updateSegment)
        {
            // Only a lighting that moves on the segment is remarked on.
            if (updateSegment)
                Safely(() => GameEvents.CampfireLit(__instance));
        }

        /// <summary>
        /// A failure here is logged and goes no further, so an error in the add-on never breaks the
        /// game's own call.
        /// </summary>
        private static void Safely(System.Action action)
        {
            try { action(); }
            catch (System.Exception ex) { Plugin.Verbose("Game event failed: " + ex.Message); }
        }
    }

    internal sealed class GameWatcher : UnityEngine.MonoBehaviour
    {
        private float _next;
        private float _nextCapybaras;

        private void Update()
        {
            // Ticks four times a second rather than every frame; capybaras are checked every two
            // seconds.
            if (Time.time < _next)
                return;
            _next = Time.time + 0.25f;
            try
            {
                Commentator.Tick();
                if (Time.time >= _nextCapybaras)
                {
                    _nextCapybaras = Time.time + 2f;
                    GameEvents.TickCapybaras();
                }
            }
            catch (System.Exception ex)
            {
                Plugin.Verbose("Game watcher failed: " + ex.Message);
            }
        }
    }
}
