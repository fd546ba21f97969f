using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// What differs per collection kind (library, list). Everything else -
/// mounting, change window, apply, the order driver - is shared.
/// </summary>
public interface ICollectionSource
{
    CollectionTexts Texts { get; }
    /// <summary>Fixed rescan interval of the session timer (and initial refresh cadence).</summary>
    TimeSpan RefreshInterval { get; }
    /// <summary>What the settings dump calls this source, e.g. "Bibliothek-Quelle".</summary>
    string SettingsSource { get; }
    /// <summary>Settings of this source for the settings window.</summary>
    string SettingsText { get; }

    /// <summary>Plan (and prepare) this pass.</summary>
    Task<CollectionPlan> PlanAsync(IReadOnlyDictionary<string, CollectionFolder> existing, Guid corr, CancellationToken ct);

    /// <summary>Allocate unique folder names from the per-item nouns.</summary>
    IReadOnlyDictionary<string, string> AssignNames(IReadOnlyList<PlannedFolder> shown);

    /// <summary>" (Site)" or " (Liste)" for the rescan line.</summary>
    string CollisionSuffix(PlannedFolder folder);

    /// <summary>Result lines (and the decorated banner) of this apply pass.</summary>
    void Report(CollectionPlan plan, CollectionApplyResult result, long ms, Guid corr);

    /// <summary>Resolve target and ACL source for one on-demand load ("fresh" after a timeout = re-read).</summary>
    Task<(RemoteTarget Target, bool Cached)> ResolveAsync(CollectionFolder folder, CollectionSubFolder? sub, bool fresh, CancellationToken ct);

    /// <summary>Log line and/or logbook entries for a finished on-demand load.</summary>
    void Loaded(CollectionFolder folder, CollectionSubFolder? sub, LibraryScope scope, bool cached, long ms, Guid corr);

    /// <summary>
    /// How the folder block is named in language this source knows.
    /// </summary>
    string FoldersText(IReadOnlyList<CollectionFolder> folders);

    /// <summary>
    /// Source specific banner.
    /// </summary>
    DriveStatus Decorate(DriveStatus status);

    /// <summary>
    /// A running refresh's own rescan cadence in minutes, or null when the
    /// interval is fixed.
    /// </summary>
    int? ExplicitRefreshMinutes => null;
}
