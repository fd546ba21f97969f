namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// ITargetView that reads the mirror straight from the run folder on disk.
/// Each file's full path serves as its id, so downloads are plain file copies.
/// </summary>
internal sealed class FileSystemView : ITargetView
{
    private readonly string _runRoot;

    public FileSystemView(string runRoot)
    {
        _runRoot = runRoot;
    }

    /// <summary>
    /// Keys are relative to the run root and use the platform separator. On Windows that is the
    /// backslash form Norm produces.
    /// </summary>
    public Task<Dictionary<string, TargetEntry>> ListAsync(CancellationToken ct)
    {
        var result = new Dictionary<string, TargetEntry>(StringComparer.OrdinalIgnoreCase);
        // A run folder that does not exist yet yields an empty listing instead of an exception.
        if (!Directory.Exists(_runRoot))
        {
            return Task.FromResult(result);
        }
        foreach (var folder in Directory.EnumerateDirectories(_runRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(_runRoot, folder);
            result[rel] = new TargetEntry(rel, true, 0, null, null);
        }
        // Files are hashed in full on every listing.
        foreach (var file in Directory.EnumerateFiles(_runRoot, "*", SearchOption.AllDirectories))
        {
            var rel = Path.GetRelativePath(_runRoot, file);
            var hashes = Hashes.OfFile(file);
            result[rel] = new TargetEntry(rel, false, hashes.Size, hashes.QuickXor, file);
        }
        return Task.FromResult(result);
    }

    public Task DownloadAsync(TargetEntry entry, string destination, CancellationToken ct)
    {
        // Only file entries carry an id, their full path. A folder entry has a null Id. An
        // existing destination is overwritten.
        File.Copy(entry.Id!, destination, overwrite: true);
        return Task.CompletedTask;
    }
}
