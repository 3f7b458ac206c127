namespace BingBongAI.Ai;

/// <summary>
/// The API dialect a provider speaks.
/// </summary>
internal enum ChatProtocol
{
    /// <summary>OpenAI chat-completions or any compatible /chat/completions endpoint.</summary>
    OpenAiCompatible,

    /// <summary>Anthropic Messages.</summary>
    Anthropic,

    /// <summary>ElevenLabs.</summary>
    ElevenLabs,

    /// <summary>OpenAI Responses API.</summary>
    OpenAiResponses,

    /// <summary>Google Generative AI.</summary>
    Google,
}
