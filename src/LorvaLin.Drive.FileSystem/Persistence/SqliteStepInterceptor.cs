/*
 * An Entity Framework Core interceptor that times SQLite reader and scalar commands and
 * transaction commits, passing each duration to Steps.Record as SqliteQuery or SqliteCommit.
 * Non-query commands are not timed. One shared Instance is exposed, and every callback returns its
 * result unchanged.
 */
using System.Data.Common;
using System.Diagnostics;
using Microsoft.EntityFrameworkCore.Diagnostics;
using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Persistence;

/// <summary>
/// Zeitmessung der SQLite-Zuordnung: Dauer ausgeführter Lesebefehle und
/// abgeschlossener Transaktionen.
/// </summary>
public sealed class SqliteStepInterceptor : IDbCommandInterceptor, IDbTransactionInterceptor
{
    public static readonly SqliteStepInterceptor Instance = new();

    /// <summary>
    /// Converts a duration into Stopwatch ticks; with a Frequency of 10,000,000, a 2 ms command
    /// gives 20,000.
    /// </summary>
    private static long Ticks(TimeSpan duration) => (long)(duration.TotalSeconds * Stopwatch.Frequency);

    /// <summary>
    /// The sync and async variants record the same step, so a query is timed once whichever path EF
    /// Core takes.
    /// </summary>
    public DbDataReader ReaderExecuted(
        DbCommand command, CommandExecutedEventData eventData, DbDataReader result)
    {
        Steps.Record(Step.SqliteQuery, Ticks(eventData.Duration));
        return result;
    }

    public ValueTask<DbDataReader> ReaderExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, DbDataReader result,
        CancellationToken cancellationToken = default)
    {
        Steps.Record(Step.SqliteQuery, Ticks(eventData.Duration));
        return ValueTask.FromResult(result);
    }

    public object? ScalarExecuted(
        DbCommand command, CommandExecutedEventData eventData, object? result)
    {
        Steps.Record(Step.SqliteQuery, Ticks(eventData.Duration));
        return result;
    }

    public ValueTask<object?> ScalarExecutedAsync(
        DbCommand command, CommandExecutedEventData eventData, object? result,
        CancellationToken cancellationToken = default)
    {
        Steps.Record(Step.SqliteQuery, Ticks(eventData.Duration));
        return ValueTask.FromResult(result);
    }

    /// <summary>
    /// Only commits are recorded; rollbacks have no handler here.
    /// </summary>
    public void TransactionCommitted(DbTransaction transaction, TransactionEndEventData eventData) =>
        Steps.Record(Step.SqliteCommit, Ticks(eventData.Duration));

    public Task TransactionCommittedAsync(
        DbTransaction transaction, TransactionEndEventData eventData,
        CancellationToken cancellationToken = default)
    {
        Steps.Record(Step.SqliteCommit, Ticks(eventData.Duration));
        return Task.CompletedTask;
    }
}
