using System.Text.RegularExpressions;

namespace ELNERIA.Licensing;

/// <summary>
/// SourceGenerator-Regexes — kompiliert zur Build-Zeit.
/// </summary>
public static partial class Regexes
{
    /// <summary>kid-Syntaxprüfung: beginnt mit Buchstabe oder Ziffer, insgesamt 2–64 Zeichen aus
    /// Buchstaben, Ziffern, '.', '_' und '-' (Spec §7.10).</summary>
    [GeneratedRegex(@"^[A-Za-z0-9][A-Za-z0-9._-]{1,63}$")]
    public static partial Regex KidSyntax();
}
