using System;
using System.Linq;
using System.Text;
using UnityEngine;

namespace BingBongAI.Net
{
    /// <summary>
    /// How a player would like to be called: by name, by nickname, by colour, and the name to use.
    /// </summary>
    internal readonly record struct CallPrefs(bool ByName, bool ByNick, bool ByColour, string Name)
    {
        public const int MaxNameLength = 20;

        /// <summary>The chosen ways, comma separated.</summary>
        public string Flags => string.Join(",", new[] { ByName ? "name" : null, ByNick ? "nick" : null, ByColour ? "colour" : null }.Where(f => f != null));

        /// <summary>Read the ways from a comma separated list; none at all is no preference.</summary>
        public static CallPrefs? Parse(string flags, string name)
        {
            // Matching is case-insensitive and trims spaces, so "Name, COLOR" reads as name and
            // colour.
            var parts = (flags ?? "").ToLowerInvariant().Split(',').Select(p => p.Trim()).ToList();
            bool byName = parts.Contains("name");
            bool byNick = parts.Contains("nick");
            bool byColour = parts.Contains("colour") || parts.Contains("color");
            // A missing or unrecognised list gives null, meaning no preference, rather than empty
            // prefs.
            if (!byName && !byNick && !byColour)
                return null;
            return new CallPrefs(byName, byNick, byColour, Clean(name));
        }

        /// <summary>A name without control characters or brackets, quotes and semicolons, cut to length.</summary>
        public static string Clean(string name)
        {
            var builder = new StringBuilder();
            string trimmed = (name ?? "").Trim();
            foreach (char c in trimmed)
            {
                // Control characters and brackets, quotes and semicolons are dropped; other
                // characters, spaces included, are kept.
                if (char.IsControl(c) || "(){}[]<>\"«»;".IndexOf(c) >= 0)
                    continue;
                builder.Append(c);
                // The cut happens at 20 kept characters, counted after dropping. The final Trim
                // can make the result shorter.
                if (builder.Length >= MaxNameLength)
                    break;
            }
            return builder.ToString().Trim();
        }
    }
}
