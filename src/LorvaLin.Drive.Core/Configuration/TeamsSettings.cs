/*
 * Holds the Teams drive settings and folds the values that shape the mapping into one Fingerprint
 * string, so two settings objects can be compared for changes.
 */
using System.Linq;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LorvaLin.Drive.Core.Configuration;

public sealed record TeamsSettings
{
    public const int DefaultRefreshMinutes = 15;

    public bool Enabled { get; init; } = false;

    public string Letter { get; init; } = "T";

    public string DisplayName { get; init; } = "Teams";

    public string IncludePattern { get; init; } = "";

    public string ExcludePattern { get; init; } = "";

    public IReadOnlyList<string> ExcludedGroupIds { get; init; } = Array.Empty<string>();

    public int RefreshMinutes { get; init; } = DefaultRefreshMinutes;

    public AccessMode AccessMode { get; init; } = AccessMode.ReadWrite;

    public bool ShowArchived { get; init; } = true;

    public bool IncludeChannels { get; init; } = true;

    /// <summary>
    /// This map is left out of Fingerprint, so changing it alone leaves the fingerprint the same.
    /// </summary>
    public IReadOnlyDictionary<string, string> Sources { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

    public string Fingerprint
    {
        get
        {
            // The group IDs are sorted before joining, so their order doesn't change the
            // fingerprint. Their letter case is kept, though, so a case difference still does.
            // Enum and bool values appear by their names.
            return string.Join("|",
                Enabled,
                Letter, DisplayName, IncludePattern, ExcludePattern,
                string.Join(",", ExcludedGroupIds.OrderBy(x => x, StringComparer.OrdinalIgnoreCase)),
                RefreshMinutes, AccessMode, ShowArchived, IncludeChannels);
        }
    }
}
