using System.Diagnostics;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using Microsoft.Win32.SafeHandles;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Eine Anforderung an den Read-Cache: welche Fassung welcher Datei, für welches Laufwerk und
/// welchen Vorgang.
/// </summary>
public sealed record DownloadRequest(
    string DriveId, string ItemId, string? ETag, long Size, string DriveLetter, string? TargetUrl, string? LocalPath,
    string? ProcessName = null, int? ProcessId = null, Guid? CorrelationId = null)
{
    /// <summary>Protokollzeile zu dieser Anforderung.</summary>
    public LogEntry ToLog(LogSeverity severity, string operation, string result, long? durationMs = null) => new()
    {
        Category = LogCategory.Download, Severity = severity, Operation = operation, Result = result,
        DriveLetter = DriveLetter, TargetUrl = TargetUrl, DriveId = DriveId, ItemId = ItemId, LocalPath = LocalPath,
        ProcessName = ProcessName, ProcessId = ProcessId, CorrelationId = CorrelationId, ETagBefore = ETag,
        DurationMs = durationMs,
    };
}

/// <summary>Meldet den Fortschritt einer Übertragung an den Transfer-Monitor.</summary>
public sealed class TransferProgress(ITransfer transfer) : IProgress<long>
{
    public void Report(long value) => transfer.Report(value);
}

/// <summary>
/// Eine geöffnete Kopie aus dem Read-Cache: vollständig geladen oder als Teilstand, der je nach
/// gelesenem Bereich nachgeladen wird. Bis zum Dispose gilt die Datei als geöffnet.
/// </summary>
public sealed class CachedFile : IDisposable
{
    private readonly ReadCache _cache;
    private readonly PartialDownload? _partial;
    private readonly string _path;
    private readonly object _sync = new();
    private SafeFileHandle? _handle;
    private int _disposed;

    internal CachedFile(ReadCache cache, string path, string? eTag, long size, bool fromCache)
    {
        _cache = cache;
        _path = path;
        Size = size;
    }

    internal CachedFile(ReadCache cache, PartialDownload partial, string? eTag)
    {
        _cache = cache;
        _partial = partial;
        _path = partial.PartPath;
        Size = partial.Size;
        try { _handle = partial.OpenRead(); }
        catch { partial.Release(); throw; }
    }

    /// <summary>Lokaler Pfad; beim Teilstand nach Abschluss die fertige Cache-Datei.</summary>
    public string Path => _partial?.CurrentPath ?? _path;
    public long Size { get; }

    /// <summary>Alle Bytes liegen lokal vor.</summary>
    public bool IsComplete => _partial is null || _partial.IsComplete;

    /// <summary>Das Nachladen ist gescheitert; die Kopie wird ersetzt.</summary>
    public bool IsFailed => _partial?.IsFailed ?? false;

    /// <summary>Muss der Bereich vor dem Lesen erst geladen werden?</summary>
    public bool NeedsRange(long position, int count) => _partial is not null && !_partial.HasRange(position, count);

    public Task EnsureRangeAsync(long position, int count) =>
        _partial is null ? Task.CompletedTask : _partial.EnsureRangeAsync(position, count);

    /// <summary>Wartet, bis alle Bytes geladen sind.</summary>
    public Task WhenCompleteAsync() => _partial is null ? Task.CompletedTask : _partial.WhenCompleteAsync();

