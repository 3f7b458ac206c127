/*
 * Builds the multi-line text that describes the current game state around one Bing Bong: where it
 * is and at what height, the time, who carries it, every scout's state, and any commentator or pig
 * notes. All distances and the height are measured from a single origin. Each fact becomes a "- "
 * line, and each scout an indented "  - " line under the scout count. The helpers catch failing
 * game reads and return null or "?", so one unreadable item or player drops a detail rather than
 * the whole text.
 */
using System.Linq;
using System.Text;
using BingBongAI.BingBong;
using UnityEngine;
using Zorro.Core;

namespace BingBongAI.Game
{
    internal static class GameContext
    {
        /// <summary>
        /// Status values below this fraction are left out; for example 0.02 is dropped, while 0.03
        /// is shown as 3%.
        /// </summary>
        private const float StatusThreshold = 0.03f;

        public static string Build(BingBongPlace place)
        {
            StringBuilder text = new StringBuilder();
            text.AppendLine(Lang.Get("ctx.now"));

            // The origin falls back from the Bing Bong's own position to the local character's
            // centre, then to the world origin.
            Vector3 origin = place != null ? place.Position
                : Character.localCharacter != null ? Character.localCharacter.Center : Vector3.zero;

            MapHandler map = Singleton<MapHandler>.Instance;
            // Without a MapHandler only the airport line is written, and the place, time and
            // ascent lines are skipped.
            if (map == null)
                text.AppendLine("- " + Lang.Get("ctx.airport"));
            else
            {
                // Height is origin.y converted to metres and rounded, so y = 41.6 with a factor of
                // 1.6 gives 67.
                text.AppendLine("- " + Lang.Get("ctx.place",
                    ("place", Place(map)),
                    ("height", Mathf.RoundToInt(origin.y * CharacterStats.unitsToMeters))));
                string time = TimeOfDay();
                if (time != null)
                    text.AppendLine("- " + time);
                // The ascent line appears only when the ascent is above zero.
                if (Ascents.currentAscent > 0)
                    text.AppendLine("- " + Lang.Get("ctx.ascent", ("n", Ascents.currentAscent)));
            }

            // The invariant culture keeps the digits and separators independent of the system
            // locale; the weekday key uses the DayOfWeek number, which is 0 for Sunday.
            if (Plugin.RealDate.Value)
            {
                System.DateTime now = System.DateTime.Now;
                text.AppendLine("- " + Lang.Get("ctx.real_time",
                    ("date", now.ToString("yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture)),
                    ("weekday", Lang.Get("weekday." + (int)now.DayOfWeek)),
                    ("time", now.ToString("HH:mm", System.Globalization.CultureInfo.InvariantCulture))));
            }

            // Only the players' scouts are listed, so a carrier who is not one of them is not found
            // in the names and shows as "?".
            var scouts = ScoutNames.All(withColour: true);
            Character holder = place?.Carrier;
            // The carrier's name is "?" when nobody carries it or the carrier is missing from the
            // scout names.
            string who = holder != null && scouts.TryGetValue(holder, out string name) ? name : "?";
            BingBongSpot spot = place?.Spot ?? BingBongSpot.Ground;
            // With no carrier, only a backpack lying on the ground gets its own line and every
            // other spot reads as "nobody holds". With a carrier, the spot picks pocket, backpack
            // or a plain holder line.
            text.AppendLine("- " + (holder == null && spot != BingBongSpot.GroundBackpack
                ? Lang.Get("ctx.nobody_holds")
                : spot == BingBongSpot.Pocket ? Lang.Get("ctx.in_pocket", ("who", who))
                : spot == BingBongSpot.Backpack ? Lang.Get("ctx.in_backpack", ("who", who))
                : spot == BingBongSpot.GroundBackpack ? Lang.Get("ctx.in_ground_backpack")
                : Lang.Get("ctx.holder", ("who", who))));

            // A name line is added only when the item's name differs from its default name.
            if (SelfName(place?.Instance != null ? place.Instance.item : null) is string own)
                text.AppendLine("- " + Lang.Get("ctx.self_name", ("name", own)));

            if (place != null && BingBongJournal.Describe(place.Id) is string journal)
                text.AppendLine("- " + journal);

            text.AppendLine("- " + Lang.Get("ctx.scouts", ("count", scouts.Count)));

            // This note replaces the distance in the carrier's own scout line.
            string yours = spot == BingBongSpot.Pocket ? Lang.Get("ctx.has_you_pocket")
                : spot == BingBongSpot.Backpack ? Lang.Get("ctx.has_you_backpack")
                : Lang.Get("ctx.holds_you");
            foreach (var scout in scouts)
                text.AppendLine("  - " + DescribeScout(scout.Key, scout.Value, holder, yours, origin));

            if (Commentator.Status(origin) is string status)
                text.AppendLine("- " + status);

            if (BingBongAI.Pigs.PigsLink.Describe(origin, place?.Carrier) is string pigs)
                text.AppendLine("- " + pigs);

            return text.ToString().TrimEnd();
        }

        private static string DescribeScout(Character scout, string name, Character holder, string carrierNote,
            Vector3 origin)
        {
            var parts = new System.Collections.Generic.List<string>();
            // The carrier gets the note instead of a distance, and dead scouts get no distance.
            // The state follows a fixed priority: dead, then passed out, then climbing, then ok.
            if (scout == holder)
                parts.Add(carrierNote);
            else if (!scout.data.dead)
                parts.Add(Lang.Get("ctx.distance", ("m", Mathf.RoundToInt(Vector3.Distance(origin, scout.Center) * CharacterStats.unitsToMeters))));

            CharacterData data = scout.data;
            parts.Add(data.dead ? Lang.Get("ctx.dead")
                : data.passedOut || data.fullyPassedOut ? Lang.Get("ctx.passed_out")
                : data.isClimbing ? Lang.Get("ctx.climbing")
                : Lang.Get("ctx.ok"));

            string line = name + ": " + string.Join(", ", parts) + ".";

            // Dead scouts stop here, without statuses, hand item or pockets.
            if (data.dead)
                return line;

            line += " " + Statuses(scout);

            Item held = data.currentItem;
            if (held != null)
                line += " " + Lang.Get("ctx.hand", ("item", SafeName(() => held.GetItemName())));

            string pockets = Pockets(scout);
            if (pockets != null)
                line += " " + pockets;

            return line;
        }

        private static string Statuses(Character scout)
        {
            CharacterAfflictions afflictions = scout.refs.afflictions;
            var active = new System.Collections.Generic.List<(float value, string text)>();
            if (afflictions != null)
            {
                // Every status type is read, and those at or above the threshold are kept and
                // sorted from highest value down. The label is the localized text or the lowercase
                // type name, so 0.456 becomes 46%.
                foreach (CharacterAfflictions.STATUSTYPE type in System.Enum.GetValues(typeof(CharacterAfflictions.STATUSTYPE)))
                {
                    float value = afflictions.GetCurrentStatus(type);
                    if (value >= StatusThreshold)
                        active.Add((value, $"{Lang.Find("status." + type) ?? type.ToString().ToLowerInvariant()} {Mathf.RoundToInt(value * 100f)}%"));
                }
            }
            return active.Count == 0 ? Lang.Get("ctx.no_statuses")
                : Lang.Get("ctx.statuses", ("list", string.Join(", ",
                    active.OrderByDescending(f => f.value).Select(f => f.text))));
        }

        // What a scout carries in their pockets, apart from what is in their hand.
        private static string Pockets(Character scout)
        {
            Player player;
            try
            {
                // If reading the player throws, the scout is treated as having no pockets.
                player = scout.player;
            }
            catch (System.Exception)
            {
                return null;
            }

            if (player == null || player.itemSlots == null)
                return null;

            // The selected slot is only set aside while something is in hand, so the hand item is
            // not listed again among the pockets.
            Optionable<byte> held = scout.data.currentItem != null && scout.refs.items != null
                ? scout.refs.items.currentSelectedSlot
                : Optionable<byte>.None;

            var pockets = new System.Collections.Generic.List<string>();
            foreach (ItemSlot slot in player.itemSlots)
            {
                if (slot != null && held.IsSome && slot.itemSlotID == held.Value)
                    continue;
                // Empty or unreadable slots still add an "empty" entry, so the list shows every
                // slot.
                if (slot == null || slot.IsEmpty() || slot.prefab == null)
                    pockets.Add(Lang.Get("ctx.empty"));
                else
                    pockets.Add(SafeName(() => slot.data != null ? slot.prefab.GetItemName(slot.data) : slot.prefab.GetName()));
            }

            string text = Lang.Get("ctx.pockets", ("list", string.Join(", ", pockets)));
            // The backpack is noted only by its presence, not by its contents.
            if (player.backpackSlot != null && !player.backpackSlot.IsEmpty())
                text += " " + Lang.Get("ctx.backpack");
            return text;
        }

        private static string SelfName(Item self)
        {
            if (self == null)
                return null;
            try
            {
                string name = self.GetItemName();
                // A name equal to the default name counts as no own name; any exception also gives
                // null.
                return name != self.GetName() ? name : null;
            }
            catch (System.Exception)
            {
                return null;
            }
        }

        public static string Place(MapHandler map)
        {
            Segment segment = map.GetCurrentSegment();
            // Segments up to Alpine prefer a localized biome name; otherwise the segment's
            // localized name or its enum name is used.
            if (segment <= Segment.Alpine)
            {
                string biome = Lang.Find("place." + map.GetCurrentBiome());
                if (biome != null)
                    return biome;
            }
            return Lang.Find("place." + segment) ?? segment.ToString();
        }

        private static string TimeOfDay()
        {
            DayNightManager day = DayNightManager.instance;
            if (day == null)
                return null;

            // The time wraps at 24 hours, and the fraction becomes minutes: 13.75 gives 13:45, and
            // 25.5 gives 01:30.
            float time = day.timeOfDay % 24f;
            int hours = Mathf.FloorToInt(time);
            int minutes = Mathf.FloorToInt((time - hours) * 60f);
            string clock = string.Format(System.Globalization.CultureInfo.InvariantCulture, "{0:00}:{1:00}", hours, minutes);
            string part = Lang.Get("ctx.part." + day.TimeOfDayString());
            return Lang.Get("ctx.time", ("day", day.dayCount), ("part", part), ("time", clock));
        }

        // An item that cannot be read must not blank out the whole context.
        private static string SafeName(System.Func<string> name)
        {
            try
            {
                string value = name();
                // A blank name becomes "?", and a thrown exception is logged and also gives "?".
                return string.IsNullOrWhiteSpace(value) ? "?" : value;
            }
            catch (System.Exception ex)
            {
                Plugin.Verbose("Item name failed: " + ex.Message);
                return "?";
            }
        }
    }
}
