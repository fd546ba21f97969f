using System.Runtime.Versioning;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>
/// Decides WHERE a not-yet-uploaded file's local bytes are written.
///
/// Two candidate roots:
///  - <b>Profile</b> — under the user's profile, preferred while it stays under its
///    configured budget;
///  - <b>Host</b> — the drive's chosen storage folder, which serves as the OVERFLOW when the
///    profile root is already past its configured budget.
///
/// The journal stores each local path RELATIVE to whichever root it landed in, tagged with
/// that root's name and this host's name, so the queue survives the drive letter or username
/// changing.
/// </summary>
public sealed class StagingStore
{
    public const string ProfileLocation = "Profil";
    public const string HostLocation = "Host";

    /// <param name="profileDirectory">Preferred root, or null when placement is Host-only.</param>
    /// <param name="hostDirectory">The drive's chosen root; always the overflow target.</param>
    /// <param name="hostName">This host's tag in journal rows.</param>
    /// <param name="profileLimitBytes">Configured profile budget; re-read live on every call.</param>
    public StagingStore(string profileDirectory, string hostDirectory, string hostName,
                        UnsentPlacement placement, Func<long> profileLimitBytes)
    {
        // Host-only placement never uses the profile root.
        ProfileDirectory = placement == UnsentPlacement.HostOnly ? null : profileDirectory;
        HostDirectory = hostDirectory;
        HostName = hostName;
        Placement = placement;
        _profileLimit = profileLimitBytes;
    }

    /// <summary>Legacy journals keep absolute paths and use only the host directory.</summary>
    public static StagingStore Legacy(string directory)
        => new(null, directory, Environment.MachineName, UnsentPlacement.HostOnly, () => 0L)
           { IsLegacy = true };

    /// <summary>
    /// The store for a storage layout: <paramref name="writeRoot"/> is the preferred root and
    /// <paramref name="overflowRoot"/> the host overflow. Without an overflow root, or while the write
    /// root is only hydrated on demand (cloud placeholders keep no local bytes), everything goes to
    /// one root; rows stamped Profil are still read from the write root.
    /// </summary>
    public static StagingStore Build(string writeRoot, Func<bool> demandHydrated, UnsentPlacement placementDefault,
                                     string? overflowRoot, long policyLimitBytes,
                                     IReadOnlyList<string>? alternateCacheRoots = null, string? unreachableCacheRoot = null)
    {
        var placement = overflowRoot is null || demandHydrated() ? UnsentPlacement.HostOnly : placementDefault;
        return new(writeRoot, overflowRoot ?? writeRoot, Environment.MachineName, placement, () => policyLimitBytes)
        {
            ReadProfileDirectory = overflowRoot is null ? null : writeRoot,
            AlternateHostDirectories = alternateCacheRoots ?? Array.Empty<string>(),
            UnreachableHostDirectory = unreachableCacheRoot,
        };
    }

    public string? ProfileDirectory { get; }
    public string HostDirectory { get; }
    public string HostName { get; }
    public UnsentPlacement Placement { get; }
    public bool IsLegacy { get; private init; }

    /// <summary>Host directories used before, still searched when resolving journal rows.</summary>
    public IReadOnlyList<string> AlternateHostDirectories { get; init; } = Array.Empty<string>();

    /// <summary>Raised with the measured profile usage and the limit when a new file overflows
    /// to the host; at most once every ten minutes.</summary>
    public event Action<long, long>? Overflowed;

    private readonly Func<long> _profileLimit;

    /// <summary>The limit changes at run-time, so it cannot be one stored number.</summary>
    public long ProfileLimitBytes => _profileLimit();

    /// <summary>Folder for a new local copy, subscription/folder grouped. Profile while there is
    /// room there, overflow to the host once it is full.</summary>
    public string NewPath(string scopeFolder, string fileName)
    {
        var root = ChooseRoot();
        var folder = Path.Combine(root, scopeFolder);
        Directory.CreateDirectory(folder);
        return Path.Combine(folder, fileName);
    }

    private long _profileUsed;
    private readonly object _sync = new();
    private DateTime _measuredUtc = DateTime.MinValue;
    private DateTime _lastOverflowNoticeUtc = DateTime.MinValue;

    /// <summary>How often the profile root is re-measured.</summary>
    public TimeSpan MeasureInterval { get; set; } = TimeSpan.FromSeconds(15);

    /// <summary>The measurement walks the entire tree and is cached across callers; the
    /// refresh and the overflow notice time are read-modify-write across the threads that call
    /// NewPath concurrently, so both are done under the lock.</summary>
    private string ChooseRoot()
    {
        if (ProfileDirectory is null) return HostDirectory;
        var limit = _profileLimit();
        long used;
        lock (_sync)
        {
            // Re-measured at most every MeasureInterval so the limit tracks the drive live
            // without a directory walk per writer.
            if (DateTime.UtcNow - _measuredUtc >= MeasureInterval)
            {
                _profileUsed = DirectorySize(ProfileDirectory);
                _measuredUtc = DateTime.UtcNow;
            }
            used = _profileUsed;
        }
        if (used < limit)
        {
            return ProfileDirectory;
        }
        bool announce = false;
        lock (_sync)
            if (DateTime.UtcNow - _lastOverflowNoticeUtc >= TimeSpan.FromMinutes(10))
            {
                _lastOverflowNoticeUtc = DateTime.UtcNow;
                announce = true;
            }
        if (announce)
            Overflowed?.Invoke(used, limit);
        return HostDirectory;
    }

