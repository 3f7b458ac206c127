using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace BingBongAI.Game;

/// <summary>
/// Finds the knowledge entries whose keys match the words of a message, ranked by
/// the weight of the stems that match.
///
/// Keys are stems rather than whole words. A Cyrillic word loses its ending, so a key
/// выиграл also finds выиграет. A CJK word is kept whole and is matched anywhere inside
/// a word, because such text has no spaces between its words.
/// An entry with a gate is only found when its gate matches as well.
/// </summary>
internal sealed class KnowledgeIndex
{
    private const int MinScore = 4;

    private static readonly HashSet<string> s_skip =
        new() { "the", "and", "for", "with", "это", "для", "как", "что" };
    private readonly List<(KnowledgeEntry entry, string[] keys, string[] gate)> _entries;

    public KnowledgeIndex(IEnumerable<KnowledgeEntry> entries)
    {
        // An entry whose keys are all skip words or too short has no stems, so it could never
        // score and is dropped here.
        _entries = entries
            .Select(entry => (entry, StemsOf(entry.Keys), entry.Gate is null ? null : StemsOf(entry.Gate)))
            .Where(item => item.Item2.Length > 0)
            .ToList();
    }

    private static string[] StemsOf(IEnumerable<string> keys) =>
        keys.SelectMany(Words).Where(word => !s_skip.Contains(word)).Select(Stem).Distinct().ToArray();

    public int Count => _entries.Count;

    /// <summary>
    /// Entries whose gate matches none of the words are left out. The rest are scored
    /// by the weight of their matching key and gate stems and kept from MinScore up.
    /// Equal scores fall back to the title, so the order is stable.
    /// </summary>
    public List<KnowledgeEntry> Find(string line, int max)
    {
        List<string> words = Words(line).Distinct().ToList();
        if (words.Count == 0)
            return new List<KnowledgeEntry>();
        int Score(IEnumerable<string> stems) =>
            stems.Where(stem => words.Any(word => Matches(word, stem))).Sum(Weight);
        return _entries
            .Where(item => item.gate is null || Score(item.gate) > 0)
            .Select(item => (item.entry, matched: Score(item.keys) + (item.gate is null ? 0 : Score(item.gate))))
            .Where(scored => scored.matched >= MinScore)
            .OrderByDescending(scored => scored.matched)
            .ThenBy(scored => scored.entry.Title, StringComparer.Ordinal)
            .Take(max)
            .Select(scored => scored.entry)
            .ToList();
    }

    /// <summary>
    /// A CJK stem weighs twice its length, any other stem its length; neither weighs
    /// less than MinScore.
    /// </summary>
    private static int Weight(string stem) => WithoutSpaces(stem[0]) ? System.Math.Max(MinScore, stem.Length * 2) : stem.Length > MinScore - 1 ? stem.Length : MinScore;

    /// <summary>
    /// A CJK stem matches anywhere inside a word. A stem of four letters or more matches
    /// the start of a word, so it reaches the word's endings; a shorter one only the
    /// whole word.
    /// </summary>
    private static bool Matches(string word, string stem) =>
        WithoutSpaces(stem[0]) ? word.IndexOf(stem, StringComparison.Ordinal) >= 0
        : stem.Length > MinScore - 1 ? word.StartsWith(stem, StringComparison.Ordinal)
        : word == stem;

    /// <summary>
    /// Words of up to four letters are kept whole, words of five or six lose one letter,
    /// longer words two. A CJK word is kept as it is.
    /// </summary>
    public static string Stem(string word) => WithoutSpaces(word[0]) ? word
        : word.Length <= 4 ? word
        : word.Length <= 6 ? word[..^1]
        : word[..^2];

    /// <summary>
    /// The lowercase words of a text: runs of letters and digits, with ё read as е.
    /// A word also ends where the text switches between CJK and other letters.
    /// A CJK word may be a single character; any other word needs two.
    /// </summary>
    public static IEnumerable<string> Words(string text)
    {
        StringBuilder word = new();
        bool signs = false;
        foreach (char ch in text + " ")
        {
            bool letter = char.IsLetterOrDigit(ch);
            // Switching between CJK and other letters ends the word, so "mvp冠军" yields "mvp" and
            // "冠军".
            if (!letter || word.Length > 0 && WithoutSpaces(ch) != signs)
            {
                // The trailing space appended to the text flushes the last word. A single Latin or
                // Cyrillic letter is dropped, but a lone CJK character is a word.
                if (word.Length >= (signs ? 1 : 2))
                    yield return word.ToString();
                word.Clear();
            }
            if (letter)
            {
                word.Append(ch == 'ё' || ch == 'Ё' ? 'е' : char.ToLowerInvariant(ch));
                signs = WithoutSpaces(ch);
            }
        }
    }

    /// <summary>Kana and CJK ideographs, which are written without spaces between words.</summary>
    private static bool WithoutSpaces(char c) => c >= 0x3040 && c <= 0x30FF || c >= 0x3400 && c <= 0x4DBF ||
                                                   c >= 0x4E00 && c <= 0x9FFF || c >= 0xF900 && c <= 0xFAFF;

}
