/*
 * Runs one worker of a file-system stress test against a synced folder, performing randomly chosen
 * file and folder operations under its own home folder and keeping the shared expected state in
 * step with each of them. RunAsync seeds a few files and then loops: Pick draws an operation by
 * weight, Execute runs it, and the loop paces itself by tempo and data rate. Each operation
 * changes the disk first and then updates `_run.State`, so later checks know the content, size and
 * hashes that should arrive. Paths the current operation touched are gathered in `_touched`, and
 * after a caught failure they are marked undetermined instead of being required.
 */
using System.Diagnostics;
using System.IO;

namespace LorvaLin.Drive.Stresstest;

/// <summary>
/// One worker per id; its random sequence comes only from the seed, so a given seed and profile
/// draw the same sequence of operations and sizes, although the chosen files and folders also
/// depend on the shared state.
/// </summary>
internal sealed class Worker
{
    private readonly RunContext _run;
    private readonly int _id;
    private readonly Random _rng;
    private readonly string _home;
    /// <summary>
    /// Operation weights from the profile; `_totalWeight` is their sum and sets the range Pick
    /// draws from.
    /// </summary>
    private readonly IReadOnlyList<(OpType op, int weight)> _weights;
    private readonly int _totalWeight;
    /// <summary>
    /// Relative paths recorded through T during the current Execute call; cleared at the start of
    /// each call.
    /// </summary>
    private readonly List<string> _touched = new();
    /// <summary>
    /// Counts the names SharePoint should reject that have been tried so far; InvalidNames stops
    /// after three.
    /// </summary>
    private int _rejectedNames;
    /// <summary>
    /// Set once TooLongPath has produced a path, so the over-long path is tried only once per
    /// worker.
    /// </summary>
    private bool _tooLongTried;

    private static readonly string[] Words =
        { "Bericht", "Angebot", "Prüfung", "Übersicht", "Maßnahmen", "Größe", "Planung", "Kalkulation", "Protokoll", "Entwurf" };
    private static readonly string[] Specials =
        { "ä", "ö", "ü", "ß", "Ä", "€", "😀", "#", "%", "&", " - ", "(1)", "'", "+", "@" };
    private static readonly string[] Extensions =
        { ".txt", ".bin", ".dat", ".csv", ".pdf", ".log", ".xml" };

    public Worker(RunContext run, int id, int seed)
    {
        _run = run;
        _id = id;
        _rng = new Random(seed);
        // Each worker works below its own top folder, so FoldersUnder and FilesUnder calls with
        // `_home` never pick another worker's items.
        _home = $"w{id}";
        _weights = Profiles.Weights(run.Options.Profile, run.Options.Word, run.Options.Disruptions);
        _totalWeight = _weights.Sum(w => w.weight);
    }