    public int Read(long position, Span<byte> buffer)
    {
        SafeFileHandle handle;
        lock (_sync)
        {
            ObjectDisposedException.ThrowIf(_disposed != 0, this);
            handle = _handle ??= File.OpenHandle(_path, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
        }
        return RandomAccess.Read(handle, buffer, position);
    }

    public void Dispose()
    {
        if (Interlocked.Exchange(ref _disposed, 1) != 0) return;
        lock (_sync) _handle?.Dispose();
        if (_partial is null) _cache.Release(_path);
        else _partial.Release();
    }
}

/// <summary>
/// Ein laufender Teilstand einer großen Datei: gelesene Bereiche werden blockweise (mit Vorauslesen)
/// per Bereichs-Download geholt, der Rest im Hintergrund der Reihe nach. Ist alles da, wird die Datei
/// als Fassung in den Read-Cache übernommen. Mehrere Öffnungen teilen sich einen Teilstand; schließt
/// die letzte vor dem Abschluss, wird er verworfen.
/// </summary>
internal sealed class PartialDownload
{
    private readonly ReadCache _cache;
    private readonly DownloadRequest _request;
    private readonly string _fileName;
    private readonly int _chunk;
    private readonly Task?[] _chunks;
    private readonly object _sync = new();
    private readonly CancellationTokenSource _cts = new();
    private readonly TaskCompletionSource _completed = new(TaskCreationOptions.RunContinuationsAsynchronously);
    private readonly SafeFileHandle _write;
    private int _refs;
    private bool _retired;
    private long _done;
    private string? _finalPath;

    public PartialDownload(ReadCache cache, DownloadRequest request, string key, string fileName)
    {
        _cache = cache;
        _request = request;
        _fileName = fileName;
        Key = key;
        Size = request.Size;
        _chunk = Math.Max(1, cache.StreamingChunkBytes);
        _chunks = new Task?[(int)((Size + _chunk - 1) / _chunk)];
        PartPath = System.IO.Path.Combine(cache.CacheDirectory, fileName + "." + Guid.NewGuid().ToString("N")[..8] + ".part");
        _write = File.OpenHandle(PartPath, FileMode.CreateNew, FileAccess.ReadWrite,
            FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess, Size);
        cache.Log.Write(request.ToLog(LogSeverity.Info, "Download gestartet", "Teilweise (Bereiche)"));
        _ = Task.Run(FillAsync);
    }

    public string Key { get; }
    public string PartPath { get; }
    public long Size { get; }
    public bool IsComplete => _completed.Task.IsCompletedSuccessfully;
    public bool IsFailed => _completed.Task.IsFaulted;

    /// <summary>Die fertige Cache-Datei nach dem Abschluss, vorher der Teilstand.</summary>
    public string CurrentPath { get { lock (_sync) return _finalPath ?? PartPath; } }

    /// <summary>Eine weitere Öffnung schließt sich an; false, wenn der Teilstand schon verworfen ist.</summary>
    public bool TryAddRef()
    {
        lock (_sync)
        {
            if (_retired || IsFailed) return false;
            _refs++;
            return true;
        }
    }

    public SafeFileHandle OpenRead()
    {
        lock (_sync)
            return File.OpenHandle(_finalPath ?? PartPath, FileMode.Open, FileAccess.Read,
                FileShare.ReadWrite | FileShare.Delete, FileOptions.RandomAccess);
    }

    public void Release()
    {
        lock (_sync)
        {
            if (--_refs > 0 || _retired) return;
            _retired = true;
        }
        _cache.Forget(this);
        if (IsComplete) return;
        // Keine Öffnung mehr: der unvollständige Teilstand wird verworfen.
        _cts.Cancel();
        _completed.TrySetCanceled();
    }

    public bool HasRange(long position, int count)
    {
        if (IsComplete) return true;
        var (first, last) = Chunks(position, count);
        for (var i = first; i <= last; i++)
            if (_chunks[i] is not { IsCompletedSuccessfully: true }) return false;
        return true;
    }

    public Task EnsureRangeAsync(long position, int count)
    {
        if (IsComplete) return Task.CompletedTask;
        var (first, last) = Chunks(position, count);
        var needed = new List<Task>();
        for (var i = first; i <= Math.Min(_chunks.Length - 1, last + _cache.StreamingReadAheadChunks); i++)
        {
            var task = Fetch(i);
            if (i <= last) needed.Add(task);
        }
        return Task.WhenAll(needed);
    }

    public Task WhenCompleteAsync() => _completed.Task;

