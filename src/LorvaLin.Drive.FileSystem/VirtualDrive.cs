/*
 * Exposes remote library content as a CBFS virtual drive. The constructor configures the CBFS
 * object and Wire subscribes handlers that turn each file-system callback into calls on the mount
 * layout and the per-library namespace. Paths are normalized, routed to a library scope (loaded
 * and listed on demand through Wait, which keeps resetting the CBFS timeout) and resolved to view
 * nodes. Open files keep a FileState shared by all their handles and a HandleState per handle,
 * held through GCHandles until close. Reads use a local staging copy when one exists, otherwise
 * the read cache; writes go through the staging copy after policy, licence, database and capacity
 * checks.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Runtime.InteropServices;
using callback.CBFSConnect;
using LorvaLin.Drive.Cbfs;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using Microsoft.Win32.SafeHandles;
using LorvaLin.Drive.FileSystem.Capacity;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem;

/// <summary>Ein LorvaLin.Drive-Laufwerk: bildet ein Stammverzeichnis als virtuelles Laufwerk (CBFS) ab.</summary>
public sealed partial class VirtualDrive : IDisposable
{
    /// <summary>
    /// Win32 error codes returned to CBFS through ResultCode. The access masks below are tested
    /// against DesiredAccess in the open handler.
    /// </summary>
    private const int ErrorFileNotFound   = 2;
    private const int ErrorPathNotFound   = 3;
    private const int ErrorAccessDenied   = 5;
    private const int ErrorNotSameDevice  = 17;  // ERROR_NOT_SAME_DEVICE
    private const int ErrorUnexpectedNetworkError = 59; // ERROR_UNEXP_NET_ERR
    private const int ErrorNotReady       = 21;
    private const int ErrorSharingViolation = 32; // ERROR_SHARING_VIOLATION
    private const int WriteAccessMask     = 0x000D_0156; // WRITE_DATA | APPEND | WRITE_EA | DELETE_CHILD | WRITE_ATTRIBUTES | DELETE | WRITE_DAC | WRITE_OWNER
    /// <summary>
    /// DELETE access bit. For folders and mount-layer entries this is the only requested access
    /// that is checked against write permission.
    /// </summary>
    private const int DeleteAccess        = 0x0001_0000;
    private const int ErrorDiskFull       = 112; // ERROR_DISK_FULL
    private const int ReadDataAccess      = 0x0000_0001; // FILE_READ_DATA: Datei wird zum Lesen geöffnet → Hydration
    private const long AttrRecallOnDataAccess = 0x0040_0000; // abgerufen bei Zugriff; der Zugriff löst herunterladen aus
    /// <summary>
    /// Passed to MountMedia and to each ResetTimeout call. Wait resets every 10 s and NextEntry
    /// every 200 ms, both well inside this limit.
    /// </summary>
    private const int EventTimeoutMs      = 30_000; // Zeitlimit je Callback; längere Netzanfragen setzen es per ResetTimeout zurück
    /// <summary>
    /// One CBFS object per drive. It is created in the constructor and disposed only by Dispose,
    /// after Unmount.
    /// </summary>
    private readonly callback.CBFSConnect.CBFS _cbfs;
    private readonly string _letter;
    private readonly bool _readOnly;
    /// <summary>
    /// Maps drive paths to library scopes, virtual folders, mount points and read-only or protected
    /// areas.
    /// </summary>
    private readonly IMountLayout _layout;
    private readonly MountServices _services;
    private readonly ReadCache _cache;
    private readonly IActivityLog _log;
    private readonly string _shareName;
    private readonly string _label;
    /// <summary>
    /// Telemetry sink for this drive letter. It receives listing timings and callback durations.
    /// </summary>
    private readonly DriveMeter _meter;
    /// <summary>
    /// Set only after the mounting point has been added. Notify and Unmount test it.
    /// </summary>
    private bool _mounted;
    /// <summary>
    /// Cached result of TotalSectors, computed on first use.
    /// </summary>
    private long? _totalSectors;
    /// <summary>
    /// Keys are the path plus "|True" or "|False" for block mode. Each path therefore raises one
    /// event-log entry and notice per mode while the drive exists.
    /// </summary>
    private readonly HashSet<string> _fileDbWarned = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// A single throttle for all name and path rejections, so at most one such notice per minute in
    /// total.
    /// </summary>
    private readonly NoticeThrottle _nameNotices = new(TimeSpan.FromMinutes(1));
    /// <summary>
    /// Time of the last "managed elsewhere" notice per path. It is read and updated under a lock in
    /// ElsewhereDenied.
    /// </summary>
    private readonly Dictionary<string, DateTime> _elsewhereNoticed = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Throttles licence-block notices to at most one per ten minutes, whichever path triggers
    /// them.
    /// </summary>
    private readonly NoticeThrottle _licenseNotices = new(TimeSpan.FromMinutes(10));

    /// <summary>
    /// Stores the configuration, creates the licensed CBFS object and registers all handlers.
    /// Nothing is visible until Mount is called. FireAllOpenCloseEvents is set so open and close
    /// events arrive for each handle, which the per-file Handles count relies on.
    /// </summary>
    public VirtualDrive(string letter, string label, string shareName, bool readOnly,
        IMountLayout layout, MountServices services)
    {
        _letter = letter;
        _meter = Telemetry.Drive(letter);
        _label = label;
        _shareName = shareName;
        _readOnly = readOnly;
        _layout = layout;
        _services = services;
        _cache = services.Cache;
        _log = services.Log;
        _cbfs = CbfsLicensing.Create();
        _cbfs.Initialize("{5F2C6AFD-CFC7-4C56-84E6-6E801BD12C84}");
        _cbfs.StorageType = 0;
        _cbfs.StorageCharacteristics = 0;
        _cbfs.FireAllOpenCloseEvents = true;
        _cbfs.FileSystemName = "LorvaLin";
        Wire();
    }

    /// <summary>Freigabename unter der Namenskonvention <c>{Anzeigename}-{Laufwerksbuchstabe}-S{SessionId}</c>.</summary>
    public static string ShareNameFor(string letter, string displayName, int sessionId)
    {
        // Keeps only letters, digits, '-', '.' and '_' from the display name, or from the letter
        // when the name is null. For example, "Team Docs (A)" with letter "X" and session 3 gives
        // "TeamDocsA-X-S3".
        string readable = new(((displayName ?? letter)).Where(
            c => char.IsLetterOrDigit(c) || c == '-' || c == '.' || c == '_').ToArray());
        // A name made up only of removed characters falls back to the drive letter.
        if (readable.Length == 0)
        {
            readable = letter;
        }

        // Only the readable part is capped at 40 characters. The letter and session suffix are
        // always appended in full.
        if (readable.Length > 40)
        {
            readable = readable[..40];
        }

        return $"{readable}-{letter}-S{sessionId}";
    }

    /// <summary>
    /// Uses the same share name that is passed to CBFS in MountPointSpec.
    /// </summary>
    public string UncPath => @"\\LorvaLin\" + _shareName;
    public bool IsMounted => _mounted;

    /// <summary>Schreiben ist an: Richtlinie erlaubt es und das Laufwerk ist nicht schreibgeschützt.</summary>
    public bool WriteEnabled => _services.AllowWrite && !_readOnly;

    /// <summary>
    /// The order matters: create storage, mount media with the callback timeout, set the Explorer
    /// label, then add the mounting point. If any step throws, the storage is deleted and its own
    /// CBFS error swallowed. The original exception is rethrown and _mounted stays false.
    /// </summary>
    public void Mount()
    {
        _cbfs.CreateStorage();
        try
        {
            _cbfs.MountMedia(EventTimeoutMs);
            ExplorerIntegration.SetLabel(_shareName, _label);
            // The same flags and spec string are passed to RemoveMountingPoint in Unmount.
            _cbfs.AddMountingPoint(MountPointSpec, 0x1004_0000, 0);
            _mounted = true;
        }
        catch
        {
            try { _cbfs.DeleteStorage(true); } catch (CBFSConnectException) { }
            throw;
        }
    }

    /// <summary>
    /// Spec string shared by AddMountingPoint and RemoveMountingPoint so that both name the same
    /// point.
    /// </summary>
    private string MountPointSpec => $"{_letter}:;LorvaLin;{_shareName}";

    /// <summary>
    /// Safe to call repeatedly. The flag is cleared before teardown so Notify stops sending. CBFS
    /// errors are ignored in each step so the later steps and the label removal still run.
    /// </summary>
    public void Unmount()
    {
        if (!_mounted)
        {
            return;
        }
        _mounted = false;
        try { _cbfs.RemoveMountingPoint(-1, MountPointSpec, 0x1004_0000, 0); }
        catch (CBFSConnectException) { }
        try { _cbfs.UnmountMedia(true); } catch (CBFSConnectException) { }
        try { _cbfs.DeleteStorage(true); } catch (CBFSConnectException) { }
        ExplorerIntegration.RemoveLabel(_shareName);
    }

    /// <summary>Meldet den übrigen Freigaben dieser Bibliothek die Änderungen; läuft im Hintergrund, damit das nicht im CBFS-Callback geschieht.</summary>
    private void Echo(LibraryScope scope, params TreeChange[] changes)
    {
        // With fewer than two views, no other share shows this library, so there is nothing to
        // notify.
        if (scope.Views.Count < 2)
        {
            return; // keine andere Freigabe zeigt diese Bibliothek
        }

        // Runs on the thread pool and is not awaited, so the callback returns at once and a
        // notification failure never reaches CBFS.
        _ = Task.Run(() => scope.NotifyOthers(_letter, changes));
    }

    /// <summary>Meldet dieser Freigabe, dass sich im Baum etwas geändert hat (vom Verfolger gerufen).</summary>
    public void Notify(System.Collections.Generic.IEnumerable<TreeChange> changes, string prefix = "")
    {
        if (!_mounted)
        {
            return;
        }
        foreach (var change in changes)
        {
            // Added maps to CBFS action 1 and Removed to 2. Every other kind, including Modified,
            // uses action 6.
            var action = change.Kind switch
            {
                TreeChangeKind.Added => 1,
                TreeChangeKind.Removed => 2,
                _ => 6,
            };
            var path = prefix + change.Path;
            try
            {
                _cbfs.NotifyDirectoryChange(path, action, "", false);
            }
            catch (CBFSConnectException ex)
            {
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Connection, Severity = LogSeverity.Debug,
                    Operation = "Änderungsmeldung", Result = "Fehler", LocalPath = LocalPath(path), ErrorText = ex.Message,
                    DriveLetter = _letter});
            }
        }
    }

    /// <summary>
    /// Unmount runs first, so the CBFS object is disposed only after its mounting point and storage
    /// are gone.
    /// </summary>
    public void Dispose()
    {
        Unmount();
        _cbfs.Dispose();
    }

    // ------------------------------------------------------------------
    // Pfadauflösung
    // ------------------------------------------------------------------

    /// <summary>Der Pfad, unter dem der Benutzer diese Datei in der Explorer-Leiste sieht.</summary>
    private string LocalPath(string path) => _letter + ":" + (path.Length == 0 ? "\\" : path);

    /// <summary>CBFS liefert den Stammordner als leere Zeichenfolge.</summary>
    private static string Normalize(string fileName) => fileName.Length == 0 ? @"\" : fileName;

    /// <summary>Dateiattribute für den Explorer: Ordner, Archiv, schreibgeschützt und Abruf bei Datenzugriff für Dateien ohne lokale Arbeitskopie.</summary>
    private long FileAttributes(ViewNode n, bool readOnly = false)
    {
        if (n.IsFolder)
        {
            return 0x10; // FILE_ATTRIBUTE_DIRECTORY
        }
        long attrs = 0x20; // FILE_ATTRIBUTE_ARCHIVE
        if (ShowReadOnly || readOnly)
        {
            attrs |= 0x1; // FILE_ATTRIBUTE_READONLY
        }
        if (n.StagingFile == null)
        {
            attrs |= AttrRecallOnDataAccess;
        }
        return attrs;
    }

    /// <summary>Ein Eintrag des Mount-Layers als Anzeigeknoten.</summary>
    private static ViewNode Virtual(NodeInfo n) => new(n.ItemId, null, n.Name, n.IsFolder, 0, n.CreatedUtc,
        n.ModifiedUtc, null, null, null, null, false, false);

    /// <summary>Bibliothek und Pfad innerhalb der Bibliothek, mit allem Benötigten aufgefüllt.</summary>
    private (LibraryScope Scope, string Relative)? Route(string path, bool includeTarget = false)
    {
        var scoped = RouteScope(path);
        if (scoped == null)
        {
            return null;
        }

        var (scope, rel) = scoped.Value;
        // Listing is skipped when the namespace already knows the path, which keeps repeated
        // callbacks for the same folder off the network.
        if (scope.NeedsListing(rel, includeTarget))
        {
            Wait(scope.EnsurePathAsync(rel, CancellationToken.None, includeTarget));
        }

        return (scope, rel);
    }

    /// <summary>Bibliothek und Pfad, wie der Mount-Layer sie zuordnet; lädt die Bibliothek bei Bedarf.</summary>
    private (LibraryScope Scope, string Relative)? RouteScope(string path)
    {
        var mount = _layout.Route(path);
        if (mount == null)
        {
            return null;
        }

        // The layout hands back the scope as a task. Wait blocks the callback while keeping the
        // CBFS timeout alive, and loading follows only if the library has not been loaded yet.
        var scope = Wait(mount.Scope);
        if (!scope.IsLoaded)
        {
            Wait(scope.EnsureLoadedAsync(null, ct: CancellationToken.None));
        }

        return (scope, mount.RelativePath);
    }

    /// <summary>
    /// Scope is null for mount-layer virtual entries, and the open handler uses that to treat them
    /// like folders.
    /// </summary>
    private readonly record struct Resolved(ViewNode Node, LibraryScope? Scope, string Relative);

    /// <summary>
    /// A virtual entry wins over library content at the same path. A null result means either no
    /// route or no node after listing.
    /// </summary>
    private Resolved? Resolve(string path)
    {
        var virt = _layout.FindVirtual(path);
        if (virt != null)
        {
            return new Resolved(Virtual(virt), null, path);
        }

        var route = Route(path);
        if (route == null)
        {
            return null;
        }

        var (scope, rel) = route.Value;
        var node = scope.Namespace.Find(rel);
        return node == null ? null : new Resolved(node, scope, rel);
    }

    /// <summary>Aufzählung eines Ordners. Der Explorer ruft mehrmals nach Einträgen, also bleibt der Inhalt zwischen den Aufrufen in einer Sitzung.</summary>
    private EnumerationState? BeginEnumeration(string path, string mask)
    {
        // ReadOnly is decided once for the directory and then applied to every entry this
        // enumeration returns.
        var state = new EnumerationState { Mask = mask, ReadOnly = _layout.ReadOnlyReason(path) != null };

        // virtuelle Ordner des Mount-Layers, nicht aus SharePoint
        var virt = _layout.ListVirtual(path);
        // Virtual directories come from the layout and are fully queued at once, with no scope or
        // loading task.
        if (virt != null)
        {
            Enqueue(state, virt.Select(Virtual).ToList());
            return state;
        }

        var scoped = RouteScope(path);
        if (scoped == null)
        {
            return null;
        }

        var (scope, rel) = scoped.Value;
        state.Scope = scope;
        state.Relative = rel;
        // A timestamp is taken only when a listing is actually needed, so a zero start marks
        // listings served from the namespace.
        long started = scope.NeedsListing(rel) ? Stopwatch.GetTimestamp() : 0;
        StepTimer steps = started == 0 ? default : Steps.Start();
        // BeginListAsync completes once listing has begun. Its result is the task for the rest of
        // the listing, which NextEntry polls page by page.
        state.Loading = Wait(scope.BeginListAsync(rel, CancellationToken.None));
        _meter.DirectoryListing(started);

        Steps.End(Step.DirLoad, ref steps);
        // Null means the folder is unknown to the namespace, and the enumeration handler then
        // reports path not found.
        var list = scope.Namespace.List(rel);
        if (list == null)
        {
            return null;
        }

        // Mount points below this folder are queued before the library's own entries. A library
        // item with the same name is then skipped through the Returned set.
        var mounts = _layout.MountPoints(path);
        if (mounts.Count > 0)
        {
            Enqueue(state, mounts.Select(Virtual).ToList());
        }

        Enqueue(state, list);
        return state;
    }

    /// <summary>
    /// Filters by the CBFS mask, sorts each batch case-insensitively and drops names already
    /// returned. Re-enqueuing the growing list after each page therefore adds only new entries, but
    /// ordering holds only within a batch.
    /// </summary>
    private void Enqueue(EnumerationState state, List<ViewNode> list)
    {
        foreach (var n in list.Where(n => _cbfs.FileMatchesMask(state.Mask, n.Name, false))
                 .OrderBy(n => n.Name, StringComparer.OrdinalIgnoreCase))
        {
            // Jeder Name wird nur ein Mal ausgegeben.
            if (state.Returned.Add(n.Name))
            {
                state.Pending.Enqueue(n);
            }
        }
    }

    /// <summary>
    /// Returns queued entries first. When the queue is empty and listing is still running, it waits
    /// up to 200 ms, resets the timeout, rereads the folder and loops. It returns null only after
    /// Loading has finished and no new entries were queued.
    /// </summary>
    private ViewNode? NextEntry(EnumerationState state)
    {
        while (true)
        {
            if (state.Pending.TryDequeue(out var n))
            {
                return n;
            }

            if (state.Loading == null || state.Scope == null)
            {
                return null;
            }

            // Seite für Seite: kurz auf die Listung warten, das CBFS-Zeitlimit zurücksetzen und
            // ausgeben, was schon da ist.
            bool done = ((IAsyncResult)state.Loading).AsyncWaitHandle.WaitOne(TimeSpan.FromMilliseconds(200));
            // Reset on every pass, whether or not the page arrived, so an enumeration of a slow
            // folder never exceeds the callback timeout.
            _cbfs.ResetTimeout(EventTimeoutMs);
            if (done)
            {
                // Rethrows a listing failure into the enumeration callback, which maps it to an
                // error result for Explorer.
                state.Loading.GetAwaiter().GetResult(); // Fehler der Listung werfen
                state.Loading = null;
            }

            var list = state.Scope.Namespace.List(state.Relative);
            if (list != null)
            {
                Enqueue(state, list);
            }
        }
    }

    /// <summary>
    /// Reuses the timeout-resetting wait, then returns the result or rethrows the task's exception.
    /// </summary>
    private T Wait<T>(Task<T> task)
    {
        Wait((Task)task);
        return task.GetAwaiter().GetResult();
    }

    /// <summary>Wartet auf eine Netzanfrage und setzt dabei alle zehn Sekunden das CBFS-Zeitlimit zurück, damit der Callback nicht abläuft.</summary>
    private void Wait(Task task)
    {
        // Blocks in 10-second slices; with a 30-second timeout each reset comes well before
        // expiry. GetResult rethrows the task's own exception rather than an AggregateException,
        // so the callers' type checks work.
        while (!((IAsyncResult)task).AsyncWaitHandle.WaitOne(TimeSpan.FromSeconds(10)))
        {
            _cbfs.ResetTimeout(EventTimeoutMs);
        }
        task.GetAwaiter().GetResult();
    }

    /// <summary>
    /// ElsewhereException is tested first and raises a throttled notice. Name codes 123 and 206
    /// also raise a throttled notice, other namespace errors pass their own code through, and
    /// unauthorized remote calls and scopes in use become access denied. Everything else becomes
    /// the unexpected-network error.
    /// </summary>
    private int ErrorFor(Exception ex) => ex switch
    {
        // Kollision, ungültiger Name, Bibliothek weg: HRESULT wie beim lokalen Datenträger, und im Protokoll die Ursache statt STATUS_UNEXPECTED_NETWORK
        ElsewhereException ee => ElsewhereDenied(ee),
        NamespaceException ne and ({ Win32Error: 123 } or { Win32Error: 206 }) => NameRejected(ne),
        NamespaceException ne => ne.Win32Error,
        RemoteException { Kind: RemoteErrorKind.Unauthorized } => ErrorAccessDenied,
        ScopeInUseException => ErrorAccessDenied,
        _ => ErrorUnexpectedNetworkError,
    };

    /// <summary>
    /// The larger of 1 TiB and the capacity budget, in 512-byte sectors. Without a guard this gives
    /// 2^40 / 512 = 2,147,483,648 sectors; a 2 TiB budget gives 4,294,967,296. The value is cached
    /// after the first query.
    /// </summary>
    private long TotalSectors => _totalSectors ??=
        Math.Max(1L << 40, _services.Capacity?.Settings.BudgetBytes ?? 0) / 512L; // mindestens 1 TiB, sonst das Budget

    /// <summary>
    /// The low 16 bits of the HResult carry the Win32 code for I/O exceptions raised from Windows
    /// errors. Both disk-full codes, 39 and 112, count.
    /// </summary>
    private static bool IsDiskFull(Exception ex) => ex is IOException ioEx
        && (ioEx.HResult & 0xFFFF) is 39 /* ERROR_HANDLE_DISK_FULL */ or ErrorDiskFull;

    /// <summary>Lässt das Schreiben nur zu, wenn der Datenträger noch Platz hat; verzögert es, wenn der Kapazitätsschutz das verlangt. Abweisungen gehen ins Protokoll.</summary>
    private int? CheckCapacity(FileState file, long newSize)
    {
        var guard = _services.Capacity;
        if (guard == null)
        {
            return null;
        }

        // Prefers the live namespace size, because earlier writes on this open file may have grown
        // it beyond the size seen at open.
        var current = file.Scope.Namespace.Node(file.Key)?.Size ?? file.Node.Size;
        var grows = newSize - current;
        if (grows <= 0)
        {
            return null;
        }

        string? label = null;
        long? quota = null;
        // ohne Einzelbibliothek: Kontingent der Bibliothek der Datei prüfen
        if (_layout is not SingleLibraryLayout)
        {
            label = file.Scope.Label;
            // Quota is looked up only for multi-library layouts. With a single library, the
            // volume-size handler applies the quota instead.
            quota = _services.Quota?.Remaining(file.Scope.Target.DriveId);
        }

        // The guard receives both the final size and the growth, plus the library label and
        // remaining quota when known.
        var decision = guard.BeforeWrite(newSize, grows, label, quota);
        if (decision.DiskFull)
        {
            _log.Write(new LogEntry
            {
                Category = LogCategory.FileOperation, Severity = LogSeverity.Warning, Operation = "Schreiben",
                Result = "Datenträger voll", DriveLetter = _letter, DriveId = file.Scope.Target.DriveId, LocalPath = LocalPath(file.MountPath),
                ProcessName = file.ProcessName, CorrelationId = file.CorrelationId,
                Message = $"Abgelehnt: {decision.Reason}. Bereits gespeicherte Daten bleiben unverändert.",
            });
            return ErrorDiskFull;
        }
        // Accepted growth is charged to the library quota only when a quota was looked up above.
        if (quota != null)
        {
            _services.Quota?.Consumed(file.Scope.Target.DriveId, grows);
        }
        if (decision.Delay > TimeSpan.Zero)
        {
            // Sleeping on the callback thread stalls the caller's write, which is how the guard
            // slows writing down.
            Thread.Sleep(decision.Delay);
        }
        return null;
    }

    /// <summary>Datei wird anderswo verwaltet: Schreiben abweisen und je Pfad höchstens alle zehn Minuten benachrichtigen.</summary>
    private int ElsewhereDenied(ElsewhereException ee)
    {
        // The check and the timestamp update happen under one lock, so concurrent denials for the
        // same path within ten minutes raise a single notice. The notice is added outside the
        // lock.
        bool fresh;
        using (Steps.Lock(_elsewhereNoticed, LockHolder.Other))
        {
            fresh = !_elsewhereNoticed.TryGetValue(ee.Path, out var last) || DateTime.UtcNow - last > TimeSpan.FromMinutes(10);
            if (fresh)
            {
                _elsewhereNoticed[ee.Path] = DateTime.UtcNow;
            }
        }
        if (fresh)
        {
            _services.Notices.Add(NoticeKind.UploadProblem, "LorvaLin.Drive – Datei schreibgeschützt", ee.Path + ": " + ee.Message, ee.Path);
        }
        // Returns the exception's own code whether or not a notice was raised.
        return ee.Win32Error;
    }

    /// <summary>Name oder Pfad, den SharePoint nicht annimmt: unterschieden allein durch den Fehlercode; höchstens einmal je Minute eine Nachricht.</summary>
    private int NameRejected(NamespaceException ne)
    {
        // The same throttle serves both codes and all paths.
        if (_nameNotices.TryEnter(DateTime.UtcNow))
        {
            _services.Notices.Add(NoticeKind.UploadProblem,
                ne.Win32Error == NamespaceException.InvalidName ? "LorvaLin.Drive – Name nicht zulässig" : "LorvaLin.Drive – Pfad zu lang",
                $"Laufwerk {_letter}: {ne.Message}. SharePoint nimmt diesen Namen bzw. Pfad nicht an; die Datei bzw. der Ordner wurde nicht angelegt.");
        }
        return ne.Win32Error;
    }

    /// <summary>Schreiben wegen abgelaufener Lizenz abgewiesen: deutliche Nachricht, höchstens alle zehn Minuten.</summary>
    private void LicenseDenied(string text)
    {
        // Writes are refused on every call. Only the notice is throttled.
        if (_licenseNotices.TryEnter(DateTime.UtcNow))
        {
            _services.Notices.Add(NoticeKind.License, "LorvaLin.Drive – Lizenz abgelaufen", text);
        }
    }

    // ------------------------------------------------------------------
    // Bibliotheken: Freigabe kann einen Teil des Laufwerks sperren
    // ------------------------------------------------------------------

    /// <summary>Dateien schreibgeschützt anzeigen, wenn Schreiben abgeschaltet oder durch die Lizenz gesperrt ist.</summary>
    private bool ShowReadOnly => !WriteEnabled || _services.LicenseWriteBlock != null;

    /// <summary>Prüft, ob an diesem Pfad geschrieben werden darf; sonst steht der Grund in <paramref name="reason"/>. <paramref name="structural"/> umfasst Anlegen, Umbenennen und Löschen.</summary>
    private bool WriteAllowed(string path, bool structural, out string reason)
    {
        // Checks run from global to specific and the first failure sets the reason: policy,
        // read-only drive, licence, layout read-only areas, libraries without versioning when that
        // setting is on, then protected paths for structural changes.
        if (!_services.AllowWrite)
        {
            reason = "Schreiben ist per Richtlinie „Schreiben erlauben“ für alle Laufwerke abgeschaltet.";
            return false;
        }
        if (_readOnly)
        {
            reason = "Das Laufwerk ist schreibgeschützt (Zugriffsmodus NurLesen).";
            return false;
        }
        if (_services.LicenseWriteBlock is { } licenseReason)
        {
            reason = licenseReason;
            // Raising the licence notice is a side effect of the check, so any caller of
            // WriteAllowed can trigger it.
            LicenseDenied(licenseReason);
            return false;
        }
        // Bereiche, die der Mount-Layer schreibgeschützt hält
        if (_layout.ReadOnlyReason(path) is { } roReason)
        {
            reason = roReason;
            return false;
        }
        if (_services.VersioningMode == VersioningMode.ReadOnly)
        {
            // VersioningDisabled gives the library name for the path, or null when versioning is
            // on or the path has no library.
            var library = VersioningDisabled(path);
            if (library != null)
            {
                reason = $"In der Bibliothek „{library}“ ist die Versionierung ausgeschaltet; Schreiben ist per Einstellung „Bibliotheken ohne Versionierung: nur lesen“ gesperrt.";
                return false;
            }
        }
        if (structural && _layout.IsProtected(path))
        {
            // Collection layouts pick the text by depth: "\Lib" gets the root text and
            // "\Lib\Folder" gets the sub-folder text. Other layouts use a fixed root message.
            reason = _layout is CollectionLayout col
                ? (path.TrimStart('\\').Contains('\\') ? col.ProtectedSubText : col.ProtectedRootText)
                : "Der Stamm des Laufwerks lässt sich nicht umbenennen oder löschen.";
            return false;
        }
        reason = "";
        return true;
    }

    // Access-Datenbanken (.mdb/.accdb)
    private static bool IsFileDatabase(string path)
    {
        // Tests the last extension only, case-insensitively: "a.ACCDB" matches, but "a.accdb.bak"
        // does not.
        var ext = Path.GetExtension(path);
        return ext.Equals(".mdb", StringComparison.OrdinalIgnoreCase) || ext.Equals(".accdb", StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>
    /// Called when a file is created and when a file is opened with write access. Each call writes
    /// an activity-log entry; the event-log entry and user notice appear once per path and mode. It
    /// returns true only in Block mode, so in warn mode the open goes ahead.
    /// </summary>
    private bool FileDatabaseBlocked(string path, string? process, int? pid)
    {
        if (!IsFileDatabase(path))
        {
            return false;
        }
        var mode = _services.FileDatabaseMode;
        var location = LocalPath(path);
        var reason = mode == FileDatabaseMode.Block
            ? location + " ist eine Access-Datenbank. Schreiben ist per Richtlinie gesperrt; die Datei lässt sich nur lesend öffnen."
            : location + " ist eine Access-Datenbank. Dateibasierte Datenbanken vertragen keine Synchronisation über SharePoint; bitte nicht gleichzeitig mit anderen Benutzern bearbeiten. Änderungen werden nach dem Schließen als Ganzes hochgeladen.";
        _log.Write(new LogEntry { Category = LogCategory.FileDatabase, Severity = LogSeverity.Warning, Operation = "Dateidatenbank zum Schreiben geöffnet", Result = mode == FileDatabaseMode.Block ? "Gesperrt" : "Gewarnt", DriveLetter = _letter,
            LocalPath = location, ProcessName = process, ProcessId = pid, Message = reason, CorrelationId = Guid.NewGuid() });
        bool fresh;
        using (Steps.Lock(_fileDbWarned, LockHolder.Other))
        {
            // The key includes the mode, so switching the policy between warn and block raises a
            // fresh notice for a path that has already been reported.
            fresh = _fileDbWarned.Add(path + "|" + (mode == FileDatabaseMode.Block));
        }
        if (fresh)
        {
            _services.EventLog.Write(mode == FileDatabaseMode.Block ? WriteEventIds.FileDatabaseBlocked : WriteEventIds.FileDatabaseWarning, LogSeverity.Warning,
                (mode == FileDatabaseMode.Block ? $"Eine Access-Datenbank{EventText.On(_letter)} wurde zum Schreiben geöffnet; Schreiben ist per Richtlinie gesperrt."
                    : $"Eine Access-Datenbank{EventText.On(_letter)} wurde zum Schreiben geöffnet (Warnung: dateibasierte Datenbanken vertragen keine Synchronisation).") + EventText.Ref(null));
            _services.Notices.Add(NoticeKind.FileDatabase, mode == FileDatabaseMode.Block
                ? "LorvaLin.Drive – Access-Datenbank gesperrt" : "LorvaLin.Drive – Access-Datenbank", reason, location);
        }
        return mode == FileDatabaseMode.Block;
    }

    // ------------------------------------------------------------------
    // Kontexte, Prozess, Protokoll
    // ------------------------------------------------------------------

    private static IntPtr Alloc(object o) => GCHandle.ToIntPtr(GCHandle.Alloc(o));

    /// <summary>
    /// Zero yields null, and so does a handle to another type because of the as cast. That lets
    /// timing code probe for HandleState or FileState safely.
    /// </summary>
    private static T? Get<T>(IntPtr p) where T : class
        => p != IntPtr.Zero ? GCHandle.FromIntPtr(p).Target as T : null;

    /// <summary>
    /// The close handler and the enumeration restart path set the context to zero after freeing it.
    /// </summary>
    private static void Free(IntPtr p)
    {
        if (p != IntPtr.Zero)
        {
            GCHandle.FromIntPtr(p).Free();
        }
    }

    /// <summary>Prozess, der das Handle angelegt hat, sonst der Auslöser der Anfrage.</summary>
    private (string? Process, int? Pid) Creator(long handleInfo)
    {
        try
        {
            if (handleInfo != 0)
            {
                return (Path.GetFileName(_cbfs.GetHandleCreatorProcessName(handleInfo)), _cbfs.GetHandleCreatorProcessId(handleInfo));
            }
            return (Path.GetFileName(_cbfs.GetOriginatorProcessName()), _cbfs.GetOriginatorProcessId());
        }
        catch (CBFSConnectException)
        {
            return (null, null);
        }
    }

    /// <summary>Abgewiesenes Löschen eines geschützten Ordners: bereits vorgemerkte Löschungen darunter zurücknehmen und die Freigaben benachrichtigen.</summary>
    private void RollbackProtectedDelete(string path, long handleInfo)
    {
        // Only protected paths are rolled back, and nothing is restored while the licence blocks
        // writing.
        if (!_layout.IsProtected(path))
        {
            return;
        }
        if (_services.LicenseWriteBlock != null)
        {
            return;
        }
        try
        {
            var scopes = _layout.ScopesBelow(path);
            if (scopes.Count == 0)
            {
                return;
            }

            int restored = 0;
            int alreadySent = 0;
            int reverted = 0;
            var notify = new List<(LibraryScope Scope, List<TreeChange> Changes)>();
            foreach (var scope in scopes)
            {
                // Each scope below the path undoes its pending deletes and reports counts and the
                // tree changes that the undo produced.
                var result = scope.Namespace.RollbackDeletes();
                restored += result.Restored;
                alreadySent += result.AlreadySent;
                reverted += result.RevertedToServer;
                if (result.Changes.Count > 0)
                {
                    notify.Add((scope, result.Changes));
                }
            }
            // Deletes that were already sent still get a log entry, which names the site's recycle
            // bin, but only actual restores raise a user notice.
            if (restored + reverted == 0 && alreadySent == 0)
            {
                return;
            }

            var (process, pid) = Creator(handleInfo);
            // One correlation id ties together the log entry and the notice.
            var correlation = Guid.NewGuid();
            var location = LocalPath(path);
            var message = $"Löschen von {location} verhindert, Inhalte wiederhergestellt ({restored + reverted} Elemente"
                + (alreadySent > 0 ? $"; {alreadySent} Löschung(en) waren bereits an SharePoint gesendet und liegen im Papierkorb der Website" : "")
                + ").";
            _log.Write(new LogEntry
            {
                Category = LogCategory.FileOperation, Severity = LogSeverity.Warning, Operation = "Löschen zurückgenommen",
                Result = "Wiederhergestellt", Message = message, DriveLetter = _letter, LocalPath = location,
                ProcessName = process, ProcessId = pid, CorrelationId = correlation,
            });
            if (restored + reverted > 0)
            {
                _services.Notices.Add(NoticeKind.Info, "LorvaLin.Drive – Löschen verhindert",
                    "Löschen von " + location + " verhindert, Inhalte wiederhergestellt.", location, correlation);
            }
            if (notify.Count > 0)
            {
                // Scope notifications run on the thread pool after the counts are logged, so the
                // refused callback is not held up.
                _ = Task.Run(() =>
                {
                    foreach (var (scope, changes) in notify)
                    {
                        scope.Notify(changes);
                    }
                });
            }
        }
        catch (Exception ex)
        {
            // Errors are logged and swallowed because the calling handler has already set its
            // access-denied result.
            Fail("Löschen zurücknehmen", path, ex);
        }
    }

    /// <summary>
    /// Every denial is logged with the access-denied code as its error code, whichever check
    /// failed. The handler sets the actual result itself.
    /// </summary>
    private void LogDenied(string operation, string path, long handleInfo, string reason)
    {
        var (process, pid) = Creator(handleInfo);
        _log.Write(new LogEntry
        {
            Category = LogCategory.FileOperation, Severity = LogSeverity.Warning, Operation = operation,
            Result = "Abgewiesen (schreibgeschützt)", Message = reason,
            ErrorCode = ErrorAccessDenied.ToString(CultureInfo.InvariantCulture), ErrorText = "Zugriff verweigert",
            DriveLetter = _letter, LocalPath = LocalPath(path), ProcessName = process, ProcessId = pid,
            CorrelationId = Guid.NewGuid(),
        });
    }

    /// <summary>Zustand der offenen Datei: vorhandenen Kontext übernehmen oder neu anlegen.</summary>
    private FileState AttachFile(IntPtr existing, ViewNode node, LibraryScope scope, string rel, string mountPath, out IntPtr context)
    {
        var file = Get<FileState>(existing);
        if (file == null)
        {
            file = new FileState { Key = node.Key, Scope = scope, Relative = rel, MountPath = mountPath, Node = node };
            context = Alloc(file);
        }
        else
        {
            context = existing;
        }
        return file;
    }

    // ------------------------------------------------------------------
    // Zustand je Sitzung und je offener Datei
    // ------------------------------------------------------------------

    private sealed class FileState
    {
        public required string Key;
        public required LibraryScope Scope;
        public required string Relative;   // relativ zur Bibliothek, für die Meldung an die anderen Freigaben
        public required string MountPath;  // Pfad auf dem Laufwerk, für das Protokoll

        /// <summary>Zahl der offenen Handles.</summary>
        public int Handles;
        /// <summary>Geöffnete Kopie aus dem Lesepuffer.</summary>
        public CachedFile? Cached;
        /// <summary>Fehlgeschlagene, ersetzte Kopien; beim letzten Schließen freigegeben.</summary>
        public List<CachedFile>? Retired;
        public required ViewNode Node;     // Stand beim Öffnen
        /// <summary>Laufendes Öffnen im Lesepuffer.</summary>
        public Task<CachedFile>? Pending;
        public SafeFileHandle? Staging;    // beim Schreiben offen gelassen, für jede Anfrage gleich
        public string? StagingPath;
        /// <summary>
        /// Overwritten by each new open or create, so these describe the latest opener and are used
        /// when no handle is available.
        /// </summary>
        public Guid CorrelationId;
        public string? ProcessName;
        public int? ProcessId;
        public readonly object Sync = new();
    }

    /// <summary>
    /// One per open handle, stored in the handle context. Writable reflects the access requested at
    /// open. Wrote becomes true at the first write or size change, so close ends the writer and
    /// echoes a modification.
    /// </summary>
    private sealed class HandleState
    {
        public Guid CorrelationId;
        public string? ProcessName;
        public int? ProcessId;
        public bool Writable;
        public bool Wrote; // über dieses Handle wurde geschrieben
        public string? Key;
        public LibraryScope? Scope;
    }

    /// <summary>Stand einer Verzeichnisauflistung über mehrere Aufrufe des Explorers hinweg.</summary>
    private sealed class EnumerationState
    {
        public LibraryScope? Scope;
        public string Relative = "";
        public string Mask = "*";
        public bool ReadOnly;
        public Task? Loading;
        /// <summary>Noch auszugebende Einträge.</summary>
        public readonly Queue<ViewNode> Pending = new();
        /// <summary>
        /// Names already handed out, compared case-insensitively. Re-listed pages and mount points
        /// sharing a library entry's name therefore appear only once.
        /// </summary>
        public readonly HashSet<string> Returned = new(StringComparer.OrdinalIgnoreCase);
    }

    // ------------------------------------------------------------------
    // CBFS verbinden
    // ------------------------------------------------------------------
    private void WireTimingBegin()
    {
        var drive = char.ToUpperInvariant(_letter[0]);
        _cbfs.OnCreateFile += (_, _) => Steps.BeginOperation(Step.CbfsCreate, drive);
        _cbfs.OnOpenFile += (_, _) => Steps.BeginOperation(Step.CbfsOpen, drive);
        _cbfs.OnCloseFile += (_, e) =>
        {
            var ctx = Steps.BeginOperation(Step.CbfsClose, drive);
            // The real close handler frees the handle context, so the correlation id is copied
            // now, and only while slow-operation reporting is on.
            if (SlowOperations.ThresholdTicks > 0)
            {
                ctx.Correlation = Get<HandleState>(e.HandleContext)?.CorrelationId ?? default;
            }
        };
        _cbfs.OnReadFile += (_, e) => Steps.BeginOperation(Step.CbfsRead, drive).Size = e.BytesToRead;
        _cbfs.OnWriteFile += (_, e) => Steps.BeginOperation(Step.CbfsWrite, drive).Size = e.BytesToWrite;
        _cbfs.OnGetFileInfo += (_, _) => Steps.BeginOperation(Step.CbfsGetInfo, drive);
        _cbfs.OnEnumerateDirectory += (_, _) => Steps.BeginOperation(Step.CbfsEnumerate, drive);
        _cbfs.OnCanFileBeDeleted += (_, _) => Steps.BeginOperation(Step.CbfsCanDelete, drive);
        _cbfs.OnDeleteFile += (_, _) => Steps.BeginOperation(Step.CbfsDelete, drive);
        _cbfs.OnRenameOrMoveFile += (_, _) => Steps.BeginOperation(Step.CbfsRename, drive);
        _cbfs.OnSetFileSize += (_, e) => Steps.BeginOperation(Step.CbfsSetInfo, drive).Size = e.Size;
        _cbfs.OnSetFileAttributes += (_, _) => Steps.BeginOperation(Step.CbfsSetInfo, drive);
        _cbfs.OnFlushFile += (_, _) => Steps.BeginOperation(Step.CbfsFlush, drive);
    }

    private void WireTimingEnd()
    {
        _cbfs.OnCreateFile += (_, e) => EndOperation(e.FileName, e.FileContext, e.HandleContext);
        _cbfs.OnOpenFile += (_, e) => EndOperation(e.FileName, e.FileContext, e.HandleContext);
        // Close passes zero contexts because the real handler has already freed them; the
        // correlation was captured at begin.
        _cbfs.OnCloseFile += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnReadFile += (_, e) => EndOperation(e.FileName, e.FileContext, e.HandleContext);
        _cbfs.OnWriteFile += (_, e) => EndOperation(e.FileName, e.FileContext, e.HandleContext);
        // These handlers have no contexts to consult, so a slow report can only be correlated if
        // the operation was annotated with an id.
        _cbfs.OnGetFileInfo += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnEnumerateDirectory += (_, e) => EndOperation(e.DirectoryName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnCanFileBeDeleted += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnDeleteFile += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnRenameOrMoveFile += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnSetFileSize += (_, e) => EndOperation(e.FileName, e.FileContext, e.HandleContext);
        _cbfs.OnSetFileAttributes += (_, e) => EndOperation(e.FileName, IntPtr.Zero, IntPtr.Zero);
        _cbfs.OnFlushFile += (_, e) => EndOperation(e.FileName, e.FileContext, IntPtr.Zero);
    }

    // Zeitmessung abschließen; langsame Callbacks mit Korrelation melden.
    private void EndOperation(string? fileName, IntPtr fileContext, IntPtr handleContext)
    {
        long ticks = Steps.EndOperation(out var ctx);
        if (ctx == null || ticks == 0)
        {
            return;
        }

        _meter.CallbackDone(ticks);
        if (SlowOperations.IsSlow(ticks))
        {
            try
            {
                if (ctx.Correlation == default)
                {
                    ctx.Correlation = Get<HandleState>(handleContext)?.CorrelationId ?? Get<FileState>(fileContext)?.CorrelationId ?? default;
                }
                SlowOperations.Report(ctx, ticks, _log.DebugEnabled && fileName != null ? LocalPath(Normalize(fileName)) : null);
            }
            catch (Exception ex) when (ex is not OutOfMemoryException)
            {
                // Die Messung darf den Callback nicht scheitern lassen
            }
        }
        // Finish runs for every measured callback, slow or not.
        Steps.Finish(ctx);
    }

    /// <summary>
    /// Handler order inside this method matters only relative to the timing hooks around it.
    /// </summary>
    private unsafe void Wire()
    {
        WireTimingBegin();
        _cbfs.OnMount += (_, _) => { };
        _cbfs.OnUnmount += (_, _) => { };
        _cbfs.OnGetVolumeSize += (_, e) =>
        {
            // The total never changes after the first query, but free space is recomputed on each
            // call.
            e.TotalSectors = TotalSectors;
            var guard = _services.Capacity;
            if (guard is null)
            {
                // Without a capacity guard a fixed 2^30 sectors (512 GiB) is reported free.
                e.AvailableSectors = 1L << 30;
                return;
            }
            // The quota limits free space only on single-library layouts. Multi-library quotas are
            // checked per write in CheckCapacity.
            long? quota = _layout is SingleLibraryLayout single ? _services.Quota?.Remaining(single.Scope.Target.DriveId) : null;
            // Guard bytes are turned into sectors and capped at the total, so free space never
            // exceeds the volume size.
            e.AvailableSectors = Math.Min(TotalSectors, guard.AvailableBytes(quota) / 512);
        };
        // Labels longer than 32 characters are cut off.
        _cbfs.OnGetVolumeLabel += (_, e) => e.Buffer = _label.Length > 32 ? _label[..32] : _label;
        _cbfs.OnSetVolumeLabel += (_, e) => e.ResultCode = ErrorAccessDenied;
        // The low bits hold the letter's offset from 'A', so each drive letter gives a different
        // id; for example, 'C' adds 2.
        _cbfs.OnGetVolumeId += (_, e) => e.VolumeId = 0x4354_0000 | (_letter[0] - 'A');

        // A missing path reports FileExists false without an error code. Remote, HTTP and
        // namespace errors map through ErrorFor; anything else is logged by Fail and reported as
        // an I/O device error.
        _cbfs.OnGetFileInfo += (_, e) =>
        {
            try
            {
                var path = Normalize(e.FileName);
                if (Resolve(path) is not { } resolved)
                {
                    e.FileExists = false;
                    return;
                }

                var n = resolved.Node;
                e.FileExists = true;
                e.Size = n.IsFolder ? 0 : n.Size;
                // Rounds up to a multiple of 4,096: 5,000 bytes gives 8,192, 4,096 stays 4,096 and
                // 0 stays 0.
                e.AllocationSize = (e.Size + 4095) & ~4095L;
                e.Attributes = FileAttributes(n, _layout.ReadOnlyReason(path) != null);
                e.CreationTime = n.CreatedUtc;
                // Change, access and write time all use the modified time, because nodes carry no
                // separate values.
                e.ChangeTime = e.LastAccessTime = e.LastWriteTime = n.ModifiedUtc;
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is RemoteException or HttpRequestException or NamespaceException
                    ? ErrorFor(ex) : Fail("Dateiinfo", e.FileName, ex);
            }
        };

        // The enumeration context survives between calls and owns the EnumerationState. A restart
        // frees it and starts afresh with the new mask, and each call returns one entry.
        _cbfs.OnEnumerateDirectory += (_, e) =>
        {
            try
            {
                if (e.Restart && e.EnumerationContext != IntPtr.Zero)
                {
                    Free(e.EnumerationContext);
                    e.EnumerationContext = IntPtr.Zero;
                }
                if (e.EnumerationContext == IntPtr.Zero)
                {
                    if (BeginEnumeration(Normalize(e.DirectoryName), e.Mask) is not { } state)
                    {
                        e.FileFound = false;
                        // A folder the namespace does not know answers path not found rather than
                        // an empty listing.
                        e.ResultCode = ErrorPathNotFound;
                        return;
                    }
                    e.EnumerationContext = Alloc(state);
                }

                var state2 = Get<EnumerationState>(e.EnumerationContext);
                if (NextEntry(state2) is not { } n)
                {
                    e.FileFound = false;
                    return;
                }

                e.FileFound = true;
                e.FileName = n.Name;
                e.Size = n.IsFolder ? 0 : n.Size;
                e.AllocationSize = (e.Size + 4095) & ~4095L;
                e.Attributes = FileAttributes(n, state2.ReadOnly);
                e.CreationTime = n.CreatedUtc;
                e.ChangeTime = e.LastAccessTime = e.LastWriteTime = n.ModifiedUtc;
            }
            catch (Exception ex)
            {
                e.FileFound = false;
                // Only remote and HTTP failures also get the connection-log entry below. Other
                // errors, including namespace errors, are logged through Fail.
                e.ResultCode = ex is RemoteException or HttpRequestException ? ErrorFor(ex) : Fail("Verzeichnis auflisten", e.DirectoryName, ex);
                if (ex is RemoteException or HttpRequestException)
                {
                    _log.Write(new LogEntry
                    {
                        Category = LogCategory.Connection, Severity = LogSeverity.Warning, Operation = "Ordner laden",
                        Result = "Fehler", DriveLetter = _letter, LocalPath = LocalPath(Normalize(e.DirectoryName)),
                        ErrorText = ex.Message, Message = "Der Ordnerinhalt konnte nicht aus SharePoint geladen werden."
                    });
                }
            }
        };

        // Releases the EnumerationState when Explorer ends the listing early or finishes it.
        _cbfs.OnCloseDirectoryEnumeration += (_, e) => Free(e.EnumerationContext);

        // Creation runs the structural write check, routes the path, blocks Access databases in
        // block mode, creates the node with a fresh correlation id and echoes the addition.
        // Folders return without contexts. Files get a writable HandleState and a FileState, count
        // the handle and report it open to the namespace.
        _cbfs.OnCreateFile += (_, e) =>
        {
            var path = Normalize(e.FileName);
            bool isDir = (e.Attributes & 0x10) != 0; // FILE_ATTRIBUTE_DIRECTORY
            try
            {
                // A ':' in the name addresses an NTFS alternate data stream, which this drive does
                // not store, so the request is refused.
                if (path.Contains(':'))
                {
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                if (!WriteAllowed(path, structural: true, out var denied))
                {
                    LogDenied(isDir ? "Ordner anlegen" : "Datei anlegen", path, e.HandleInfo, denied);
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                // A path the layout maps to no library, or that cannot be routed, cannot be
                // created.
                if (Route(path) is not var (scope, rel))
                {
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                var (process, pid) = Creator(e.HandleInfo);
                if (!isDir && FileDatabaseBlocked(path, process, pid))
                {
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                var correlation = Guid.NewGuid();
                Steps.Annotate(-1, correlation);
                var n = scope.Namespace.Create(rel, isDir, correlation, process);
                if (!isDir)
                {
                    // Only files are counted by the capacity guard, not folders.
                    _services.Capacity?.FileCreated();
                }
                Echo(scope, new TreeChange(TreeChangeKind.Added, rel, isDir));
                if (isDir)
                {
                    // A new folder needs no file or handle context.
                    return;
                }

                // neue Datei: Handle zum Schreiben anlegen
                var handle = new HandleState { CorrelationId = correlation, ProcessName = process, ProcessId = pid, Writable = true,
                    Key = n.Key, Scope = scope };
                e.HandleContext = Alloc(handle);

                var file = AttachFile(e.FileContext, n, scope, rel, path, out var context);
                e.FileContext = context;

                using (Steps.Lock(file.Sync, LockHolder.FileHandle))
                {
                    file.Handles++;
                    file.CorrelationId = correlation;
                    file.ProcessName = process;
                    file.ProcessId = pid;
                }
                // Paired with HandleClosed in the close handler, so the namespace knows the item
                // is in use.
                scope.Namespace.HandleOpened(n.Key);
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is NamespaceException or RemoteException or HttpRequestException
                    ? ErrorFor(ex) : Fail(isDir ? "Ordner anlegen" : "Datei anlegen", path, ex);
            }
        };

        // Stream names and unknown paths answer file not found. For folders and mount-layer
        // entries only a delete request is checked. For files, write opens pass policy,
        // Access-database and managed-elsewhere checks before any context is created, so a refused
        // open leaves no FileState behind.
        _cbfs.OnOpenFile += (_, e) =>
        {
            try
            {
                var path = Normalize(e.FileName);
                if (path.Contains(':'))
                {
                    e.ResultCode = ErrorFileNotFound;
                    return;
                }
                if (Resolve(path) is not { } resolved)
                {
                    e.ResultCode = ErrorFileNotFound;
                    return;
                }

                var node = resolved.Node;
                // Ordner und virtuelle Einträge: nur Löschen/Umbenennen prüfen
                bool dir = node.IsFolder;
                // Mount-layer entries have no scope, so they never get file contexts even when
                // they are not folders.
                if (dir
                    || resolved.Scope == null)
                {
                    if ((e.DesiredAccess & DeleteAccess) != 0 && !WriteAllowed(path, structural: true, out var denied))
                    {
                        LogDenied("Ordner umbenennen/löschen", path, e.HandleInfo, denied);
                        e.ResultCode = ErrorAccessDenied;
                        // A refused delete of a protected folder also undoes deletes already
                        // queued beneath it.
                        RollbackProtectedDelete(path, e.HandleInfo);
                    }
                    // Folders and virtual entries return success without contexts, so close has
                    // nothing to free for them.
                    return;
                }
                var scope = resolved.Scope;

                // Any bit of WriteAccessMask counts, including DELETE and attribute writes, so a
                // rename or delete open is checked like a write.
                bool wantsWrite = (e.DesiredAccess & WriteAccessMask) != 0;
                var (process, pid) = Creator(e.HandleInfo);
                if (wantsWrite)
                {
                    if (!WriteAllowed(path, structural: false, out var denied))
                    {
                        LogDenied("Öffnen zum Schreiben", path, e.HandleInfo, denied);
                        e.ResultCode = ErrorAccessDenied;
                        return;
                    }
                    if (FileDatabaseBlocked(path, process, pid))
                    {
                        e.ResultCode = ErrorAccessDenied;
                        return;
                    }
                    // anderswo verwaltete Datei: Schreiben abweisen
                    if (scope.Namespace.ElsewhereHostFor(resolved.Relative) is { } hostElsewhere)
                    {
                        var ee = new ElsewhereException(hostElsewhere, LocalPath(path));
                        LogDenied("Öffnen zum Schreiben", path, e.HandleInfo, ee.Message);
                        e.ResultCode = ElsewhereDenied(ee);
                        return;
                    }
                }

                var id = Guid.NewGuid();
                // Size is recorded with the correlation id so a slow-open report can show how
                // large the file was.
                Steps.Annotate(node.Size, id);
                var handle = new HandleState { CorrelationId = id, ProcessName = process, ProcessId = pid, Writable = wantsWrite,
                    Key = node.Key, Scope = scope };
                var file = AttachFile(e.FileContext, node, scope, resolved.Relative, path, out var context);
                e.FileContext = context;
                e.HandleContext = Alloc(handle);

                // The count and opener fields change under the file lock, because another handle
                // may be closing the same file at the same moment.
                using (Steps.Lock(file.Sync, LockHolder.FileHandle))
                {
                    file.Handles++;
                    file.CorrelationId = id;
                    file.ProcessName = process;
                    file.ProcessId = pid;
                }
                scope.Namespace.HandleOpened(node.Key);

                // Öffnen mit Überschreiben: Arbeitskopie leer anlegen
                if (wantsWrite && (e.DesiredAccess & 0x6) != 0) // WRITE_DATA | APPEND_DATA
                {
                    var draft = scope.Namespace.BeginWrite(resolved.Relative, id);
                    if (e.NTCreateDisposition is 0 or 4 or 5) // FILE_SUPERSEDE, FILE_OVERWRITE, FILE_OVERWRITE_IF
                    {
                        scope.Namespace.EnsureStaging(draft, true, () => null!);
                        scope.Namespace.Written(draft, 0);
                    }
                }

                // Opens for properties only are logged at debug level; read and write opens at
                // info.
                bool readsData = (e.DesiredAccess & ReadDataAccess) != 0;
                _log.Write(new LogEntry
                {
                    Category = LogCategory.FileOperation,
                    Severity = wantsWrite || readsData ? LogSeverity.Info : LogSeverity.Debug,
                    Operation = wantsWrite ? "Öffnen zum Schreiben" : readsData ? "Öffnen zum Lesen" : "Öffnen (Eigenschaften)",
                    Result = "OK",
                    DriveLetter = _letter, DriveId = scope.Target.DriveId, ItemId = node.RemoteId,
                    LocalPath = LocalPath(path), ProcessName = process, ProcessId = pid,
                    CorrelationId = id, ETagBefore = node.ETag,
                    Message = $"Zugriff 0x{e.DesiredAccess:X}, Freigabe 0x{e.ShareMode:X}, Anlageart {e.NTCreateDisposition}",
                });
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is RemoteException or HttpRequestException or NamespaceException
                    ? ErrorFor(ex) : Fail("Öffnen", e.FileName, ex);
            }
        };

        // Frees the handle context first, after reading it, then decrements the shared count under
        // the lock; the last handle also closes the staging handle. A handle that wrote ends the
        // writer and echoes a modification before HandleClosed. Cached, retired and in-flight
        // copies and the file context are released only after the last handle.
        _cbfs.OnCloseFile += (_, e) =>
        {
            var handle = Get<HandleState>(e.HandleContext);
            Free(e.HandleContext);
            e.HandleContext = IntPtr.Zero;

            var file = Get<FileState>(e.FileContext);
            // Folders and virtual entries never got a file context, so there is nothing to count
            // for them.
            if (file == null)
            {
                return;
            }

            if (_log.DebugEnabled)
            {
                _log.Write(new LogEntry
                {
                    Category = LogCategory.FileOperation, Severity = LogSeverity.Debug, Operation = "Schließen",
                    Result = handle is { Writable: true } ? "Schreib-Handle" : "Lese-Handle",
                    DriveLetter = _letter, LocalPath = LocalPath(file.MountPath), ProcessName = handle?.ProcessName,
                    CorrelationId = handle?.CorrelationId,
                    Message = e.PendingDeletion ? "Löschen beim Schließen" : null,
                });
            }

            bool last;
            using (Steps.Lock(file.Sync, LockHolder.FileHandle))
            {
                file.Handles--;
                last = file.Handles <= 0;
                if (last)
                {
                    // nach dem letzten Schließen bleibt keine Arbeitskopie offen
                    file.Staging?.Dispose();
                    file.Staging = null;
                }
            }

            // Only handles that actually wrote report the end of writing; a handle merely opened
            // for writing does not.
            if (handle?.Wrote == true)
            {
                file.Scope.Namespace.WriterEnded(handle.Key ?? file.Key);
                Echo(file.Scope, new TreeChange(TreeChangeKind.Modified, file.Relative, false));
            }
            file.Scope.Namespace.HandleClosed(handle?.Key ?? file.Key);

            if (!last)
            {
                return;
            }

            file.Cached?.Dispose();
            if (file.Retired != null)
            {
                foreach (var retired in file.Retired)
                {
                    retired.Dispose();
                }
            }
            // A cache open still running is disposed when it finishes, and only if it succeeded,
            // because no FileState will hold it any more.
            file.Pending?.ContinueWith(t => { if (t.IsCompletedSuccessfully) t.Result.Dispose(); }, TaskScheduler.Default);
            Free(e.FileContext);
            e.FileContext = IntPtr.Zero;
        };

        // The staging copy wins because it holds local changes. Otherwise the cached download is
        // opened; a read at or past its end returns 0 bytes, and the count is cut to the file.
        // Missing ranges are fetched first, and EnsureRange replaces a failed copy.
        _cbfs.OnReadFile += (_, e) =>
        {
            var file = Get<FileState>(e.FileContext);
            if (file == null)
            {
                e.ResultCode = ErrorNotReady;
                return;
            }
            try
            {
                // The live node is read on each call, so a staging copy created by a write on
                // another handle is picked up at once.
                var node = file.Scope.Namespace.Node(file.Key);
                if (node?.StagingFile is { } staging)
                {
                    // lokale Arbeitskopie vorhanden: von dort lesen
                    var handle = StagingHandle(file, staging);
                    // The span length is capped at int.MaxValue; the staging file is read at the
                    // requested offset.
                    var span = new Span<byte>((void*)e.Buffer, (int)Math.Min(e.BytesToRead, int.MaxValue));
                    e.BytesRead = RandomAccess.Read(handle, span, e.Position);
                    return;
                }

                var cached = EnsureCached(file, node, Get<HandleState>(e.HandleContext));
                if (e.Position >= cached.Size)
                {
                    e.BytesRead = 0;
                    return;
                }
                // Example: 4,096 bytes requested at offset 10,000 of a 12,000-byte file read 2,000
                // bytes.
                int count = (int)Math.Min(e.BytesToRead, cached.Size - e.Position);
                if (cached.NeedsRange(e.Position, count))
                {
                    cached = EnsureRange(file, node, Get<HandleState>(e.HandleContext), cached, e.Position, count);
                }
                e.BytesRead = cached.Read(e.Position, new Span<byte>((void*)e.Buffer, count));
            }
            catch (Exception ex)
            {
                // Read failures of any type are mapped through ErrorFor, so an unknown exception
                // reports the unexpected-network error.
                e.ResultCode = ErrorFor(ex);
                _log.Write(new LogEntry
                {
                    Category = LogCategory.Download, Severity = LogSeverity.Error, Operation = "Lesen",
                    Result = "Fehler", DriveLetter = _letter, DriveId = file.Scope.Target.DriveId, ItemId = file.Node.RemoteId, LocalPath = LocalPath(file.MountPath),
                    ProcessName = file.ProcessName, ProcessId = file.ProcessId, CorrelationId = file.CorrelationId,
                    ErrorCode = e.ResultCode.ToString(CultureInfo.InvariantCulture), ErrorText = ex.Message,
                    Message = "Die Datei konnte nicht gelesen werden.",
                });
            }
        };

        // Order: a handle opened without write access, or writing disabled, gets access denied
        // before capacity is checked. Capacity is checked against the end offset. Then the staging
        // copy is prepared, the handle marked as writer, the data written at Position and the
        // staging file's new length recorded.
        _cbfs.OnWriteFile += (_, e) =>
        {
            var file = Get<FileState>(e.FileContext);
            var handle = Get<HandleState>(e.HandleContext);
            if (file == null)
            {
                e.ResultCode = ErrorNotReady;
                return;
            }
            if (handle is { Writable: false } || !WriteEnabled)
            {
                e.ResultCode = ErrorAccessDenied;
                return;
            }
            // The end offset Position + BytesToWrite is the prospective size; writes that stay
            // inside the current size pass without guard involvement.
            if (CheckCapacity(file, e.Position + e.BytesToWrite) is { } full)
            {
                e.ResultCode = full;
                return;
            }
            try
            {
                var (node, handleFile) = Writable(file, truncate: false);
                MarkWriter(file, handle);
                RandomAccess.Write(handleFile, new ReadOnlySpan<byte>((void*)e.Buffer, (int)e.BytesToWrite), e.Position);
                e.BytesWritten = (int)e.BytesToWrite;
                // The length is read back from the staging file, so a write inside the file leaves
                // the size unchanged and a write past the end extends it.
                file.Scope.Namespace.Written(node, RandomAccess.GetLength(handleFile));
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is NamespaceException or RemoteException or HttpRequestException
                    ? ErrorFor(ex) : IsDiskFull(ex) ? ErrorDiskFull : Fail("Schreiben", file.MountPath, ex);
            }
        };

        // Truncate is requested only for size 0, so the staging copy starts empty. Other sizes
        // first copy the full content and then resize. The new size is checked by the capacity
        // guard like a write.
        _cbfs.OnSetFileSize += (_, e) =>
        {
            var file = Get<FileState>(e.FileContext);
            if (file == null)
            {
                e.ResultCode = ErrorNotReady;
                return;
            }
            if (!WriteEnabled)
            {
                e.ResultCode = ErrorAccessDenied;
                return;
            }
            if (CheckCapacity(file, e.Size) is { } full)
            {
                e.ResultCode = full;
                return;
            }
            try
            {
                var (node, handleFile) = Writable(file, truncate: e.Size == 0);
                // The handle context may be empty here; MarkWriter then does nothing and close
                // will not report a writer.
                MarkWriter(file, Get<HandleState>(e.HandleContext));
                RandomAccess.SetLength(handleFile, e.Size);
                file.Scope.Namespace.Written(node, e.Size);
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is NamespaceException or RemoteException or HttpRequestException
                    ? ErrorFor(ex) : IsDiskFull(ex) ? ErrorDiskFull : Fail("Größe ändern", file.MountPath, ex);
            }
        };

        // Allocation changes are accepted without action while writing is enabled.
        _cbfs.OnSetAllocationSize += (_, e) => { if (!WriteEnabled) e.ResultCode = ErrorAccessDenied; };
        // Flushes the open staging handle to disk under the lock, then asks the namespace to flush
        // the current node. Files without a node are skipped.
        _cbfs.OnFlushFile += (_, e) =>
        {
            var file = Get<FileState>(e.FileContext);
            if (file == null)
            {
                return;
            }
            using (Steps.Lock(file.Sync, LockHolder.FileHandle))
            {
                if (file.Staging != null)
                {
                    RandomAccess.FlushToDisk(file.Staging);
                }
            }
            var node = file.Scope.Namespace.Node(file.Key);
            if (node != null)
            {
                file.Scope.Namespace.Flush(node);
            }
        };

        // With writing disabled, a request with Attributes 0 returns without error and anything
        // else is denied. WriteAllowed is called only to fetch the logged reason, or an empty one
        // if it passes. With writing enabled, only creation and write times reach the namespace;
        // attribute bits are not stored.
        _cbfs.OnSetFileAttributes += (_, e) =>
        {
            var path = Normalize(e.FileName);
            if (!WriteEnabled)
            {
                if (e.Attributes != 0)
                {
                    LogDenied("Attribute ändern", path, e.HandleInfo,
                        WriteAllowed(path, structural: false, out var denied) ? "" : denied);
                    e.ResultCode = ErrorAccessDenied;
                }
                return;
            }
            // Paths outside any library, such as virtual folders, ignore time changes without an
            // error.
            if (Route(path) is var (scope, rel))
            {
                scope.Namespace.SetTimes(rel, e.CreationTime, e.LastWriteTime);
            }
        };

        // Runs before deletion. A refused structural write denies it and rolls back protected
        // deletes. Otherwise the target itself is listed and the namespace's CanDelete code is
        // passed through, with 0 meaning deletable.
        _cbfs.OnCanFileBeDeleted += (_, e) =>
        {
            var path = Normalize(e.FileName);

            if (!WriteAllowed(path, structural: true, out var denied))
            {
                LogDenied("Löschen", path, e.HandleInfo, denied);
                e.CanBeDeleted = false;
                e.ResultCode = ErrorAccessDenied;
                RollbackProtectedDelete(path, e.HandleInfo);
                return;
            }
            try
            {
                // includeTarget makes sure the item itself is known before CanDelete is asked
                // about it.
                if (Route(path, includeTarget: true) is not var (scope, rel))
                {
                    e.CanBeDeleted = false;
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                var result = scope.Namespace.CanDelete(rel);
                e.CanBeDeleted = result == 0;
                if (result != 0)
                {
                    e.ResultCode = result;
                }
            }
            catch (Exception ex)
            {
                e.CanBeDeleted = false;
                e.ResultCode = ErrorFor(ex);
            }
        };

        // An unroutable path returns success without doing anything. The deleting process is the
        // request's originator, since the handle info is not used here.
        _cbfs.OnDeleteFile += (_, e) =>
        {
            var path = Normalize(e.FileName);
            try
            {
                if (Route(path, includeTarget: true) is not var (scope, rel))
                {
                    return;
                }
                var (process, _) = Creator(0);
                var correlation = Guid.NewGuid();
                Steps.Annotate(-1, correlation);
                // The folder flag is read before Delete removes the node, because the echoed
                // removal needs it.
                var isFolder = scope.Namespace.Find(rel)?.IsFolder ?? false;
                scope.Namespace.Delete(rel, correlation, process);
                Echo(scope, new TreeChange(TreeChangeKind.Removed, rel, isFolder));
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is NamespaceException or RemoteException or HttpRequestException
                    ? ErrorFor(ex) : Fail("Löschen", path, ex);
            }
        };

        // Both source and destination must pass the structural check. Moves between libraries
        // return not-same-device so the application copies and deletes by itself. After renaming,
        // the folder flag is read at the new path and the other views get a removal and an
        // addition.
        _cbfs.OnRenameOrMoveFile += (_, e) =>
        {
            var path = Normalize(e.FileName);
            var newPath = Normalize(e.NewFileName);
            try
            {
                // The second check reassigns denied, so the logged reason belongs to whichever
                // side failed, while the log still names the source path.
                if (!WriteAllowed(path, structural: true, out var denied)
                    || !WriteAllowed(newPath, structural: true, out denied))
                {
                    LogDenied("Umbenennen/Verschieben", path, e.HandleInfo, denied);
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                var from = Route(path);
                var to = Route(newPath);
                if (from is not var (fromScope, fromRel)
                    || to is not var (toScope, toRel))
                {
                    e.ResultCode = ErrorAccessDenied;
                    return;
                }
                // Scopes are compared by reference, so two mount points onto the same library
                // scope count as one library.
                if (fromScope != toScope)
                {
                    _log.Write(new LogEntry
                    {
                        Category = LogCategory.FileOperation, Severity = LogSeverity.Info,
                        Operation = "Verschieben zwischen Bibliotheken", Result = "STATUS_NOT_SAME_DEVICE",
                        DriveLetter = _letter, LocalPath = LocalPath(path),
                        Message = $"Ziel {LocalPath(newPath)} liegt in einer anderen Bibliothek; die Anwendung kopiert und löscht selbst.",
                    });
                    e.ResultCode = ErrorNotSameDevice;
                    return;
                }
                var (process, _) = Creator(e.HandleInfo);
                var correlation = Guid.NewGuid();
                Steps.Annotate(-1, correlation);
                fromScope.Namespace.Rename(fromRel, toRel, correlation, process);
                var isFolder = fromScope.Namespace.Find(toRel)?.IsFolder ?? false;
                Echo(fromScope, new TreeChange(TreeChangeKind.Removed, fromRel, isFolder), new TreeChange(TreeChangeKind.Added, toRel, isFolder));
            }
            catch (Exception ex)
            {
                e.ResultCode = ex is NamespaceException or RemoteException
                    ? ErrorFor(ex) : Fail("Umbenennen/Verschieben", path, ex);
            }
        };

        // Errors CBFS raises outside a handler are only logged.
        _cbfs.OnError += (_, e) => _log.Write(new LogEntry
        {
            Category = LogCategory.FileOperation, Severity = LogSeverity.Error, Operation = "CBFS",
            Result = "Fehler", ErrorCode = e.ErrorCode.ToString(CultureInfo.InvariantCulture),
            ErrorText = e.Description, DriveLetter = _letter
        });
        // Must remain the last subscription, so timing ends after all real handlers.
        WireTimingEnd();
    }

    // ------------------------------------------------------------------
    // Datei aufmachen und holen
    // ------------------------------------------------------------------

    private CachedFile EnsureRange(FileState file, OverlayNode? overlay, HandleState? handle, CachedFile cached,
        long position, int count)
    {
        try
        {
            Wait(cached.EnsureRangeAsync(position, count));
            return cached;
        }
        catch (Exception) when (cached.IsFailed)
        {
            // fehlgeschlagene Kopie zurückstellen und neu öffnen
            using (Steps.Lock(file.Sync, LockHolder.FileHandle))
            {
                // Another thread may already have replaced the copy; then it is not retired a
                // second time.
                if (ReferenceEquals(file.Cached, cached))
                {
                    (file.Retired ??= []).Add(cached);
                    file.Cached = null;
                }
            }
            var fresh = EnsureCached(file, overlay, handle);
            if (fresh.NeedsRange(position, count))
            {
                Wait(fresh.EnsureRangeAsync(position, count));
            }
            return fresh;
        }
    }

    /// <summary>
    /// Returns the shared cached copy, or starts or joins a single open per file. Content id and
    /// ETag come from the overlay node first, then from the node seen at open. The wait happens
    /// outside the lock, so other handles are not blocked. On failure Pending is cleared only if it
    /// is still the same task, so the next call retries.
    /// </summary>
    private CachedFile EnsureCached(FileState file, OverlayNode? overlay, HandleState? handle)
    {
        Task<CachedFile> waiting;
        using (Steps.Lock(file.Sync, LockHolder.FileHandle))
        {
            if (file.Cached != null)
            {
                return file.Cached;
            }
            // Example of the fallback: an overlay with ContentItemId uses it; one with only
            // RemoteId uses that; without an overlay, the open node's ids are used. No id at all
            // means file not found.
            var contentId = overlay?.ContentItemId ?? overlay?.RemoteId ?? file.Node.ContentItemId ?? file.Node.RemoteId
                ?? throw new NamespaceException(ErrorFileNotFound, "Kein Inhalt vorhanden.");
            var etag = overlay?.ContentETag ?? overlay?.BaseETag ?? file.Node.ContentETag ?? file.Node.ETag;
            var size = overlay?.Size ?? file.Node.Size;
            // The ??= lets concurrent readers of the same file share one download instead of
            // starting several.
            file.Pending ??= _cache.OpenAsync(new DownloadRequest(file.Scope.Target.DriveId, contentId, etag, size,
                _letter, file.Scope.TargetUrl, LocalPath(file.MountPath),
                handle?.ProcessName ?? file.ProcessName, handle?.ProcessId ?? file.ProcessId,
                handle?.CorrelationId ?? file.CorrelationId), CancellationToken.None, true);
            waiting = file.Pending;
        }
        CachedFile result;
        try
        {
            result = Wait(waiting);
        }
        catch
        {
            using (Steps.Lock(file.Sync, LockHolder.FileHandle))
            {
                if (ReferenceEquals(file.Pending, waiting))
                {
                    file.Pending = null;
                }
            }
            throw;
        }
        using (Steps.Lock(file.Sync, LockHolder.FileHandle))
        {
            // If another thread stored a copy meanwhile, that one is kept and returned.
            file.Cached ??= result;
            file.Pending = null;
            return file.Cached;
        }
    }

    // ------------------------------------------------------------------
    // Schreiben: Arbeitskopie, Handle offen lassen
    // ------------------------------------------------------------------

    /// <summary>Beim ersten Schreiben über ein Handle der Bibliothek melden, dass geschrieben wird.</summary>
    private static void MarkWriter(FileState file, HandleState? handle)
    {
        // A null handle, or a handle that has already written, reports nothing, so WriterStarted
        // runs at most once per handle and is matched by WriterEnded on close.
        if (handle == null || handle.Wrote)
        {
            return;
        }
        handle.Wrote = true;
        file.Scope.Namespace.WriterStarted(handle.Key ?? file.Key);
    }

    /// <summary>Arbeitskopie zum Schreiben bereitstellen; fehlt sie, wird sie aus dem vollständig geladenen Lesepuffer angelegt.</summary>
    private (OverlayNode Node, SafeFileHandle Handle) Writable(FileState file, bool truncate)
    {
        var ns = file.Scope.Namespace;
        var node = ns.Node(file.Key) ?? ns.BeginWrite(file.Relative, file.CorrelationId);
        var staging = ns.EnsureStaging(node, truncate, () =>
        {
            var cached = EnsureCached(file, node, null);
            if (!cached.IsComplete)
            {
                Wait(cached.WhenCompleteAsync());
            }
            return cached.Path;
        });
        return (node, StagingHandle(file, staging));
    }

    /// <summary>Handle auf die Arbeitskopie; bleibt offen, solange sich der Pfad nicht ändert.</summary>
    private SafeFileHandle StagingHandle(FileState file, string staging)
    {
        using (Steps.Lock(file.Sync, LockHolder.FileHandle))
        {
            if (file.Staging != null && file.StagingPath == staging)
            {
                return file.Staging;
            }
            file.Staging?.Dispose();
            file.Staging = File.OpenHandle(staging, FileMode.Open, FileAccess.ReadWrite,
                FileShare.Read | FileShare.Write | FileShare.Delete, FileOptions.RandomAccess);
            file.StagingPath = staging;
            return file.Staging;
        }
    }

    /// <summary>Vollmeldung mit allen Angaben, die die Meldedatei braucht, um sie einer Bibliothek, einem Benutzer, einem Programm und einem Vorgang zuzuordnen.</summary>
    private int Fail(string operation, string path, Exception ex)
    {
        _log.Write(new LogEntry
        {
            Category = LogCategory.FileOperation, Severity = LogSeverity.Error, Operation = operation,
            Result = "Fehler", DriveLetter = _letter, LocalPath = LocalPath(Normalize(path)),
            ErrorCode = ex.GetType().Name, ErrorText = ex.ToString()
        });
        return 1117; // ERROR_IO_DEVICE
    }
}
