namespace BingBongAI.BingBong;

/// <summary>
/// One event in the world journal.
/// </summary>
internal enum JournalEvent
{
    PickedUp,
    Pocketed,
    Dropped,
    Thrown,
    FellOut,
    Fell,
    Smoking,
    TakenOffFire,
    Cooked,
    Exploded,
    Wet,
    Reached,
    Basketball,
    Photo,
    Hoop,
}
