// Stand-in for the game's status effects (namespace Peak.Afflictions) that an item applies when used: what each
// one does, as GameKnowledge reads it. Only the members BingBongAI calls.
namespace Peak.Afflictions
{
    public abstract class Affliction
    {
        /// <summary>How long the effect lasts, in seconds; under one it is instant.</summary>
        public float totalTime;
    }

    public class Affliction_AdjustStatus : Affliction
    {
        public CharacterAfflictions.STATUSTYPE statusType;
        public float statusAmount;
    }

    public class Affliction_AddBonusStamina : Affliction
    {
        public float staminaAmount;
    }

    public class Affliction_ClearAllStatus : Affliction { }
}