    public async Task RunAsync(CancellationToken ct)
    {
        // The home folder is created and registered before any operation, since Folder falls back
        // to `_home` when no subfolder qualifies.
        Directory.CreateDirectory(_run.Full(_home));
        _run.State.AddFolder(_home);
        // Zuerst einige Dateien, damit die übrigen Arbeiten etwas zu tun haben.
        for (int i = 0; i < 5 && !ct.IsCancellationRequested; i++)
            Execute(OpType.Create);

        // Tempo is used as operations per minute: at tempo 30 each cycle should last 2 s, so an
        // operation that took 0.5 s is followed by a 1.5 s wait.
        var tempo = _run.Options.EffectiveTempo;
        var rate = _run.Options.EffectiveDataRate;
        while (!ct.IsCancellationRequested)
        {
            var start = DateTime.UtcNow;
            Execute(Pick());
            try
            {
                if (tempo > 0)
                {
                    var wait = TimeSpan.FromMinutes(1.0 / tempo) - (DateTime.UtcNow - start);
                    if (wait > TimeSpan.Zero)
                        await Task.Delay(wait, ct).ConfigureAwait(false);
                }
                // Data rate is compared in MiB per minute since the run started: with rate 100,
                // after 2 minutes and 250 MiB written across all workers, 250 > 200, so the worker
                // sleeps in 1 s steps until the budget catches up.
                while (rate > 0 && !ct.IsCancellationRequested
                    && Interlocked.Read(ref _run.BytesWritten) / 1048576.0
                        > rate * (DateTime.UtcNow - _run.StartedUtc).TotalMinutes)
                    await Task.Delay(TimeSpan.FromSeconds(1), ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException) { break; }
            // Yields once per cycle so that a zero tempo and no rate limit still give other tasks
            // a turn.
            await Task.Yield();
        }
    }

    private OpType Pick()
    {
        // Weighted draw: with weights Create 5 and Delete 2, r is 0 to 6; r = 6 fails 6 < 5,
        // becomes 1, and 1 < 2 picks Delete.
        var r = _rng.Next(_totalWeight);
        foreach (var (op, weight) in _weights)
        {
            if (r < weight) return op;
            r -= weight;
        }
        // Only reached if the weights change between summing and drawing; Create is the fallback.
        return OpType.Create;
    }

    /// <summary>
    /// Records a path as touched by the running operation and returns it unchanged, so it can wrap
    /// a path inline where it is used.
    /// </summary>
    private string T(string relative) { _touched.Add(relative); return relative; }

    // ------------------------------------------------------------ Ausführung

    public void Execute(OpType type)
    {
        // The stopwatch covers the whole operation, including its own existence checks and state
        // updates.
        var sw = Stopwatch.StartNew();
        // The touched list must be emptied before each operation, or a failure would mark paths
        // from earlier operations undetermined.
        _touched.Clear();
        string? path = null;
        string? path2 = null;
        // Bytes are set only for operations that create content whose size is known; ModifyMiddle,
        // DeepPaths and the Office save pattern return hashes but leave bytes null.
        long? bytes = null;
        Hashes? hashes = null;
        try
        {
            switch (type)
            {
                case OpType.Create:
                    (path, hashes) = Create();
                    bytes = hashes?.Size;
                    break;
                case OpType.Overwrite:
                    (path, hashes) = Overwrite();
                    bytes = hashes?.Size;
                    break;
                case OpType.Append:
                    (path, hashes) = Append();
                    bytes = hashes?.Size;
                    break;
                case OpType.ModifyMiddle:
                    (path, hashes) = ModifyMiddle();
                    break;
                case OpType.CopyWithin:
                    (path, path2) = CopyWithin();
                    break;
                case OpType.CopyFromLocal:
                    (path, hashes) = CopyFromLocal();
                    bytes = hashes?.Size;
                    break;
                case OpType.Rename:
                    (path, path2) = RenameFile();
                    break;
                case OpType.Move:
                    (path, path2) = MoveFile();
                    break;
                case OpType.RenameFolder:
                    (path, path2) = RenameFolder();
                    break;
                case OpType.MoveFolder:
                    (path, path2) = MoveFolder();
                    break;
                case OpType.Delete:
                    path = DeleteFile();
                    break;
                case OpType.DeleteFolder:
                    path = DeleteFolder();
                    break;
                case OpType.ThousandFiles:
                    (path, var n) = ThousandFiles();
                    bytes = n;
                    break;
                case OpType.DeepPaths:
                    (path, hashes) = DeepPath();
                    break;
                case OpType.InvalidName:
                    path = InvalidNames();
                    break;
                case OpType.WordPattern:
                    (path, hashes) = OfficeSavePattern(excel: false);
                    break;
                case OpType.ExcelPattern:
                    (path, hashes) = OfficeSavePattern(excel: true);
                    break;
                case OpType.ReadVerify:
                    path = ReadVerify();
                    break;
                case OpType.ExclusiveLock:
                    path = ExclusiveLock();
                    break;
                case OpType.WordCom:
                    path = OfficeAutomation.Edit(_run,
                        PickFile(f => f.Key.EndsWith(".docx", StringComparison.OrdinalIgnoreCase)), word: true);
                    break;
                case OpType.ExcelCom:
                    path = OfficeAutomation.Edit(_run,
                        PickFile(f => f.Key.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase)), word: false);
                    break;
                case OpType.TwoWriters:
                    path = TwoWriters();
                    break;
            }
            // Operations that found nothing to do return null paths and are still recorded as
            // successful.
            _run.Record(_id, type, path, path2, bytes, hashes, sw.ElapsedMilliseconds, null, false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidOperationException
            or ArgumentException or NotSupportedException or TimeoutException)
        {
            // Datei(en), die die Arbeit berührt hat, als evtl. teilweise angekommen
            // merken, damit die musterbasierte Prüfung sie nicht verlangt.
            var maybe = _touched.Concat(new[] { path, path2 }.Where(p => p != null).Cast<string>()).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();
            if (maybe.Length != 0) _run.State.MarkUndetermined(maybe);
            // The low 16 bits of the HResult hold the Windows error code; the two codes listed are
            // treated as a full disk and counted.
            var diskFull = ex is IOException io && (io.HResult & 0xFFFF) is 0x27 or 0x70;
            if (diskFull) Interlocked.Increment(ref _run.DiskFullCount);
            _run.Record(_id, type, path, path2, bytes, hashes, sw.ElapsedMilliseconds, ex,
                diskFull && _run.Options.Profile == Profile.Massenkopie); // nur das Test-Ziel „volle SharePoint-Bibliothek" gilt als erwartet.
        }
    }

    // ------------------------------------------------------------ Auswahl

    private string Name(string? extension = null)
    {
        // Base name is a word plus a number from 0 to 99999; with a 30 percent chance a special
        // character and a second word follow, e.g. "Bericht_4711ä Angebot.csv".
        var baseName = Words[_rng.Next(Words.Length)] + "_" + _rng.Next(100000);
        // Darin auch Leertexte, eine Zeilenschaltung usw. einzubauen, wäre falsch:
        // Windows bildet Dateinamen damit schon nicht richtig ab ("noch frei"-Placeholder),
        // und der Test würde die Grenzen des Dateisystems messen statt SharePoints.
        // Was Windows und SharePoint nachweislich annehmen, steht insofern rein hier.
        if (_rng.NextDouble() < 0.3)
            baseName += Specials[_rng.Next(Specials.Length)] + Words[_rng.Next(Words.Length)];
        return baseName + (extension ?? Extensions[_rng.Next(Extensions.Length)]);
    }

    /// <summary>
    /// Returns a relative folder path, creating a new one when asked and either fewer than three
    /// usable folders exist or with a 15 percent chance.
    /// </summary>
    private string Folder(bool allowNew = true)
    {
        // Only folders with fewer than five backslashes and not marked busy qualify, which limits
        // nesting depth and keeps clear of folders another step is working on.
        var candidates = _run.State.FoldersUnder(_home)
            .Where(f => f.Count(c => c == '\\') < 5 && !_run.State.IsBusy(f))
            .ToList();
        if (allowNew && (candidates.Count < 3 || _rng.NextDouble() < 0.15))
        {
            // The new folder goes inside a random usable folder, or directly into the home folder
            // when none exists.
            var parent = candidates.Count == 0 ? _home : candidates[_rng.Next(candidates.Count)];
            var name = parent + "\\Ordner " + Words[_rng.Next(Words.Length)] + " " + _rng.Next(1000);
            Directory.CreateDirectory(_run.Full(name));
            _run.State.AddFolder(name);
            return name;
        }
        return candidates.Count == 0 ? _home : candidates[_rng.Next(candidates.Count)];
    }

    /// <summary>
    /// Picks a random file this worker owns from the expected state, optionally filtered; returns
    /// null when nothing matches.
    /// </summary>
    private KeyValuePair<string, ExpectedFile>? PickFile(Func<KeyValuePair<string, ExpectedFile>, bool>? filter = null)
    {
        var files = _run.State.FilesUnder(_home).Where(f => filter == null || filter(f)).ToList();
        return files.Count == 0 ? null : files[_rng.Next(files.Count)];
    }

    private long PickSize()
    {
        var roll = _rng.NextDouble();
        // Sizes by profile; upper bounds of Next are exclusive. The default profile gives 70
        // percent under 100 kB, 25 percent from 100 kB to 20 MB and 5 percent from 20 MB up to
        // about 2 GB.
        return _run.Options.Profile switch
        {
            Profile.Klein => roll < 0.9 ? _rng.Next(0, 100_000) : _rng.Next(100_000, 1_000_000),
            Profile.Gross => Profiles.LargeSizes[_rng.Next(Profiles.LargeSizes.Length)] is var g && g > 0
                ? g : (long)(_rng.NextDouble() * 20_000_000_000),
            Profile.Abmeldung => roll < 0.5 ? _rng.Next(0, 100_000) : _rng.Next(20_000_000, 200_000_000),
            Profile.Massenkopie => roll < 0.3 ? _rng.Next(100_000, 5_000_000) : _rng.Next(50_000_000, 500_000_000),
            _ => roll < 0.7 ? _rng.Next(0, 100_000)
                : roll < 0.95 ? _rng.Next(100_000, 20_000_000)
                : 20_000_000 + (long)(_rng.NextDouble() * 1_980_000_000),
        };
    }

    /// <summary>
    /// Writes a new file and returns its expected entry. Files up to 64 MiB, or with given content,
    /// are written from memory and get a shadow copy for later in-place changes; larger files are
    /// streamed and hashed while writing and have no shadow.
    /// </summary>
    private ExpectedFile WriteNew(string relative, long size, byte[]? content = null)
    {
        var path = _run.Full(T(relative));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        if (content != null || size <= 64 * 1024 * 1024)
        {
            // The int cast holds because this branch is only taken with given content or a size of
            // at most 64 MiB.
            content ??= ContentFactory.RandomBytes(_rng, (int)size);
            File.WriteAllBytes(path, content);
            // The shadow is a byte-identical copy under a fresh GUID name; Append, ModifyMiddle
            // and TwoWriters only pick files that have one.
            var shadow = _run.Shadow(Guid.NewGuid().ToString("N"));
            File.WriteAllBytes(shadow, content);
            var h = Hashes.Of(content);
            return new ExpectedFile { Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = h.Size,
                Shadow = shadow, OpenXml = ContentCompare.IsOpenXmlName(relative) };
        }
        using var fs = new FileStream(path, FileMode.Create, FileAccess.Write, FileShare.None, 1 << 20);
        var hashed = ContentFactory.WriteRandom(fs, _rng, size);
        return new ExpectedFile { Sha256 = hashed.Sha256, QuickXor = hashed.QuickXor, Size = size };
    }

    private static Hashes H(ExpectedFile f) => new(f.Sha256, f.QuickXor, f.Size);
    /// <summary>
    /// True if the relative path exists as either a file or a folder, used to skip operations that
    /// would collide.
    /// </summary>
    private bool Exists(string relative) => File.Exists(_run.Full(relative)) || Directory.Exists(_run.Full(relative));

    /// <summary>
    /// Inhalt einer Office-Datei: meistens (9 von 10) aus einer echten, von
    /// Word/Excel erzeugten Vorlage mit eigenem Text, sonst ein einfaches
    /// Dokument bzw. eine einfache Mappe mit diesem Text.
    /// </summary>
    private byte[] OfficeContent(string name)
    {
        var xlsx = name.EndsWith(".xlsx", StringComparison.OrdinalIgnoreCase);
        // Next excludes its upper bound, so spreadsheets get 3 to 39 text units and documents 3 to
        // 59.
        var text = ContentFactory.Text(_rng, _rng.Next(3, xlsx ? 40 : 60));
        if (_rng.Next(10) != 0) // 9 von 10 Dateien aus einer echten Vorlage
        {
            var real = ContentFactory.FromTemplate(_rng, xlsx, text);
            // A null from the template path falls through to the simple generated document or
            // workbook.
            if (real != null) return real;
        }
        return xlsx ? ContentFactory.Xlsx(text) : ContentFactory.Docx(text);
    }

    // ---------------------------------------------------------- Operationen

    private (string, Hashes?) Create()
    {
        string path;
        ExpectedFile info;
        // The Office profile always creates Office files; the mixed profile does so for 10
        // percent; of those, 60 percent are .docx.
        if (_run.Options.Profile == Profile.Office
            || (_run.Options.Profile == Profile.Gemischt && _rng.NextDouble() < 0.10))
        {
            var ext = _rng.NextDouble() < 0.6 ? ".docx" : ".xlsx";
            path = Folder() + "\\" + Name(ext);
            // Size 0 is ignored because content is supplied, so WriteNew takes the in-memory
            // branch and a shadow is kept.
            info = WriteNew(path, 0, OfficeContent(path));
        }
        else
        {
            path = Folder() + "\\" + Name();
            info = WriteNew(path, PickSize());
        }
        _run.State.SetFile(path, info);
        return (path, H(info));
    }

    private (string?, Hashes?) Overwrite()
    {
        // Only files of at most 64 MiB are overwritten, and the new size is capped the same way,
        // so the rewrite always happens in memory with a shadow.
        var target = PickFile(f => f.Value.Size <= 64 * 1024 * 1024); // große Dateien werden nur erzeugt
        if (target == null) return (null, null);
        var size = Math.Min(PickSize(), 64L * 1024 * 1024);
        // Office files get new Office content so they stay valid documents; their entry keeps
        // OpenXml through WriteNew's name check.
        var info = WriteNew(target.Value.Key, size, target.Value.Value.OpenXml ? OfficeContent(target.Value.Key) : null);
        _run.State.SetFile(target.Value.Key, info);
        return (target.Value.Key, H(info));
    }

    private (string?, Hashes?) Append()
    {
        // The size limit leaves room for the at most 999,999 appended bytes, so the result stays
        // below 64 MiB; Office files are excluded since appending would break their structure.
        var target = PickFile(f => f.Value.Shadow != null && !f.Value.OpenXml && f.Value.Size < 64L * 1024 * 1024 - 1_000_000);
        if (target == null) return (null, null);
        var extra = ContentFactory.RandomBytes(_rng, _rng.Next(1, 1_000_000));
        using (var fs = new FileStream(_run.Full(T(target.Value.Key)), FileMode.Append, FileAccess.Write, FileShare.None))
            fs.Write(extra);
        // The same bytes are appended to a copy of the shadow, so the expected hashes come from
        // the shadow instead of re-reading the file.
        return (target.Value.Key, UpdateShadow(target.Value, fs => { fs.Seek(0, SeekOrigin.End); fs.Write(extra); }));
    }

    private (string?, Hashes?) ModifyMiddle()
    {
        var target = PickFile(f => f.Value.Shadow != null && !f.Value.OpenXml && f.Value.Size > 10);
        if (target == null) return (null, null);
        // Offset lies from 0 to Size minus 2, so at least two bytes remain from the offset on.
        var offset = _rng.NextInt64(0, target.Value.Value.Size - 1);
        // The patch never runs past the end: with Size 100 and offset 90 it is at most 10 bytes,
        // so the size stays unchanged.
        var patch = ContentFactory.RandomBytes(_rng, (int)Math.Min(_rng.Next(1, 65536), target.Value.Value.Size - offset));
        using (var fs = new FileStream(_run.Full(T(target.Value.Key)), FileMode.Open, FileAccess.Write, FileShare.None))
        {
            fs.Seek(offset, SeekOrigin.Begin);
            fs.Write(patch);
        }
        return (target.Value.Key, UpdateShadow(target.Value, fs => { fs.Seek(offset, SeekOrigin.Begin); fs.Write(patch); }));
    }

    /// <summary>
    /// Übernimmt eine gerade erfolgte Änderung in eine neue Kopie der
    /// Schattendatei und ins Soll (Größe und zwei Prüfsummen), ohne die
    /// geänderte Datei selbst noch einmal zu lesen.
    /// </summary>
    private Hashes UpdateShadow(KeyValuePair<string, ExpectedFile> target, Action<FileStream> change)
    {
        // The change is applied to a new copy, not the old shadow file, so the previous shadow
        // file is left as it was.
        var shadow = _run.Shadow(Guid.NewGuid().ToString("N"));
        File.Copy(target.Value.Shadow!, shadow);
        using (var fs = new FileStream(shadow, FileMode.Open, FileAccess.ReadWrite))
            change(fs);
        // Hashing the changed shadow gives size and both checksums for the new expected entry.
        var h = Hashes.OfFile(shadow);
        _run.State.SetFile(target.Key, new ExpectedFile
        {
            Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = h.Size,
            Shadow = shadow, OpenXml = target.Value.OpenXml,
        });
        return h;
    }

    private (string?, string?) CopyWithin()
    {
        // Copies stay at or under 200,000,000 bytes; the new name gets a "Kopie" prefix with a
        // random number in a folder from Folder.
        var target = PickFile(f => f.Value.Size <= 200_000_000);
        if (target == null) return (null, null);
        var name = Folder() + "\\Kopie " + _rng.Next(10000) + " " + Path.GetFileName(target.Value.Key);
        if (Exists(name)) return (null, null);
        File.Copy(_run.Full(target.Value.Key), _run.Full(T(name)));
        // The copy inherits the source's expected hashes; when the source has a shadow, the copy
        // gets its own shadow file so later changes to either stay separate.
        var info = new ExpectedFile
        {
            Sha256 = target.Value.Value.Sha256, QuickXor = target.Value.Value.QuickXor, Size = target.Value.Value.Size,
            Shadow = target.Value.Value.Shadow != null
                ? _run.Shadow(Guid.NewGuid().ToString("N")) : null,
            OpenXml = target.Value.Value.OpenXml,
        };
        if (info.Shadow != null) File.Copy(target.Value.Value.Shadow!, info.Shadow);
        _run.State.SetFile(name, info);
        return (target.Value.Key, name);
    }

    private (string, Hashes?) CopyFromLocal()
    {
        // Content is first written to a local source folder outside the synced tree and then
        // copied in; size is capped at 500,000,000 bytes.
        var size = Math.Min(PickSize(), 500_000_000L);
        var source = Path.Combine(_run.SourceDir, Guid.NewGuid().ToString("N") + ".src");
        ExpectedFile info;
        if (size <= 64 * 1024 * 1024)
        {
            var content = ContentFactory.RandomBytes(_rng, (int)size);
            File.WriteAllBytes(source, content);
            var h = Hashes.Of(content);
            // For in-memory sizes the local source file itself serves as the shadow and is
            // therefore kept.
            info = new ExpectedFile { Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = h.Size, Shadow = source };
        }
        else
        {
            using var fs = new FileStream(source, FileMode.Create, FileAccess.Write);
            var h = ContentFactory.WriteRandom(fs, _rng, size);
            info = new ExpectedFile { Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = size };
        }
        var name = Folder() + "\\" + Name();
        // On a name collision the source is removed and the name is returned with no hashes, so
        // the record carries a path but no byte count.
        if (Exists(name)) { File.Delete(source); return (name, null); }
        File.Copy(source, _run.Full(T(name)));
        // Streamed sources have no shadow role and are deleted after copying.
        if (info.Shadow == null) File.Delete(source);
        _run.State.SetFile(name, info);
        return (name, H(info));
    }

    private (string?, string?) RenameFile()
    {
        var target = PickFile();
        if (target == null) return (null, null);
        // A rename keeps the folder and the extension and only changes the base name.
        var newName = Path.GetDirectoryName(target.Value.Key) + "\\" + Name(Path.GetExtension(target.Value.Key));
        if (Exists(newName)) return (null, null);
        // Both the old and new paths are touched, so a failed move marks both undetermined.
        File.Move(_run.Full(T(target.Value.Key)), _run.Full(T(newName)));
        _run.State.MoveFile(target.Value.Key, newName);
        return (target.Value.Key, newName);
    }

    private (string?, string?) MoveFile()
    {
        var target = PickFile();
        if (target == null) return (null, null);
        var dir = Folder();
        var newName = dir + "\\" + Path.GetFileName(target.Value.Key);
        // Skips the move when Folder returned the file's own folder or a file of that name already
        // exists there; Folder may still have created a new empty folder.
        if (string.Equals(newName, target.Value.Key, StringComparison.OrdinalIgnoreCase) || File.Exists(_run.Full(newName)))
            return (null, null);
        File.Move(_run.Full(T(target.Value.Key)), _run.Full(T(newName)));
        _run.State.MoveFile(target.Value.Key, newName);
        return (target.Value.Key, newName);
    }

    /// <summary>
    /// All of the worker's folders except the home folder, which must stay in place.
    /// </summary>
    private List<string> MovableFolders()
        => _run.State.FoldersUnder(_home).Where(f => !string.Equals(f, _home, StringComparison.OrdinalIgnoreCase)).ToList();

    private (string?, string?) RenameFolder()
    {
        var folders = MovableFolders();
        if (folders.Count == 0) return (null, null);
        var old = folders[_rng.Next(folders.Count)];
        // The new name always ends in "ü", so renamed folders also carry a non-ASCII character.
        var newName = Path.GetDirectoryName(old) + "\\Ordner " + Words[_rng.Next(Words.Length)] + " " + _rng.Next(1000) + "ü";
        if (Directory.Exists(_run.Full(newName))) return (null, null);
        Directory.Move(_run.Full(T(old)), _run.Full(T(newName)));
        _run.State.MoveFolder(old, newName);
        return (old, newName);
    }

    private (string?, string?) MoveFolder()
    {
        var folders = MovableFolders();
        // At least two movable folders are needed, otherwise no destination other than the folder
        // itself could exist.
        if (folders.Count < 2) return (null, null);
        var folder = folders[_rng.Next(folders.Count)];
        // Destinations exclude the folder itself, anything below it, its current parent (where
        // nothing would change) and folders with four or more backslashes, which limits the depth
        // after the move.
        var targets = _run.State.FoldersUnder(_home)
            .Where(f => !ExpectedState.IsUnder(f, folder) && !string.Equals(f, folder, StringComparison.OrdinalIgnoreCase)
                && !string.Equals(f, Path.GetDirectoryName(folder), StringComparison.OrdinalIgnoreCase)
                && f.Count(c => c == '\\') < 4)
            .ToList();
        if (targets.Count == 0) return (null, null);
        var newName = targets[_rng.Next(targets.Count)] + "\\" + Path.GetFileName(folder);
        if (Directory.Exists(_run.Full(newName))) return (null, null);
        Directory.Move(_run.Full(T(folder)), _run.Full(T(newName)));
        _run.State.MoveFolder(folder, newName);
        return (folder, newName);
    }

    private string? DeleteFile()
    {
        var target = PickFile();
        if (target == null) return null;
        File.Delete(_run.Full(T(target.Value.Key)));
        _run.State.Delete(target.Value.Key);
        return target.Value.Key;
    }

    private string? DeleteFolder()
    {
        var folders = MovableFolders();
        if (folders.Count == 0) return null;
        var folder = folders[_rng.Next(folders.Count)];
        // The full path is checked to lie inside the run root before the recursive delete;
        // otherwise the operation fails as InvalidOperationException.
        if (!SafetyLock.IsInsideRun(_run.RunRoot, _run.Full(folder)))
            throw new InvalidOperationException("Löschen außerhalb des Arbeitsordners verweigert.");
        Directory.Delete(_run.Full(T(folder)), recursive: true);
        _run.State.DeleteFolder(folder);
        return folder;
    }

    private (string, long) ThousandFiles()
    {
        // Uses an existing folder only, then adds a fresh "Tausend" folder holding exactly 1000
        // files.
        var folder = Folder(allowNew: false) + "\\Tausend " + _rng.Next(100000);
        Directory.CreateDirectory(_run.Full(folder));
        _run.State.AddFolder(folder);
        long total = 0;
        for (int i = 0; i < 1000; i++)
        {
            var name = folder + "\\" + $"Datei {i:0000}.txt";
            // Each file is 10 to 4095 bytes and written in memory with a shadow; the summed sizes
            // become the byte count of the record.
            var info = WriteNew(name, _rng.Next(10, 4096));
            _run.State.SetFile(name, info);
            total += info.Size;
        }
        return (folder, total);
    }

    private (string?, Hashes?) DeepPath()
    {
        // Einmal versuchen, einen über 400 Zeichen langen Pfad anzulegen;
        // erwartet wird, dass er sofort abgelehnt wird.
        if (!_tooLongTried && !_run.Options.IsDryRun)
        {
            // TooLongPath returns null when no suitable parent exists, leaving the flag unset so a
            // later DeepPaths call tries again.
            var path = TooLongPath();
            if (path != null)
            {
                _tooLongTried = true;
                return (path, null);
            }
        }

        // Unterordner bis knapp unter 400 Zeichen
        var current = _home;
        // Target length is 370 to 400; folders are added until the server-side path is within 40
        // characters of it.
        var target = _rng.Next(370, 401);
        var parts = new[] { "Größenänderung", "Maßnahmen ß", "Übersicht 😀", "Prüfung #1", "100% & mehr", "Außendienst" };
        while (_run.ServerPathLength(current) < target - 40)
            current = current + "\\" + parts[_rng.Next(parts.Length)] + " " + _rng.Next(100);
        var baseName = "Datei äöü ß 😀 #%& " + _rng.Next(1000);
        // Room is what remains for the base name after a backslash and ".txt": with target 390 and
        // a folder path of 360 it is 390 - 360 - 1 - 4 = 25.
        var room = target - _run.ServerPathLength(current) - 1 - ".txt".Length;
        if (room < 8) return (null, null);
        // Cut avoids splitting the emoji's surrogate pair; TrimEnd then removes a space left at
        // the cut point.
        if (baseName.Length > room) baseName = Cut(baseName, room);
        var file = current + "\\" + baseName.TrimEnd() + ".txt";
        // A final check against the server path limit; when exceeded nothing is written.
        if (_run.ServerPathLength(file) > RunContext.MaxServerPath) return (null, null);
        var info = WriteNew(file, _rng.Next(10, 10000));
        _run.State.SetFile(file, info);
        return (file, H(info));
    }

    /// <summary>
    /// Kürzt so, dass kein Ersatzpaar (Emoji und ähnliche Zeichen außerhalb
    /// der Grundebene) aufgeteilt wird — sonst entstünde ein Name, den weder
    /// Windows noch SharePoint hätten anlegen können, und der Test würde ein
    /// Fehlschlagen erwarten, das keines ist.
    /// </summary>
    private static string Cut(string s, int length)
    {
        // Callers only pass a length shorter than the string; if the last kept char is the first
        // half of a pair, e.g. an emoji starting at index 17 with length 18, the result is 17
        // chars long.
        if (length <= 0 || length >= s.Length) return s.Substring(0, length);
        if (char.IsHighSurrogate(s[length - 1])) return s.Substring(0, length - 1);
        return s.Substring(0, length);
    }

    /// <summary>
    /// Versucht, eine Datei mit einem Pfad von 401 Zeichen anzulegen. Erwartet
    /// wird die sofortige Ablehnung; wird der Pfad doch angenommen, gilt das
    /// als Fehler, und die Datei wird als von SharePoint abgelehnt vermerkt.
    /// </summary>
    private string? TooLongPath()
    {
        var dir = Folder(allowNew: false);
        // The name length is chosen so that the folder, one backslash, the name and ".txt" add up
        // to exactly 401 server characters; parents leaving fewer than 10 or more than 240
        // characters are skipped.
        var target = 401 - _run.ServerPathLength(dir) - 1 - ".txt".Length;
        if (target < 10 || target > 240) return null;
        var file = dir + "\\" + "Zu lang " + new string('x', target - "Zu lang ".Length) + ".txt";
        var sw = Stopwatch.StartNew();
        try
        {
            // The write itself is the test: success means the over-long path was accepted, which
            // is recorded as an error and marked rejected.
            File.WriteAllBytes(_run.Full(file), new byte[] { 1, 2, 3 });
            _run.Record(_id, OpType.DeepPaths, file, null, 3, null, sw.ElapsedMilliseconds,
                new IOException($"Pfad mit {_run.ServerPathLength(file)} Zeichen in SharePoint wurde angenommen (erwartet: sofortige Ablehnung)."), false);
            // Recording it as rejected tells later checks not to expect this file on the server.
            _run.State.MarkRejected(file);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            _run.Notes.Add($"{DateTime.Now:HH:mm:ss} Pfad mit {401} Zeichen in SharePoint sofort abgelehnt ({ex.GetType().Name}, {sw.ElapsedMilliseconds} ms): bestanden.");
        }
        // The path is returned whether the write succeeded or was refused, which also sets the
        // once-only flag in DeepPath.
        return file;
    }

    private string InvalidNames()
    {
        var folder = Folder(allowNew: false);
        // Immer prüfen, dass Windows diese ungültigen Namen ablehnt.
        foreach (var bad in new[] { @"ungültig<1>.txt", "frage?.txt", "senk|recht.txt", "stern*.txt" })
        {
            var sw = Stopwatch.StartNew();
            try
            {
                // Each of the four names holds a character Windows forbids in file names; an
                // accepted write is recorded as a failure.
                File.WriteAllBytes(_run.Full(folder) + "\\" + bad, new byte[] { 1, 2, 3 });
                _run.Record(_id, OpType.InvalidName, folder + "\\" + bad, null, 3, null, sw.ElapsedMilliseconds,
                    new IOException("Ungültiger Name wurde angenommen (erwartet: Fehler)."), false);
            }
            catch (Exception ex) when (ex is IOException or ArgumentException or UnauthorizedAccessException or NotSupportedException)
            {
                // erwartet: sofortige Ablehnung
            }
            // Even an expected refusal counts as a failure when it took longer than 10 s.
            if (sw.Elapsed > TimeSpan.FromSeconds(10))
                _run.Record(_id, OpType.InvalidName, folder + "\\" + bad, null, null, null, sw.ElapsedMilliseconds,
                    new TimeoutException("Fehler kam erst nach mehr als 10 s."), false);
        }
        // Namen, die SharePoint ablehnt (höchstens drei je Arbeiter): Nimmt
        // Windows sie an, wird die Datei als abgelehnt vermerkt und der Fall
        // als Fehler gemeldet.
        if (_run.Options.IsDryRun || _rejectedNames >= 3) return folder;
        // Alternates by count: the first and third attempts use a random "_vti_" name, the second
        // uses ".lock".
        _rejectedNames++;
        var name = folder + "\\" + (_rejectedNames == 2
            ? ".lock" // SharePoint-Sperrdatei
            : "_vti_stresstest_" + _rng.Next(1000) + ".txt"); // _vti_-Segment
        var rejectedSw = Stopwatch.StartNew();
        try
        {
            File.WriteAllBytes(_run.Full(name), ContentFactory.RandomBytes(_rng, 100));
            // Marked rejected before recording, so the file is not expected on the server even
            // though it exists locally.
            _run.State.MarkRejected(name);
            _run.Record(_id, OpType.InvalidName, name, null, 100, null, rejectedSw.ElapsedMilliseconds,
                new IOException("Für SharePoint ungültiger Name wurde angenommen (erwartet: sofortige Ablehnung)."), false);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Lokal abgelehnt: das war die Erwartung.
        }
        return name;
    }

    private (string?, Hashes?) OfficeSavePattern(bool excel)
    {
        var ext = excel ? ".xlsx" : ".docx";
        // Only Office files with a shadow are reused; when none exists a new file is created first
        // in the same operation.
        var target = PickFile(f => f.Key.EndsWith(ext, StringComparison.OrdinalIgnoreCase) && f.Value.Shadow != null);
        string path;
        if (target is { } t)
            path = t.Key;
        else
        {
            path = Folder() + "\\" + Name(ext);
            var info = WriteNew(path, 0, OfficeContent(path));
            _run.State.SetFile(path, info);
        }
        var dir = Path.GetDirectoryName(path)!;
        var origName = Path.GetFileName(path);
        // Lock file name is "~$" plus the original name without its first two characters, e.g.
        // "Bericht_1.docx" gives "~$richt_1.docx".
        var lockFile = dir + @"\~$" + (origName.Length > 2 ? origName[2..] : origName);
        string temp1, temp2;
        if (excel)
        {
            // The lower bound 0x10000000 makes the hexadecimal name always exactly eight digits.
            temp1 = dir + @"\" + _rng.Next(0x10000000, int.MaxValue).ToString("X8"); // zufälliger Name ohne Endung
            temp2 = dir + @"\" + _rng.Next(0x10000000, int.MaxValue).ToString("X8") + ".tmp";
        }
        else
        {
            temp1 = dir + @"\~WRD" + _rng.Next(1000, 9999) + ".tmp";
            temp2 = dir + @"\~WRL" + _rng.Next(1000, 9999) + ".tmp";
        }
        // Any collision with the helper names aborts the operation before touching anything.
        if (Exists(temp1) || Exists(temp2) || Exists(lockFile)) return (null, null);

        var data = OfficeContent(path); // billiger als die Datei gerade von der Platte zu lesen
        // All four paths are marked touched before the first write, so a failure partway through
        // marks each of them undetermined.
        foreach (var p in new[] { path, lockFile, temp1, temp2 }) T(p);
        // Sperrdatei, neue Fassung in der Zwischen-Datei, dann der Austausch
        File.WriteAllBytes(_run.Full(lockFile), ContentFactory.RandomBytes(_rng, 162));
        File.WriteAllBytes(_run.Full(temp1), data);
        // Save sequence: the original moves aside to temp2, the new content moves into place under
        // the original name, then temp2 and the lock file are removed.
        File.Move(_run.Full(path), _run.Full(temp2));
        File.Move(_run.Full(temp1), _run.Full(path));
        File.Delete(_run.Full(temp2));
        File.Delete(_run.Full(lockFile));

        // The new expected content comes from the bytes just written, stored as a fresh shadow.
        var shadow = _run.Shadow(Guid.NewGuid().ToString("N"));
        File.WriteAllBytes(shadow, data);
        var h = Hashes.Of(data);
        _run.State.SetFile(path, new ExpectedFile { Sha256 = h.Sha256, QuickXor = h.QuickXor, Size = h.Size, Shadow = shadow, OpenXml = true });
        // The helper files no longer exist, so any expected entries for them are removed.
        foreach (var gone in new[] { lockFile, temp1, temp2 })
            _run.State.Delete(gone);
        return (path, h);
    }

    private string? ReadVerify()
    {
        var target = PickFile(f => f.Value.Size <= 500_000_000L);
        if (target == null) return null;
        var full = _run.Full(target.Value.Key);
        // The file is fully read and hashed, then compared with the expected entry.
        var actual = Hashes.OfFile(full);
        if (ContentCompare.Compare(target.Value.Value, actual, full) == ContentCompare.Result.Different)
        {
            _run.LocalMismatches.Add($"{target.Value.Key}: gelesen {actual.Size:N0} Bytes, quickXorHash {actual.QuickXor}, " +
                $"erwartet {target.Value.Value.Size:N0} Bytes, {target.Value.Value.QuickXor}");
            // The exception lands in Execute's handler, which records the failure and marks the
            // file undetermined.
            throw new InvalidOperationException("Gelesener Inhalt weicht vom Soll ab.");
        }
        return target.Value.Key;
    }

    private string? ExclusiveLock()
    {
        // Only files up to 50,000,000 bytes are opened for locking.
        var target = PickFile(f => f.Value.Size <= 50_000_000L);
        if (target == null) return null;
        var full = _run.Full(target.Value.Key);
        // Selbst halten, dann prüfen, dass ein zweites Öffnen tatsächlich nicht
        // geht. Die Gegenprüfungen dürfen höchstens 30 s dauern; wer länger
        // hängt, hat keine Prüfung, sondern einen Hänger gemessen.
        using var hold = new FileStream(full, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
        // Three parallel attempts to open the held file for reading; each returns null when
        // refused and a message when it succeeds.
        var probes = Enumerable.Range(0, 3).Select(_ => Task.Run(() =>
        {
            try
            {
                using var second = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
                return "Sperre wirkungslos: zweites Öffnen gelang"; // falscher Befund
            }
            catch (IOException) { return null; } // erwartet
            catch (UnauthorizedAccessException) { return null; }
        })).ToArray();
        // The lock stays held until the method returns, so all probes run against the locked file.
        if (!Task.WaitAll(probes, TimeSpan.FromSeconds(30)))
            throw new TimeoutException("Zugriff auf eine gesperrte Datei hing länger als 30 s.");
        // Any probe that got in turns the operation into a failure with that message.
        if (probes.Select(t => t.Result).FirstOrDefault(r => r != null) is { } problem)
            throw new InvalidOperationException(problem);
        return target.Value.Key;
    }

    private string? TwoWriters()
    {
        // Nur kleine Dateien, damit der Schritt nicht wie ein Hänger wirkt.
        var target = PickFile(f => f.Value.Shadow != null && !f.Value.OpenXml
            && f.Value.Size is > 100 and < 10_000_000);
        if (target == null) return null;
        var full = _run.Full(target.Value.Key);
        // Zwei Schreiber gleichzeitig: der Inhalt ist danach unbestimmt, ein
        // Konflikt ist erlaubt.
        _run.State.MarkUndetermined(new[] { target.Value.Key });
        _run.State.AllowConflict(target.Value.Key);
        // Each task gets its own Random seeded from the worker's generator, so `_rng` is never
        // used from two threads at once.
        var seeds = new[] { _rng.Next(), _rng.Next() };
        var size = target.Value.Value.Size;
        var stop = false;
        var writers = seeds.Select(seed => Task.Run(() =>
        {
            var rng = new Random(seed);
            using var fs = new FileStream(full, FileMode.Open, FileAccess.Write, FileShare.ReadWrite);
            // Each writer does at most 20 writes of 100 bytes with a flush after each, and stops
            // early once the shared flag is set.
            for (int i = 0; i < 20 && !Volatile.Read(ref stop); i++)
            {
                fs.Seek(rng.NextInt64(0, Math.Max(1, size - 100)), SeekOrigin.Begin);
                fs.Write(ContentFactory.RandomBytes(rng, 100));
                fs.Flush();
            }
        })).ToArray();
        bool done;
        try { done = Task.WaitAll(writers, TimeSpan.FromSeconds(60)); }
        catch (AggregateException ae) { throw ae.Flatten().InnerExceptions[0]; }
        if (!done)
        {
            // On timeout the flag tells the writers to stop after their current write before the
            // failure is reported.
            Volatile.Write(ref stop, true);
            throw new TimeoutException("Zwei gleichzeitige Schreiber brauchten länger als 60 s.");
        }
        return target.Value.Key;
    }
}
