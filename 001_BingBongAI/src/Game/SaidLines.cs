using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.RegularExpressions;

namespace BingBongAI.Game;

/// <summary>
/// The last lines the bot has said, up to Keep of them, and which basketball legends
/// those lines name.
/// </summary>
internal sealed class SaidLines
{
    private const int Keep = 30;
    private readonly List<string> _lines = new();

    private static Regex Legend(string pattern) => new(pattern, RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly (string name, Regex legend)[] s_legends =
    {
        ("jordan", Legend(@"джордан|jordan|乔丹|喬丹")),
        ("kobe", Legend(@"коби(?!\w)|брайант|kobe|bryant|科比|柯比|布莱恩特|布萊恩")),
        ("lebron", Legend(@"леброн|lebron|勒布朗|雷霸龙|雷霸龍|詹姆斯")),
        ("dirk", Legend(@"новицки|дирк(а|у|ом|е)?(?!\w)|nowitzki|dirk(?!\w)|诺维茨基|諾威斯基|諾維茨基|德克")),
        ("jokic", Legend(@"йокич|joki[cć]|约基奇|約基奇")),
    };

    public int Count => _lines.Count;

    public void Add(string line)
    {
        // Oldest lines go first, so at most Keep lines are held, and the legend counts only see
        // those.
        _lines.Add(line);
        if (_lines.Count > Keep)
            _lines.RemoveAt(0);
    }

    public void Clear() => _lines.Clear();

    /// <summary>
    /// A count larger than the number of held lines returns them all. A count of zero or less
    /// returns an empty list.
    /// </summary>
    public List<string> Last(int count) => _lines.Skip(Math.Max(0, _lines.Count - count)).ToList();

    /// <summary>
    /// How many of the kept lines name each legend, in any of its spellings, the most
    /// named first. Legends that are not named are left out.
    /// </summary>
    public List<(string, int)> Legends() => s_legends.Select(legend =>
            (legend.name, _lines.Count(line => legend.legend.IsMatch(line)))).Where(legend => legend.Item2 > 0)
        .OrderByDescending(legend => legend.Item2).ToList();
}
