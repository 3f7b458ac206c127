namespace BingBongAI.Ai;

/// <summary>
/// How the request body asks the model to limit its pre-answer reasoning;
/// <see cref="Default"/> sends no control at all.
/// </summary>
internal enum ThinkingControl
{
    /// <summary>No reasoning control in the request.</summary>
    Default,

    ReasoningEffortNone,

    ReasoningEffortLow,

    ThinkingDisabled,

    EffortLow,

    RouterEffortNone,

    RouterEffortLow
}
