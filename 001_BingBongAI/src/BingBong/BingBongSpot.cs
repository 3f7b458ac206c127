namespace BingBongAI.BingBong;

/// <summary>
/// Where the Bing Bong item is.
/// </summary>
internal enum BingBongSpot
{
    Hand,
    Ground,
    Pocket,
    Backpack,
    GroundBackpack,
}
