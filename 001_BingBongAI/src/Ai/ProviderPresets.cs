using System;
using System.Collections.Generic;
using System.Linq;

namespace BingBongAI.Ai;

/// <summary>A model that a service serves at its own address. Most of a
/// catalogue is one address, but routers such as kie.ai give every model a
/// path of its own - and a different protocol besides.</summary>
internal sealed record ModelRoute(string Model, string BaseUrl, ThinkingControl Thinking);

/// <summary>A known AI service: where it lives, which key it takes, and what it offers.</summary>
/// <remarks>"server" is not a preset. It is the server's own model, borrowed as you'd borrow
/// anyone else's over HTTP. It stands here because the settings screen walks this list for
/// every service that can be picked, and the server is one of them.</remarks>
internal sealed record ProviderPreset(
    string Id,
    string Name,
    string BaseUrl,
    string DefaultModel,
    bool NeedsKey,
    string KeyPage,
    ChatProtocol Protocol = ChatProtocol.OpenAiCompatible,
    ThinkingControl Thinking = ThinkingControl.ReasoningEffortNone)
{
    /// <summary>Any address you know.</summary>
    public const string CustomId = "custom";

    /// <summary>The server's model.</summary>
    public const string ServerId = "server";

    /// <summary>The models the picker offers first.</summary>
    public string[] KnownModels { get; init; } = Array.Empty<string>();

    /// <summary>Further models the picker offers behind a field.</summary>
    public string[] MoreModels { get; init; } = Array.Empty<string>();

    /// <summary>The text a model's name must hold to be offered; none keeps every model.</summary>
    public string ModelFilter { get; init; }

    /// <summary>The Your Keys file this preset shares, when it shares one. Gemini and
    /// Gemma stand on the same generativelanguage.googleapis.com access: the key is one thing
    /// however many presets ask for it, so each asks under the same name and the one key reaches
    /// both.</summary>
    public string KeyId { get; init; } = "";

    /// <summary>Fold the prompt into the first turn instead of sending it
    /// as its own system message. Some providers will not give a model system instructions at
    /// all.</summary>
    public bool FoldSystemPrompt { get; init; }

    /// <summary>A service on the user's own machine.</summary>
    public bool IsLocal { get; init; }

    /// <summary>The kie.ai router.</summary>
    public bool Kie { get; init; }

    /// <summary>The fal.ai router.</summary>
    public bool Fal { get; init; }

    /// <summary>Models this service serves at addresses of their own.</summary>
    public ModelRoute[] Routes { get; init; } = Array.Empty<ModelRoute>();

    /// <summary>The text key the service's name is shown under, when it has no name of its own.</summary>
    public string NameKey { get; init; }

    /// <summary>Whether the service's own model list is asked for.</summary>
    public bool ListsModels { get; init; } = true;

    public static readonly IReadOnlyList<ProviderPreset> All = new[]
    {
        // DeepSeek reasons by default, and "Action: Go" is the whole voice line.
        // Thinking is off unless a model truly takes the switch off.
        new ProviderPreset(
            "deepseek", "DeepSeek", "https://api.deepseek.com", "deepseek-flash",
            true, "platform.deepseek.com",
            Thinking: ThinkingControl.ThinkingDisabled)
        { KnownModels = new[] { "deepseek-flash", "deepseek-v4-pro" } },

        // Anthropic speaks their Messages protocol, not OpenAi's.
        new ProviderPreset(
            "claude", "Claude", "https://api.anthropic.com/v1", "",
            true, "platform.claude.com",
            ChatProtocol.Anthropic, ThinkingControl.EffortLow),

        // Gemini offers its models at an OpenAI address.
        new ProviderPreset(
            "gemini", "Gemini", "https://generativelanguage.googleapis.com/v1beta/openai", "",
            true, "aistudio.google.com",
            Thinking: ThinkingControl.ReasoningEffortLow)
        { ModelFilter = "gemini" },

        new ProviderPreset(
            "gemma", "Gemma", "https://generativelanguage.googleapis.com/v1beta/openai", "",
            true, "aistudio.google.com",
            Thinking: ThinkingControl.Default)
        { ModelFilter = "gemma", KeyId = "gemini", FoldSystemPrompt = true },

        // Z.ai's GLM is the flagship worked with agents and tools.
        new ProviderPreset(
            "glm", "GLM (Z.ai)", "https://api.z.ai/api/paas/v4", "glm-5.3",
            true, "z.ai",
            Thinking: ThinkingControl.ThinkingDisabled)
        {
            // Both services list every model they serve, coding plans included, which
            // walks the picker off in thirty directions.
            ListsModels = false,
            KnownModels = new[]
            {
                "glm-5.3", "glm-5.3-flashx", "glm-5.3-flash", "glm-5.2", "glm-5.1",
                "glm-5", "glm-4.7", "glm-4.7-flashx", "glm-4.7-flash", "glm-4.6",
                "glm-4.5-air", "glm-4.5-flash",
            },
        },

        new ProviderPreset(
            "xai", "Grok (xAI)", "https://api.x.ai/v1", "",
            true, "console.x.ai",
            Thinking: ThinkingControl.Default),
        new ProviderPreset(
            "openai", "OpenAI", "https://api.openai.com/v1", "",
            true, "platform.openai.com",
            Thinking: ThinkingControl.ReasoningEffortNone),

        // OpenRouter lists every model it routes, hundreds of them - the picker names a few its
        // stock is known to serve, offers the rest behind a field, and still takes a typed name.
        //   deepseek/deepseek-v4.1-flash   155 ms  45 tok/s   reasons out loud: needs the cap
        //   minimax/minimax-m2-her          88 ms  86 tok/s   short answers that read like a person
        //   anthropic/claude-haiku-5.5      38 ms 128 tok/s   the floor: if even this hangs, it's us
        //   anthropic/claude-sonnet-5.5     60 ms 102 tok/s   Claude thinks unless we say not to
        // The other 100 all sit above it.
        new ProviderPreset(
            "openrouter", "OpenRouter", "https://openrouter.ai/api/v1", "",
            true, "openrouter.ai",
            Thinking: ThinkingControl.RouterEffortNone)
        {
            ListsModels = false,
            KnownModels = new[]
            {
                "deepseek/deepseek-v4.1-flash", "anthropic/claude-haiku-5.5",
                "anthropic/claude-sonnet-5.5", "minimax/minimax-m2-her",
            },
            MoreModels = new[]
            {
                "nvidia/nemotron-3-ultra-550b-a55b:free", "thinkingmachines/inkling:free",
                "google/gemma-4-31b-it:free", "openai/gpt-6-luna", "z-ai/glm-5.3",
                "xiaomi/mimo-v2.6-flash", "minimax/minimax-m3.1-flash",
                "mistralai/mistral-large-2512",
            },
        },

        new ProviderPreset(
            "groq", "Groq", "https://api.groq.com/openai/v1", "",
            true, "console.groq.com",
            Thinking: ThinkingControl.ReasoningEffortNone)
        { KnownModels = new[] { "openai/gpt-oss-120b", "openai/gpt-oss-20b", "qwen/qwen3.8-27b" } },

        new ProviderPreset(
            "mistral", "Mistral", "https://api.mistral.ai/v1", "",
            true, "console.mistral.ai",
            Thinking: ThinkingControl.ReasoningEffortNone),

        // The one replier that never waits: it lies behind the user's own network.
        new ProviderPreset(
            "lmstudio", "LM Studio", "http://localhost:1234/v1", "",
            false, "",
            Thinking: ThinkingControl.ReasoningEffortNone)
        { IsLocal = true },
        new ProviderPreset(
            "ollama", "Ollama", "http://localhost:11434/v1", "",
            false, "",
            Thinking: ThinkingControl.ReasoningEffortNone)
        { IsLocal = true },

        // kie.ai serves its whole catalogue on its own address, but different providers answer
        // there, so the picker routes each model to its own path below. GPT-6 Luna and GPT-6.1 Sol
        // take /codex/v1 (OpenAI's Responses protocol), Claude takes /claude/v1 (Anthropic
        // Messages), and Gemini 3 Flash keeps its own address.
        //   gpt-6-luna             70 ms  73 tok/s   the point of this preset
        //   gemini-3-8-flash      114 ms 152 tok/s
        //   claude-haiku-5-5      485 ms  91 tok/s   10 ms/token, no wait in it
        //   claude-sonnet-5-5     676 ms  79 tok/s
        //   deepseek-v4-1-flash   799 ms  47 tok/s   reasons out loud first
        new ProviderPreset(
            "kie", "kie.ai", "https://api.kie.ai/openai/v1", "deepseek-v4-1-flash",
            true, "kie.ai/api-key",
            Thinking: ThinkingControl.ReasoningEffortNone)
        {
            Kie = true,
            ListsModels = false,
            Routes = new[]
            {
                new ModelRoute("deepseek-v4-1-flash", "https://api.kie.ai/openai/v1", ThinkingControl.ThinkingDisabled),
                new ModelRoute("gpt-6-luna", "https://api.kie.ai/codex/v1", ThinkingControl.ReasoningEffortLow),
                new ModelRoute("gpt-6-1-sol", "https://api.kie.ai/codex/v1", ThinkingControl.ReasoningEffortLow),
                new ModelRoute("claude-haiku-5-5", "https://api.kie.ai/claude/v1", ThinkingControl.EffortLow),
                new ModelRoute("claude-sonnet-5-5", "https://api.kie.ai/claude/v1", ThinkingControl.EffortLow),
                new ModelRoute("gemini-3-8-flash", "https://api.kie.ai/gemini-3-8-flash-openai/v1", ThinkingControl.ReasoningEffortLow),
                new ModelRoute("gemini-3-1-pro", "https://api.kie.ai/gemini-3.1-pro/v1", ThinkingControl.ReasoningEffortLow),
                new ModelRoute("grok-4-7", "https://api.kie.ai/grok/v1", ThinkingControl.ReasoningEffortLow),
                new ModelRoute("kimi-k3", "https://api.kie.ai/openai/v1", ThinkingControl.ReasoningEffortLow),
            },
            KnownModels = new[]
            {
                "deepseek-v4-1-flash", "gpt-6-luna", "gpt-6-1-sol",
                "claude-haiku-5-5", "claude-sonnet-5-5",
                "gemini-3-8-flash", "gemini-3-1-pro",
                "grok-4-7", "kimi-k3",
            },
        },

        // fal.ai serves OpenRouter's Router - one base that hands every request to a model of the
        // owl's choosing on the way out - so its addresses are fal's own, /openrouter/router/
        // openai/v1 here.
        new ProviderPreset(
            "fal", "fal.ai", "https://fal.run/openrouter/router/openai/v1", "deepseek/deepseek-v4.1-flash",
            true, "fal.ai/dashboard/keys",
            ChatProtocol.OpenAiCompatible, ThinkingControl.RouterEffortNone)
        {
            Fal = true,
            ListsModels = false,
            Routes = new[]
            {
                new ModelRoute("deepseek/deepseek-v4.1-flash", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortNone),
                new ModelRoute("openai/gpt-6-luna", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortLow),
                new ModelRoute("openai/gpt-6.1-sol", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortLow),
                new ModelRoute("anthropic/claude-haiku-5.5", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortNone),
                new ModelRoute("anthropic/claude-sonnet-5.5", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortNone),
                new ModelRoute("google/gemini-3.8-flash", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortLow),
                new ModelRoute("x-ai/grok-4.7", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortNone),
                new ModelRoute("z-ai/glm-5.3", "https://fal.run/openrouter/router/openai/v1", ThinkingControl.RouterEffortNone),
            },
            KnownModels = new[]
            {
                "deepseek/deepseek-v4.1-flash", "openai/gpt-6-luna", "openai/gpt-6.1-sol",
                "anthropic/claude-haiku-5.5", "anthropic/claude-sonnet-5.5",
                "google/gemini-3.8-flash", "x-ai/grok-4.7", "z-ai/glm-5.3",
            },
        },

        // A service the user points the add-on at. No address is assumed: the project's own host
        // is not known yet, and no one else's should be.
        new ProviderPreset(
            ServerId, "", "", "",
            false, "")
        { NameKey = "settings.custom_server" },

        new ProviderPreset(
            CustomId, "", "", "",
            false, "")
        { NameKey = "settings.custom" },
    };

    /// <summary>True for the service at an address the user knows.</summary>
    public bool IsCustom => Id == CustomId;

    /// <summary>True for a service whose own address the user types in: the server, or any
    /// service they reach directly.</summary>
    public bool OwnAddress => IsCustom || Id == ServerId;

    /// <summary>True where the settings screen asks for an address: every service with an
    /// address of its own, and OpenRouter.</summary>
    public bool TypedIn => OwnAddress || Id == "openrouter";

    /// <summary>The Your Keys file this service's key is asked for under and read from: its
    /// own, unless it has none.</summary>
    public string KeyName => KeyId.Length > 0 ? KeyId : Id;

    /// <summary>Whether <paramref name="url"/> names an address a ready-made service already
    /// uses - its own or one of its routes. The hand-typed services are not among them: an
    /// address someone typed in may be anyone's, so the turn is asked rather than claimed.</summary>
    public static bool IsReadyMade(string url)
    {
        var trimmed = url.Trim().TrimEnd('/');
        // The server and custom entries are skipped, and their BaseUrl is empty anyway; the Length
        // check below also keeps any other empty address from matching an empty or blank input.
        // Each preset's route addresses are searched along with its own BaseUrl, so a kie.ai path
        // such as "/codex/v1" counts as ready-made even though no preset lists it as its BaseUrl.
        // Duplicates, as fal.ai's routes all share one address, cost only a repeat comparison. A
        // null url throws on Trim.
        return All.Where(p => !p.OwnAddress)
                  .SelectMany(p => p.Routes.Select(r => r.BaseUrl).Append(p.BaseUrl))
                  .Any(known => known.Length > 0
                           && string.Equals(known.TrimEnd('/'), trimmed, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>A preset by its Id, whatever case the user's file wrote it in; the first preset
    /// when the id names none.</summary>
    public static ProviderPreset Find(string id) =>
        All.FirstOrDefault(p => string.Equals(p.Id, id, StringComparison.OrdinalIgnoreCase)) ?? All[0];

    /// <summary>The address this service calls <paramref name="model"/> at - its own route, when the
    /// router splits its catalogue across several; null when the model has no route.</summary>
    public string BaseUrlFor(string model) =>
        Routes.FirstOrDefault(r => string.Equals(r.Model, model.Trim(), StringComparison.OrdinalIgnoreCase))?.BaseUrl;

    /// <summary>The thinking convention this service uses for <paramref name="model"/>: its route's
    /// own, when the router runs the same model behind more than one protocol; otherwise the
    /// service's, which is every other model's</summary>
    public ThinkingControl ThinkingFor(string model) =>
        Routes.FirstOrDefault(r => string.Equals(r.Model, model.Trim(), StringComparison.OrdinalIgnoreCase))?.Thinking
        ?? Thinking;

    /// <summary>How this model is spoken on <paramref name="baseUrl"/>. kie.ai runs one catalogue
    /// behind several doors: "/claude/v1" takes the same Anthropic-shaped Claude requests the
    /// protocol already builds, and "/openai/v1", "/codex/v1" and "/grok/v1" take OpenAI's
    /// Responses protocol. Its other addresses take plain OpenAI-compatible requests; every
    /// other service keeps its own protocol.</summary>
    public ChatProtocol ProtocolFor(string baseUrl)
    {
        // Only kie.ai splits one catalogue across protocols by path; every other preset, fal.ai
        // included, answers with its own Protocol whatever address it is handed.
        if (!Kie) { return Protocol; }
        var trimmed = baseUrl.Trim().TrimEnd('/').ToLowerInvariant();
        // Checked before the OpenAI suffixes so an address ending in "/claude/v1" can only ever
        // mean Anthropic; the suffixes do not overlap, but the order keeps that rule plain if one
        // is added.
        if (trimmed.EndsWith("/claude/v1", StringComparison.Ordinal))
        {
            return ChatProtocol.Anthropic;
        }
        if (trimmed.EndsWith("/openai/v1", StringComparison.Ordinal)
            || trimmed.EndsWith("/codex/v1", StringComparison.Ordinal)
            || trimmed.EndsWith("/grok/v1", StringComparison.Ordinal))
        {
            return ChatProtocol.OpenAiResponses;
        }
        return ChatProtocol.OpenAiCompatible;
    }

    /// <summary>The models to offer: every one, or only those this service's own names keep.</summary>
    public IEnumerable<string> Filter(IEnumerable<string> models) =>
        ModelFilter is null ? models : models.Where(m => m.Contains(ModelFilter, StringComparison.OrdinalIgnoreCase));
}
