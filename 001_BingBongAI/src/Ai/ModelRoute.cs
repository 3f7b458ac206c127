#nullable enable
namespace BingBongAI.Ai;

/// <summary>The model to use for one call, and the endpoint that serves it.</summary>
internal sealed record ModelRoute(string Model, string BaseUrl, ThinkingControl Thinking);
