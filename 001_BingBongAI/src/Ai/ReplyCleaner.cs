using System;
using System.Collections.Generic;
using System.Text;
using System.Text.RegularExpressions;

namespace BingBongAI.Ai;

/// <summary>
/// Cleanup of an LLM reply before use. Thinking blocks, rich-text tags, stage directions,
/// Markdown, unsupported symbols, the model's own speaker tag and quotation marks around
/// the whole reply are removed. The text is then cut to length at a sentence or word end.
///
/// Beside the display line (<see cref="Clean"/>), the same reply is split into
/// subtitle chunks (<see cref="SplitForSubtitles"/>).
/// </summary>
internal static class ReplyCleaner
{
    // Thinking blocks <think>...</think> are never spoken or shown.
    private static readonly Regex s_think =
        new Regex(@"<(think|thinking|reasoning)>.*?</\1>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    // Text before a close tag whose opener is missing is removed up to that tag.
    private static readonly Regex s_thinkEnd =
        new Regex(@"^.*</(think|thinking|reasoning)>", RegexOptions.Singleline | RegexOptions.IgnoreCase);

    private static readonly Regex s_leadingDash = new Regex(@"^\s*[—–-]\s+");

    private static readonly Regex s_speaker =
        new Regex(@"^\s*(бинг[\s-]?бонг|bing[\s-]?bong|宾邦|賓邦)\s*[:：—-]\s*", RegexOptions.IgnoreCase);

    // A `*...*` span is cut when it starts the reply or a sentence, or when it ends the reply.
    private static readonly Regex s_stageDirection =
        new Regex(@"(^|(?<=[.!?…]\s)|(?<=[。！？]))\*[^*]{1,80}\*(\s|$)|\s*\*[^*]{1,80}\*\s*$");

    // A bracketed span is cut under the same rule: at the start of the reply or a sentence, or at its end.
    private static readonly Regex s_bracketDirection =
        new Regex(@"(^|(?<=[.!?…]\s*)|(?<=[。！？]))\s*[\(\[（【][^()\[\]（）【】]{1,100}[\)\]）】]\s*|\s*[\(\[（【][^()\[\]（）【】]{1,100}[\)\]）】]\s*$");

    private static readonly Regex s_spaceAfterFullStop = new Regex(@"(?<=[。！？])\s");

    private static readonly Regex s_richTextTag = new Regex(@"</?[a-zA-Z#][^<>]{0,40}>");

    private static readonly Regex s_markdown =
        new Regex(@"\*\*|__|`|^#+\s*|^\s*[-•]\s+|^\s*\d+[.)]\s+", RegexOptions.Multiline);

    private static readonly Regex s_spaces = new Regex(@"\s+");

    private static readonly Regex s_sentenceEnd = new Regex(@"[.!?…](?=\s|$)|[。！？]");

    /// <summary>
    /// Drops a model's <think>...</think> block, both a closed block and text that ends
    /// in a close tag without its opener.
    /// </summary>
    /// <param name="text">A reply with possible thinking block.</param>
    /// <returns>The text with think blocks replaced by one space and trimmed; may be empty.</returns>
    public static string StripThinking(string text)
        => s_thinkEnd.Replace(s_think.Replace(text, " "), " ").Trim();

    /// <param name="raw">The text a model returned; may be null.</param>
    /// <param name="maxChars">The longest text in characters, cut at a sentence or word end.</param>
    /// <returns>The text as one line: no speaker tags, bold markers or Markdown.</returns>
    public static string Clean(string raw, int maxChars)
    {
        string s = raw ?? "";
        s = s_think.Replace(s, " ");
        s = s_thinkEnd.Replace(s, " ");
        s = s_richTextTag.Replace(s, "");
        s = s_stageDirection.Replace(s, " ");
        s = s_bracketDirection.Replace(s, " ");
        s = s_markdown.Replace(s, "");
        s = s.Replace("*", "");
        s = RemoveUnsupported(s);
        s = s_spaces.Replace(s, " ").Trim();
        s = s_spaceAfterFullStop.Replace(s, "");
        s = s_speaker.Replace(s, "");
        s = s_leadingDash.Replace(s, "");
        s = Unquote(s);
        return Truncate(s, maxChars);
    }

    /// <summary>
    /// Splits a reply (Clean output) into subtitle chunks: a sentence stays whole; a
    /// sentence above the chunk length breaks at a space; sentences join into one chunk
    /// up to the chunk length. An empty reply yields an empty result.
    /// </summary>
    /// <param name="text">A reply that Clean already turned into one normalized text.</param>
    /// <param name="maxChars">The length in characters a subtitle chunk can hold.</param>
    /// <returns>The ordered chunks; an empty reply yields none.</returns>
    public static List<string> SplitForSubtitles(string text, int maxChars)
    {
        var chunks = new List<string>();
        var page = new StringBuilder();

        foreach (string sentence in Sentences(text))
        {
            if (page.Length > 0 && (page.Length + 1 + sentence.Length) > maxChars)
            {
                chunks.Add(page.ToString());
                page.Clear();
            }

            if (sentence.Length > maxChars)
            {
                foreach (string piece in BreakAtSpaces(sentence, maxChars))
                {
                    if (page.Length > 0)
                    {
                        chunks.Add(page.ToString());
                        page.Clear();
                    }
                    page.Append(piece);
                }
                continue;
            }

            if (page.Length > 0)
                page.Append(' ');
            page.Append(sentence);
        }

        if (page.Length > 0)
            chunks.Add(page.ToString());

        return chunks;
    }

    private static IEnumerable<string> Sentences(string text)
    {
        int start = 0;
        foreach (Match match in s_sentenceEnd.Matches(text))
        {
            int end = match.Index + 1;
            while (end < text.Length && ".!?…".IndexOf(text[end]) >= 0)
                end++;
            string sentence = text.Substring(start, end - start).Trim();
            if (sentence.Length > 0)
                yield return sentence;
            start = end;
        }

        string tail = text.Substring(Math.Min(start, text.Length)).Trim();
        if (tail.Length > 0)
            yield return tail;
    }

    private static IEnumerable<string> BreakAtSpaces(string text, int maxChars)
    {
        while (text.Length > maxChars)
        {
            int cut = text.LastIndexOf(' ', maxChars);
            if (cut <= 0)
                cut = maxChars;
            yield return text.Substring(0, cut).Trim();
            text = text.Substring(cut).Trim();
        }
        if (text.Length > 0)
            yield return text;
    }

    private static string RemoveUnsupported(string text)
    {
        var clean = new StringBuilder(text.Length);
        foreach (char c in text)
        {
            if (char.IsSurrogate(c)) continue;
            if (c is '<' or '>' or '\u200d' or '\ufe0f' or '\u20e3' || (c >= '\u2600' && c <= '\u27bf') || (c >= '\u2b00' && c <= '\u2bff')) continue;
            clean.Append(c);
        }
        return clean.ToString();
    }

        private static string Unquote(string text)
    {
        if (text.Length >= 2)
        {
            char open = text[0], close = text[text.Length - 1];
            bool pair = (open == '"' && close == '"') ||
                        (open == '«' && close == '»') ||
                        (open == '“' && close == '”') ||
                        (open == '「' && close == '」');
            if (pair)
            {
                string inner = text.Substring(1, text.Length - 2);
                // Unwrapping applies only to a quote wrapping the whole reply: a reply that
                // starts and ends with separate quoted phrases keeps its marks.
                if (inner.IndexOf(open) < 0 && inner.IndexOf(close) < 0)
                    return inner.Trim();
            }
        }
        return text;
    }

    // The last sentence end that still fits decides the cut when it keeps at least a third
    // of the length; otherwise the cut falls back to a word end plus the ellipsis.
    private static string Truncate(string text, int maxChars)
    {
        if (text.Length <= maxChars)
            return text;

        int cut = -1;
        foreach (Match match in s_sentenceEnd.Matches(text))
        {
            if (match.Index + 1 > maxChars)
                break;
            cut = match.Index + 1;
        }

        if (cut >= maxChars / 3)
            return text.Substring(0, cut).Trim();

        int space = text.LastIndexOf(' ', maxChars - 1);
        return text.Substring(0, space > 0 ? space : maxChars - 1)
                   .TrimEnd(',', ';', ':', ' ', '—', '-') + "…";
    }
}
