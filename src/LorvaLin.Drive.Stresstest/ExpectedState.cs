using System.Text.Json;
using System.Text.Json.Serialization;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// Describes what the target tree should look like once the engine has converged. Thread-safe; the
/// test thread adds/changes/removes entries as it operates while the verification task reads.
/// The description can be serialized to and restored from JSON.
/// </summary>
internal sealed class ExpectedState
{
    /// <summary>
    /// Every read and write of the collections below goes through this lock, including
    /// serialization, so the verification task never sees a half-applied move or delete.
    /// </summary>
    private readonly object _sync = new();

    public Dictionary<string, ExpectedFile> Files { get; init; } = new(StringComparer.OrdinalIgnoreCase);
    public HashSet<string> Folders { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>Paths that must be absent at the end (deleted or moved away).</summary>
    public HashSet<string> MustNotExist { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Paths whose expected final state the test cannot predict. They are not checked against
    /// an expectation.
    /// </summary>
    public HashSet<string> Undetermined { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Paths whose operation was rejected. Moving a folder moves these paths along;
    /// deleting a folder drops the ones below it.
    /// </summary>
    public HashSet<string> Rejected { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Paths for which a content conflict is allowed.
    /// </summary>
    public HashSet<string> ConflictAllowed { get; init; } = new(StringComparer.OrdinalIgnoreCase);

    /// <summary>
    /// Turns any separator style into the backslash form used as keys and trims leading and
    /// trailing separators, e.g. "/a/b/" becomes "a\b". An empty result stands for the root.
    /// </summary>
    public static string Norm(string relative) => relative.Replace('/', '\\').Trim('\\');

    /// <summary>
    /// Adds or overwrites an expected file (creates missing parent folders as expected).
    /// The path is no longer expected to be absent, nor is it undetermined any more.
    /// </summary>
    public void SetFile(string path, ExpectedFile file)
    {
        path = Norm(path);
        lock (_sync)
        {
            Files[path] = file;
            MustNotExist.Remove(path);
            Undetermined.Remove(path);
            AddParents(path);
        }
    }

    /// <summary>
    /// Records an expected folder together with its parents. The path and its parents
    /// are no longer expected to be absent.
    /// </summary>
    public void AddFolder(string path)
    {
        path = Norm(path);
        lock (_sync)
        {
            Folders.Add(path);
            MustNotExist.Remove(path);
            AddParents(path);
        }
    }

    private void AddParents(string path)
    {
        // Walks up one segment at a time; "a\b\c.txt" adds "a\b" and then "a". A top-level name
        // has no separator and adds nothing.
        var i = path.LastIndexOf('\\');
        while (i > 0)
        {
            var parent = path[..i];
            Folders.Add(parent);
            MustNotExist.Remove(parent);
            i = parent.LastIndexOf('\\');
        }
    }

    public void Delete(string path)
    {
        path = Norm(path);
        lock (_sync)
        {
            Files.Remove(path);
            Undetermined.Remove(path);
            MustNotExist.Add(path);
        }
    }

    /// <summary>
    /// Remove folder including its complete expected contents.
    /// Every expected file and every undetermined path under the folder enters MustNotExist;
    /// rejected paths under the folder are dropped.
    /// </summary>
    public void DeleteFolder(string path)
    {
        path = Norm(path);
        lock (_sync)
        {
            // Keys are copied with ToList first because removing from a collection while
            // enumerating it throws.
            foreach (var k in Files.Keys.Where(k => IsUnder(k, path)).ToList())
            {
                Files.Remove(k);
                MustNotExist.Add(k);
            }
            // Undetermined paths under a deleted folder must be gone afterwards as well.
            foreach (var k in Undetermined.Where(k => IsUnder(k, path)).ToList())
            {
                Undetermined.Remove(k);
                MustNotExist.Add(k);
            }
            foreach (var k in Folders.Where(k => IsUnder(k, path)).ToList())
            {
                Folders.Remove(k);
            }
            Rejected.RemoveWhere(k => IsUnder(k, path));
            // IsUnder matches only strict descendants, so the folder itself is removed separately.
            Folders.Remove(path);
            MustNotExist.Add(path);
        }
    }

    public void MoveFile(string from, string to)
    {
        from = Norm(from);
        to = Norm(to);
        lock (_sync)
        {
            if (Files.Remove(from, out var f))
            {
                Files[to] = f;
                MustNotExist.Remove(to);
            }
            // With the case-insensitive comparer, a rename that only changes case has equal paths.
            // Adding "from" to MustNotExist would then require the renamed file to be absent.
            if (!string.Equals(from, to, StringComparison.OrdinalIgnoreCase))
            {
                MustNotExist.Add(from);
            }
            if (Undetermined.Remove(from))
            {
                Undetermined.Add(to);
            }
            // The target's parent folders become expected even when no file under "from" was
            // known.
            AddParents(to);
        }
    }

    /// <summary>Moves a folder including its complete expected content to an empty target path.</summary>
    public void MoveFolder(string from, string to)
    {
        from = Norm(from);
        to = Norm(to);
        lock (_sync)
        {
            foreach (var k in Files.Keys.Where(k => IsUnder(k, from)).ToList())
            {
                // The suffix keeps its leading separator, e.g. from "a", to "x\y", k "a\f.txt"
                // gives "x\y\f.txt".
                var k2 = to + k[from.Length..];
                Files.Remove(k, out var file);
                Files[k2] = file;
                MustNotExist.Add(k);
                // Runs after the Add so the target path ends up allowed to exist.
                MustNotExist.Remove(k2);
            }
            foreach (var k in Undetermined.Where(k => IsUnder(k, from)).ToList())
            {
                Undetermined.Remove(k);
                Undetermined.Add(to + k[from.Length..]);
            }
            // Rejected paths under the old parent path move to the new parent path
            // together with the folder.
            foreach (var k in Rejected.Where(k => IsUnder(k, from)).ToList())
            {
                Rejected.Remove(k);
                Rejected.Add(to + k[from.Length..]);
            }
            // Unlike the loops above, this one also matches the moved folder itself, so it is
            // re-added under the target name.
            foreach (var k in Folders.Where(k => IsUnder(k, from) || string.Equals(k, from, StringComparison.OrdinalIgnoreCase)).ToList())
            {
                Folders.Remove(k);
                var k2 = to + k[from.Length..];
                Folders.Add(k2);
                MustNotExist.Remove(k2);
            }
            MustNotExist.Add(from);
            AddParents(to);
        }
    }

    public void MarkUndetermined(params string[] paths)
    {
        lock (_sync)
        {
            // Files at and below the path stop being checked, and no absence is required there any
            // more. Expected folders are left as they are.
            foreach (var p in paths.Select(Norm))
            {
                Files.Remove(p);
                foreach (var k in Files.Keys.Where(k => IsUnder(k, p)).ToList())
                {
                    Files.Remove(k);
                }
                MustNotExist.Remove(p);
                MustNotExist.RemoveWhere(k => IsUnder(k, p));
                Undetermined.Add(p);
            }
        }
    }

    public void MarkRejected(string path)
    {
        lock (_sync)
        {
            Rejected.Add(Norm(path));
        }
    }

    /// <summary>
    /// Records a path for which a content conflict is allowed (see <see cref="ConflictAllowed"/>).
    /// </summary>
    public void AllowConflict(string path)
    {
        lock (_sync)
        {
            ConflictAllowed.Add(Norm(path));
        }
    }

    /// <summary>
    /// Whether this path is currently undetermined.
    /// </summary>
    public bool IsBusy(string path)
    {
        lock (_sync)
        {
            return Undetermined.Contains(Norm(path));
        }
    }

    public List<KeyValuePair<string, ExpectedFile>> FilesUnder(string prefix)
    {
        prefix = Norm(prefix);
        lock (_sync)
        {
            return Files.Where(kv => IsUnder(kv.Key, prefix)).ToList();
        }
    }

    public List<string> FoldersUnder(string prefix)
    {
        prefix = Norm(prefix);
        lock (_sync)
        {
            return Folders.Where(k => IsUnder(k, prefix) || string.Equals(k, prefix, StringComparison.OrdinalIgnoreCase)).ToList();
        }
    }

    /// <summary>
    /// Appending the separator keeps "ab" from counting as under "a". An empty folder means the
    /// root, so every path is under it.
    /// </summary>
    public static bool IsUnder(string path, string folder) =>
        folder.Length == 0 || path.StartsWith(folder + "\\", StringComparison.OrdinalIgnoreCase);

    public string ToJson()
    {
        lock (_sync)
        {
            return JsonSerializer.Serialize(this, Json);
        }
    }

    public static ExpectedState FromJson(string json)
    {
        // JSON "null" deserializes to null and yields an empty state.
        var loaded = JsonSerializer.Deserialize<ExpectedState>(json, Json) ?? new ExpectedState();
        // Deserialized collections are built with the default case-sensitive comparer. Copying
        // them restores case-insensitive lookup.
        return new ExpectedState
        {
            Files = new Dictionary<string, ExpectedFile>(loaded.Files, StringComparer.OrdinalIgnoreCase),
            Folders = new HashSet<string>(loaded.Folders, StringComparer.OrdinalIgnoreCase),
            MustNotExist = new HashSet<string>(loaded.MustNotExist, StringComparer.OrdinalIgnoreCase),
            Undetermined = new HashSet<string>(loaded.Undetermined, StringComparer.OrdinalIgnoreCase),
            Rejected = new HashSet<string>(loaded.Rejected, StringComparer.OrdinalIgnoreCase),
            ConflictAllowed = new HashSet<string>(loaded.ConflictAllowed, StringComparer.OrdinalIgnoreCase),
        };
    }

    /// <summary>
    /// Null members are left out of the written JSON.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new()
    {
        WriteIndented = true,
        DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
    };

    /// <summary>
    /// Clears up contradictions: a path that is expected as a file or folder, or is undetermined,
    /// is no longer required to be absent.
    /// </summary>
    public void Normalize()
    {
        lock (_sync)
        {
            // Absence requirements give way to every other expectation.
            MustNotExist.ExceptWith(Files.Keys);
            MustNotExist.ExceptWith(Folders);
            MustNotExist.ExceptWith(Undetermined);
        }
    }
}

/// <summary>A target-side observation.</summary>
/// <param name="IsFolder">true for directories (there the size and hash remain empty).</param>
/// <param name="QuickXor">QuickXor hash of the content, null for directories.</param>
/// <param name="Id">Identifier of the item on the target, null for directories.</param>
internal sealed record TargetEntry(string RelativePath, bool IsFolder, long Size, string? QuickXor, string? Id);
