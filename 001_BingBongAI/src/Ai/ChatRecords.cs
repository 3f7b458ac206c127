#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using UnityEngine.Networking;

namespace BingBongAI.Ai;

/// <summary>One message of OpenAI‑style conversation history.</summary>
internal sealed record ChatMessage(string Role, string Content)
{
    public static ChatMessage System(string content) => new("system", content);
    public static ChatMessage User(string content) => new("user", content);
    public static ChatMessage Assistant(string content) => new("assistant", content);
}

/// <summary>A completion target: where it lives, what model, and how to authenticate.</summary>
internal sealed record ChatEndpoint(
    string BaseUrl, string Model, string ApiKey,
    ChatProtocol Protocol = ChatProtocol.OpenAiCompatible, bool Kie = false, bool Fal = false)
{
    /// <summary>
    /// A URL on this endpoint. A <c>localhost</c> host is rewritten to <c>127.0.0.1</c>.
    /// </summary>
    public Uri Url(string path)
    {
        var b = new UriBuilder(BaseUrl.Trim().TrimEnd('/') + "/" + path);
        if (string.Equals(b.Host, "localhost", StringComparison.OrdinalIgnoreCase)) b.Host = "127.0.0.1";
        return b.Uri;
    }

    /// <summary>Loopback or a .local host.</summary>
    public bool IsLocal
    {
        get
        {
            // A base URL that does not parse as absolute counts as not local rather than throwing.
            if (!Uri.TryCreate(BaseUrl.Trim(), UriKind.Absolute, out var uri)) return false;
            return uri.IsLoopback || uri.Host.EndsWith(".local", StringComparison.OrdinalIgnoreCase);
        }
    }
}

/// <summary>Sampling + timing knobs for one request.</summary>
internal sealed record ChatOptions(
    int MaxTokens, float Temperature, TimeSpan Timeout,
    ThinkingControl Thinking = ThinkingControl.ReasoningEffortNone,
    // Fold the system prompt into the user turn instead of sending it as a system role.
    bool FoldSystemPrompt = false);

/// <summary>The assistant's text plus generation metadata.</summary>
internal sealed record ChatReply(
    string Text, string FinishReason,
    int PromptTokens, int CompletionTokens,
    bool Reasoned, TimeSpan Elapsed);

internal sealed class ChatException(ChatErrorKind kind, string message, Exception? inner = null)
    : Exception(message, inner)
{
    public ChatErrorKind Kind { get; } = kind;
}

/// <summary>
/// Builds the request that asks a model to summarise the conversation into the character's
/// memory, and cleans the model's answer into a bounded list of bullet lines.
/// </summary>
internal static class MemorySummary
{
    public static List<ChatMessage> BuildRequest(
        string system, string requestTemplate, string? summary,
        IEnumerable<string> dialogue, IEnumerable<string> events, string none) => new(2)
    {
        ChatMessage.System(system),
        ChatMessage.User(requestTemplate
            .Replace("{summary}", string.IsNullOrWhiteSpace(summary) ? none : summary.Trim())
            .Replace("{dialogue}", Lines(dialogue, none))
            .Replace("{events}", Lines(events.Select(e => "- " + e), none)))
    };

    /// <summary>Turns each non-empty line that is not a heading into a bullet, up to <paramref name="maxChars"/> in total.</summary>
    public static string Clean(string raw, int maxChars)
    {
        // Reasoning is stripped first, then bold and code markers are removed, so a "**1. x**"
        // line still loses its number below.
        var text = ReplyCleaner.StripThinking(raw ?? "").Replace("**", "").Replace("`", "");
        var lines = new List<string>();
        foreach (var line in text.Split('\n'))
        {
            var l = line.Trim().TrimStart('-', '•', '*', ' ').Trim();
            var n = l.IndexOf(". ");
            // Strips a one- or two-digit list number such as "1. " or "12. "; a longer digit run
            // or a dot in column zero is left as text.
            if (n > 0 && n <= 2 && l[..n].All(char.IsDigit)) l = l[(n + 2)..].Trim();   // "1. when …"
            // Lines ending in a colon are treated as headings and dropped, so the output holds
            // only bullet lines.
            if (l.Length == 0 || l.EndsWith(":")) continue;
            lines.Add("- " + l);
        }
        var sb = new StringBuilder();
        foreach (var l in lines)
        {
            // Counts the joining newline even for the first line, so a line is kept only if it
            // fits whole; the first line that overflows ends the list and no later shorter line is
            // tried.
            if (sb.Length + l.Length + 1 > maxChars) break;
            if (sb.Length > 0) sb.Append('\n');
            sb.Append(l);
        }
        return sb.ToString();
    }

    private static string Lines(IEnumerable<string> lines, string none)
    {
        // Blank entries are skipped, and if none remain the placeholder gets the none text instead
        // of an empty string.
        var l = string.Join("\n", lines.Where(l => !string.IsNullOrWhiteSpace(l)));
        return l.Length > 0 ? l : none;
    }
}
