/*
 * Turns wildcard patterns into anchored, case-insensitive regexes and returns the first pattern
 * that matches a title or URL.
 */
using System.Text.RegularExpressions;

namespace LorvaLin.Drive.Core.Configuration;

public static class WildcardPattern
{
    public static Regex ToRegex(string pattern)
    {
        // Escaping first means only * (any run of characters) and ? (exactly one character) act as
        // wildcards.
        var body = Regex.Escape(pattern.Trim())
                        .Replace("\\*", ".*", StringComparison.Ordinal)
                        .Replace("\\?", ".", StringComparison.Ordinal);
        // Matching that takes longer than 200 ms throws RegexMatchTimeoutException.
        return new Regex("^" + body + "$", RegexOptions.IgnoreCase | RegexOptions.CultureInvariant,
            TimeSpan.FromMilliseconds(200));
    }

    public static string? FirstMatch(IReadOnlyList<string> patterns, string title, string url)
    {
        foreach (var p in patterns)
        {
            var rx = ToRegex(p);
            if (rx.IsMatch(title) || rx.IsMatch(url) || rx.IsMatch(url.TrimEnd('/') + "/"))
                return p;
        }
        return null;
    }
}
