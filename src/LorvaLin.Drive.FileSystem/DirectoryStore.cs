using System.Globalization;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.Core.Telemetry;
using static LorvaLin.Drive.Core.Telemetry.Steps;
using LorvaLin.Drive.FileSystem.Persistence;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Persists the metadata directory: a full child enumeration per folder plus
/// the per-target delta cursor. Survives restarts — the expensive full
/// enumeration runs once per mapped root; thereafter only changes are pulled.
/// The files themselves live in the CBFS sparse cache (hydrated on demand);
/// this store holds metadata only.
/// </summary>
public sealed class DirectoryStore
{
    private static readonly SemaphoreSlim Gate = new(1, 1);
    private readonly string _databasePath;

    public DirectoryStore(string databasePath) => _databasePath = databasePath;

    public static string ScopeKey(RemoteTarget target) => target.DriveId + "|" + target.RootItemId;

    public async Task<(List<RemoteItem> Items, string? DeltaLink)> LoadAsync(RemoteTarget target, CancellationToken ct)
    {
        var scope = ScopeKey(target);
        await Steps.WaitAsync(Gate, ct).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.DirStore);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            // db hub — delta cursor read for scope
            // DirectoryStore::LoadAsync — persisted tree load per scope
            var state = await db.ScopeStates.AsNoTracking().FirstOrDefaultAsync(s => s.Scope == scope, ct).ConfigureAwait(false);
            if (state?.DeltaLink == null)
            {
                return (new List<RemoteItem>(), null);
            }
            // db hub — item rows read for scope
            // DirectoryStore::LoadAsync — persisted tree load per scope
            var rows = await db.Items.AsNoTracking().Where(i => i.Scope == scope).ToListAsync(ct).ConfigureAwait(false);
            var items = rows.Select(i => new RemoteItem
            {
                ItemId = i.ItemId,
                ParentId = i.ParentId,
                Name = i.Name,
                IsFolder = i.IsFolder,
                Size = i.Size,
                ETag = i.ETag,
                CTag = i.CTag,
                CreatedUtc = DateTime.SpecifyKind(i.CreatedUtc, DateTimeKind.Utc),
                ModifiedUtc = DateTime.SpecifyKind(i.ModifiedUtc, DateTimeKind.Utc)
            }).ToList();
            return (items, state.DeltaLink);
        }
        finally
        {
            Steps.EndHold(ref lockHold);
            Gate.Release();
        }
    }

    /// <summary>Persists a brand-new tree (after a full enumeration) or applies delta changes (deletions removed).</summary>
    public async Task SaveAsync(RemoteTarget target, IReadOnlyList<RemoteItem> items, string? deltaLink, bool replaceAll, CancellationToken ct)
    {
        var scope = ScopeKey(target);
        await Steps.WaitAsync(Gate, ct).ConfigureAwait(false);
        var lockHold = Steps.BeginHold(LockHolder.DirStore);
        try
        {
            await using var db = CacheDbContext.Open(_databasePath);
            await using var tx = await db.Database.BeginTransactionAsync(ct).ConfigureAwait(false);

            if (replaceAll)
            {
                // db hub — full replace: scope item rows deleted
                // DirectoryStore::SaveAsync — persisted tree store per scope
                await db.Items.Where(i => i.Scope == scope).ExecuteDeleteAsync(ct).ConfigureAwait(false);
            }

            // db hub — direct-provider batch: upserts + tombstone removals
            // DirectoryStore::SaveAsync — persisted tree store per scope
            var conn = db.Database.GetDbConnection();
            await using var upsert = conn.CreateCommand();
            upsert.Transaction = tx.GetDbTransaction();
            upsert.CommandText = "INSERT OR REPLACE INTO items (scope, item_id, drive_id, parent_id, name, is_folder, size, etag, ctag, created_utc, modified_utc)\r\n" +
                "VALUES ($scope, $id, $drive, $parent, $name, $folder, $size, $etag, $ctag, $created, $modified)";
            // A deletion tombstone removes the cached row instead of being inserted.
            await using var delete = conn.CreateCommand();
            delete.Transaction = tx.GetDbTransaction();
            delete.CommandText = "DELETE FROM items WHERE scope = $scope AND item_id = $id";
            var p = new[] { "$scope", "$id", "$drive", "$parent", "$name", "$folder", "$size", "$etag", "$ctag", "$created", "$modified" }
                .ToDictionary(n => n, n => { var q = upsert.CreateParameter(); q.ParameterName = n; upsert.Parameters.Add(q); return q; });
            var pScope = delete.CreateParameter(); pScope.ParameterName = "$scope"; delete.Parameters.Add(pScope);
            var pId = delete.CreateParameter(); pId.ParameterName = "$id"; delete.Parameters.Add(pId);
            foreach (var i in items)
            {
                if (i.Deleted)
                {
                    pScope.Value = scope; pId.Value = i.ItemId;
                    await delete.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
                    continue;
                }
                p["$scope"].Value = scope; p["$id"].Value = i.ItemId; p["$drive"].Value = target.DriveId;
                p["$parent"].Value = (object?)i.ParentId ?? DBNull.Value; p["$name"].Value = i.Name;
                p["$folder"].Value = i.IsFolder ? 1 : 0; p["$size"].Value = i.Size;
                p["$etag"].Value = (object?)i.ETag ?? DBNull.Value; p["$ctag"].Value = (object?)i.CTag ?? DBNull.Value;
                p["$created"].Value = i.CreatedUtc.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                p["$modified"].Value = i.ModifiedUtc.ToString("yyyy-MM-dd HH:mm:ss.FFFFFFF", CultureInfo.InvariantCulture);
                await upsert.ExecuteNonQueryAsync(ct).ConfigureAwait(false);
            }

            // db hub — delta cursor upsert for scope
            // DirectoryStore::SaveAsync — persisted tree store per scope
            var state = await db.ScopeStates.FirstOrDefaultAsync(s => s.Scope == scope, ct).ConfigureAwait(false);
            if (state == null)
            {
                db.ScopeStates.Add(state = new ScopeStateEntity { Scope = scope, DriveId = target.DriveId, RootItemId = target.RootItemId });
            }
            state.DeltaLink = deltaLink;
            state.LastSyncUtc = DateTime.UtcNow;
            await db.SaveChangesAsync(ct).ConfigureAwait(false);
            await tx.CommitAsync(ct).ConfigureAwait(false);
        }
        finally
        {
            Steps.EndHold(ref lockHold);
            Gate.Release();
        }
    }
}
