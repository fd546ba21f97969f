/*
 * Holds the settings for the OneDrive drive mapping, with defaults of disabled, letter O,
 * read-write access and a warning for the sync client. FormatDisplayName fills a display name
 * template for the signed-in user.
 */
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Core.Configuration;

public sealed record OneDriveSettings
{
    public const string DefaultDisplayName = "OneDrive – {DisplayName}";

    public bool Enabled { get; init; } = false;

    public string Letter { get; init; } = "O";

    public string DisplayNameTemplate { get; init; } = DefaultDisplayName;

    public AccessMode AccessMode { get; init; } = AccessMode.ReadWrite;

    public SyncClientMode SyncClientMode { get; init; } = SyncClientMode.Warn;

    /// <summary>
    /// The default map ignores key case. A map set through init keeps its own comparer.
    /// </summary>
    public IReadOnlyDictionary<string, string> Sources { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// A blank display name falls back to the UPN. Placeholders match in any case, so "{upn}" is
    /// replaced too. A template of "{UPN}" with no UPN trims to "", so the result is "OneDrive".
    /// </summary>
    public static string FormatDisplayName(string template, string? displayName, string? upn)
    {
        var displayNamePart = !string.IsNullOrWhiteSpace(displayName) ? displayName.Trim() : (upn ?? "");
        var result = template.Replace("{DisplayName}", displayNamePart, StringComparison.OrdinalIgnoreCase)
                             .Replace("{UPN}", upn ?? "", StringComparison.OrdinalIgnoreCase)
                             .Trim();
        return result.Length == 0 ? "OneDrive" : result;
    }
}