    private (int First, int Last) Chunks(long position, int count)
    {
        var first = (int)Math.Min(_chunks.Length - 1, position / _chunk);
        var last = (int)Math.Min(_chunks.Length - 1, (position + Math.Max(1, count) - 1) / _chunk);
        return (Math.Max(0, first), Math.Max(0, last));
    }

    private Task Fetch(int index)
    {
        lock (_sync)
        {
            if (_chunks[index] is { IsFaulted: false, IsCanceled: false } running) return running;
            return _chunks[index] = FetchAsync(index);
        }
    }

    private async Task FetchAsync(int index)
    {
        await Task.Yield();
        var offset = (long)index * _chunk;
        var length = (int)Math.Min(_chunk, Size - offset);
        try
        {
            // Der Bereich landet an seiner Stelle im Teilstand (DownloadRangeAsync schreibt ab offset in das Ziel).
            await using var target = new FileStream(PartPath, FileMode.Open, FileAccess.Write, FileShare.ReadWrite | FileShare.Delete, 0);
            var range = await _cache.Remote.DownloadRangeAsync(_request.DriveId, _request.ItemId, _request.ETag!,
                offset, length, target, _cts.Token).ConfigureAwait(false);
            if (_request.ETag != null && range.ETag != null && range.ETag != _request.ETag)
                throw new RemoteException(RemoteErrorKind.PreconditionFailed,
                    "Die Datei wurde während des Ladens in SharePoint geändert.");
            if (range.BytesWritten != length)
                throw new IOException($"Bereich {offset:N0} unvollständig geladen ({range.BytesWritten:N0} von {length:N0} Bytes).");
            Interlocked.Add(ref _done, length);
        }
        catch (Exception ex) when (!_cts.IsCancellationRequested)
        {
            // Kein Bereichs-Download: künftige Öffnungen laden die Datei vollständig.
            if (ex is NotSupportedException) _cache.RangeUnsupported();
            Fail(ex);
            throw;
        }
        catch (Exception) when (_completed.Task.IsFaulted)
        {
            // Ist der Download schon gescheitert, gilt dessen Fehler für jeden Bereich.
            await _completed.Task.ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>Lädt die übrigen Bereiche der Reihe nach und übernimmt die Datei in den Cache.</summary>
    private async Task FillAsync()
    {
        var pegel = Stopwatch.StartNew();
        using var transfer = _cache.Transfers?.Begin(_request.LocalPath ?? "", $"{_request.DriveLetter}:", false, Size);
        try
        {
            for (var i = 0; i < _chunks.Length; i++)
            {
                await Fetch(i).ConfigureAwait(false);
                transfer?.Report(Interlocked.Read(ref _done));
            }
            transfer?.Complete();
            _write.Dispose();
            var path = System.IO.Path.Combine(_cache.CacheDirectory, _fileName);
            lock (_sync)
            {
                if (File.Exists(path)) File.Delete(PartPath);
                else File.Move(PartPath, path);
                _finalPath = path;
            }
            await _cache.RegisterAsync(_request, _request.ETag!, _fileName, Size).ConfigureAwait(false);
            _cache.Log.Write(_request.ToLog(LogSeverity.Info, "Download", "OK", pegel.ElapsedMilliseconds) with
            {
                Message = $"{Size:N0} Bytes in {pegel.ElapsedMilliseconds} ms bereichsweise geladen.",
            });
            _completed.TrySetResult();
            _cache.Forget(this);
        }
        catch (Exception ex)
        {
            if (!_cts.IsCancellationRequested) Fail(ex);
            _write.Dispose();
            try { File.Delete(PartPath); } catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
        }
    }

    private void Fail(Exception ex)
    {
        if (!_completed.TrySetException(ex)) return;
        _cache.Forget(this);
        _cts.Cancel();
        _cache.Log.Write(_request.ToLog(LogSeverity.Error, "Download", "Fehler") with
        {
            ErrorCode = (ex is RemoteException re ? re.StatusCode?.ToString() : null) ?? ex.GetType().Name,
            ErrorText = ex.Message,
        });
    }
}
