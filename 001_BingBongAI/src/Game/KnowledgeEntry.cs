using System.Collections.Generic;
using Photon.Pun;

namespace BingBongAI.Game;

/// <summary>One entry in the assistant's store.</summary>
internal sealed record KnowledgeEntry(
    string Title,
    IReadOnlyList<string> Keys,
    string Text,
    IReadOnlyList<string>? Gate = null);
