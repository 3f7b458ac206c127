namespace BingBongAI.Net;

/// <summary>
/// What an ask carries: a question, a squeeze, or a voice recording.
/// </summary>
internal enum AskKind : byte
{
    Question,
    Squeeze,
    Voice,
}
