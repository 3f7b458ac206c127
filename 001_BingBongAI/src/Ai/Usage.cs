using System;
using System.Collections.Generic;

namespace BingBongAI.Ai;

/// <summary>
/// Session-level counter of consumption per service: how many requests, how many
/// input and output tokens, and how many seconds of speech.
///
/// Services are keyed by the chat endpoint ("brain:&lt;host&gt;"), the speech engine
/// ("voice:&lt;provider&gt;") and the listening engine ("listen:&lt;provider&gt;").
/// </summary>
internal static class Usage
{
    /// <summary>One row of the table: requests, tokens and speech seconds the service has cost this session.</summary>
    public readonly record struct Tally(int Count, long Input, long Output, double Seconds);

    private static readonly Dictionary<string, Tally> s_tallies = new Dictionary<string, Tally>();

    /// <param name="service">Row key (<see cref="Brain"/>, <see cref="Voice"/> or <see cref="Listen"/>).</param>
    /// <param name="input">Input tokens the reply reported; 0 when none were reported.</param>
    /// <param name="output">Output tokens, same rule.</param>
    /// <param name="seconds">The speech seconds of one synthesis; 0 for a text service.</param>
    public static void Add(string service, long input = 0, long output = 0, double seconds = 0)
    {
        lock (s_tallies)
        {
            s_tallies.TryGetValue(service, out var tally);
            s_tallies[service] = new Tally(tally.Count + 1, tally.Input + input, tally.Output + output, tally.Seconds + seconds);
        }
    }

    /// <returns>The service's row; an all-zero one when the service has had no traffic yet.</returns>
    public static Tally Of(string service)
    {
        lock (s_tallies)
            return s_tallies.TryGetValue(service, out var tally) ? tally : default;
    }

    /// <param name="baseUrl">The endpoint as set, with or without scheme or port.</param>
    /// <returns>The host, port included, as the row key; the trimmed raw text when it
    /// is not an absolute URL.</returns>
    public static string Brain(string baseUrl)
        => "brain:" + (Uri.TryCreate(baseUrl.Trim(), UriKind.Absolute, out var uri)
            ? uri.Authority
            : baseUrl.Trim());

    /// <param name="provider">The speech provider.</param>
    public static string Voice(string provider) => "voice:" + provider;

    /// <param name="provider">The listening provider.</param>
    public static string Listen(string provider) => "listen:" + provider;
}