    /// <summary>What the profile root is measured to hold, refreshed only on a MeasureInterval
    /// boundary — the same cached figure that ChooseRoot decides from, so the displayed usage
    /// agrees with the placement decision.</summary>
    public long CachedProfileUsage()
    {
        if (ProfileDirectory is null)
            return 0;

        lock (_sync)
        {
            if (DateTime.UtcNow - _measuredUtc >= MeasureInterval)
            {
                _profileUsed = DirectorySize(ProfileDirectory);
                _measuredUtc = DateTime.UtcNow;
            }
            return _profileUsed;
        }
    }

    public long ProfileUsage()
        => ProfileDirectory is null ? 0 : DirectorySize(ProfileDirectory);

    public long HostUsage() => DirectorySize(HostDirectory);

    /// <summary>Best-effort; a file racing deletion simply stops counting.</summary>
    internal static long DirectorySize(string directory)
    {
        if (!Directory.Exists(directory)) return 0;
        long total = 0;
        try
        {
            foreach (var f in new DirectoryInfo(directory).EnumerateFiles("*", SearchOption.AllDirectories))
            {
                try { total += f.Length; }
                catch (IOException) { }
            }
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
        return total;
    }

    /// <summary>True when this file lies under the profile root.</summary>
    public bool InProfile(string path) => ProfileDirectory is not null && Under(path, ProfileDirectory);

    private static bool Under(string path, string root)
    {
        var rootWithSep = Path.TrimEndingDirectorySeparator(Path.GetFullPath(root)) + Path.DirectorySeparatorChar;
        return Path.GetFullPath(path).StartsWith(rootWithSep, StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Path as recorded on a transfer job: relative + location tag. Outside all roots,
    /// or in legacy mode, it stays absolute.</summary>
    public (string File, string? Location, string? Host) ToJournal(string absolute)
    {
        if (!IsLegacy)
        {
            // Measure against the SAME tree Resolve re-anchors on, falling back to the tree
            // the option last pointed at: a row stamped Profil just before the option moved to
            // Host-only is UNDER that tree, and measuring it against the host root instead would
            // restamp a correct file's location to Host.
            var profile = ProfileDirectory ?? ReadProfileDirectory;
            if (profile is not null && Under(absolute, profile))
                return (Path.GetRelativePath(profile, absolute),
                        ProfileLocation, HostName);
            if (Under(absolute, HostDirectory))
                return (Path.GetRelativePath(HostDirectory, absolute),
                        HostLocation, HostName);
            // Previous host locations folded in too.
            var alt = UnreachableHostDirectory;
            foreach (var a in (alt is null ? AlternateHostDirectories
                                            : AlternateHostDirectories.Append(alt)))
                if (Under(absolute, a))
                    return (Path.GetRelativePath(a, absolute), HostLocation, HostName);
        }
        return (absolute, null, null);
    }

    /// <summary>Inverse of <see cref="ToJournal"/>.</summary>
    public (string Absolute, string? Foreign) FromJournal(string value, string? location, string? host)
    {
        var (abs, foreignHost, _) = Resolve(value, location, host);
        return (abs, foreignHost);
    }

    /// <summary>
    /// THE journal reader — one place that turns a stored row back into where its local copy is,
    /// so everything that asks the question agrees.
    ///
    /// Rows without a location tag, or with an absolute path, are handed on unchanged. Rows
    /// stamped by another host keep that host's name as Foreign. Rows stamped Host by this host
    /// are looked up in the host directory, then in the alternate host directories, then in the
    /// unreachable host directory.
    /// </summary>
    public (string Path, string? Foreign, bool InUnreachableHost) Resolve(string value, string? location, string? host)
    {
        if (location is null || Path.IsPathRooted(value))
            return (value, null, false);
        if (location == ProfileLocation)
            return (Path.Combine(ProfileDirectory ?? ReadProfileDirectory ?? HostDirectory, value), null, false);

        var hostPath = Path.Combine(HostDirectory, value);
        // A blank host means the row was never tagged with one; that is treated like this host,
        // not like a foreign one.
        if (!string.Equals(host, HostName, StringComparison.OrdinalIgnoreCase)
            && !string.IsNullOrEmpty(host))
            return (hostPath, host, false);

        if (File.Exists(hostPath))
            return (hostPath, null, false);
        foreach (var alt in AlternateHostDirectories)
        {
            var altPath = Path.Combine(alt, value);
            if (File.Exists(altPath))
                return (altPath, null, false);
        }
        // The tree this host used BEFORE the option moved off it: a row stamped just before the
        // change points into that tree, so it is resolved there and flagged as unreachable.
        var oldTree = UnreachableHostDirectory;
        if (oldTree is not null)
            return (Path.Combine(oldTree, value), null, true);
        return (hostPath, null, false);
    }

    /// <summary>Where the profile root lived before the option moved to Host-only. Rows stamped
    /// Profil are then still re-anchored on that tree.</summary>
    public string? ReadProfileDirectory { get; init; }

    /// <summary>The tree the host tag still names once the option has moved off it. Resolve
    /// reports a row stamped Host that is found nowhere else as lying in that tree, flagged
    /// unreachable.</summary>
    public string? UnreachableHostDirectory { get; init; }
}
