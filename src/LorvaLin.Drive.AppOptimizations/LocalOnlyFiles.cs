/*
 * Matches file names against a fixed list of shell-style wildcard patterns, compiled once into
 * case-insensitive regexes.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;

namespace LorvaLin.Drive.AppOptimizations;

/// <summary>
/// Single source of truth for office/shell-junk patterns that must never
/// leave the local machine.
/// </summary>
public static class LocalOnlyFiles
{
    private static readonly string[] Patterns =
    [
        "~$*", "~*.tmp", "*.tmp", "*.ldb", "*.laccdb", "Thumbs.db", "desktop.ini",
    ];

    /// <summary>
    /// Must stay below Patterns, since static initializers run in textual order.
    /// </summary>
    private static readonly Regex[] Compiled = Patterns.Select(ToRegex).ToArray();

    public static IReadOnlyList<string> All => Patterns;

    public static bool IsLocalOnly(string fileName)
    {
        // Only the last path component is tested, so "C:\docs\~$a.docx" matches "~$*".
        var name = Path.GetFileName(fileName);
        return Compiled.Any(r => r.IsMatch(name));
    }

    /// <summary>
    /// Escape turns * and ? into \* and \?, which are then rewritten as wildcards, and the anchors
    /// force a whole-name match.
    /// </summary>
    private static Regex ToRegex(string pattern) =>
        new("^" + Regex.Escape(pattern)
            .Replace("\\*", ".*")
            .Replace("\\?", ".") + "$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);
}
