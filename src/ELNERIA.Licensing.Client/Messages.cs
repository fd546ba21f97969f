using System;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace ELNERIA.Licensing.Client;

/// <summary>
/// Lookup into the central message resources (German and English).
/// </summary>
public static class Messages
{
    /// <summary>
    /// The base name must match the embedded resource name, or every lookup falls back to the key.
    /// </summary>
    private static readonly ResourceManager Resources = new("ELNERIA.Licensing.Client.Resources.Messages", typeof(Messages).Assembly);

    /// <summary>The closed German message culture.</summary>
    public static CultureInfo German { get; } = CultureInfo.GetCultureInfo("de-DE");
    /// <summary>The closed English message culture.</summary>
    public static CultureInfo English { get; } = CultureInfo.GetCultureInfo("en-US");
    /// <summary>Resolves any culture to one of the two supported message cultures (German unless the language is English).</summary>
    public static CultureInfo Resolve(CultureInfo? culture) => (culture ?? CultureInfo.CurrentUICulture).TwoLetterISOLanguageName == "en" ? English : German;

    /// <summary>Returns the wording for <paramref name="name"/> in the requested language, else the neutral wording or the key.</summary>
    public static string Get(string name, CultureInfo? culture = null)
    {
        var c = Resolve(culture);
        // Lookup order is the resolved culture, then the neutral resources, then the key text. A
        // missing entry therefore shows the key rather than throwing.
        return Resources.GetString(name, c) ?? Resources.GetString(name, CultureInfo.InvariantCulture) ?? name;
    }

    /// <summary>Placeholder wording formatted in the current UI language.</summary>
    public static string Format(string name, params object?[] args) => FormatIn(null, name, args);

    /// <summary>Placeholder wording formatted in the requested (resolved) language.</summary>
    public static string FormatIn(CultureInfo? culture, string name, params object?[] args)
    {
        var c = Resolve(culture);
        // DateOnly arguments are formatted beforehand, so dates follow FormatDate and not the
        // culture's default pattern. string.Format throws if the wording references more
        // placeholders than there are arguments.
        return string.Format(c, Get(name, c), args.Select(a => a is DateOnly d ? (object)FormatDate(d, c) : a).ToArray());
    }

    /// <summary>A date in the presentation format – dd.MM.yyyy (German) / MMMM d, yyyy (English).</summary>
    public static string FormatDate(DateOnly date, CultureInfo? culture = null) =>
        Resolve(culture) == English ? date.ToString("MMMM d, yyyy", English) : date.ToString("dd.MM.yyyy", German);
}
