using System;

namespace ELNERIA.Transfer;

/// <summary>Betriebsbereite Zusammenstellung aller Komponenten einer Anwendung.</summary>
/// <remarks>
/// <c>serverWide = false</c> verzichtet auf das serverweite Budget, etwa für Tests und isolierte Werkzeuge.
/// </remarks>
public sealed class TransferEngine : IDisposable
{
    private readonly ServerBudget? _serverBudget;

    public TransferEngine(TransferOptions options, bool serverWide = true, Action<string>? warn = null,
                          string budgetNamePrefix = ServerBudget.DefaultNamePrefix)
    {
        // Invalid values are corrected rather than rejected. Each correction reaches warn only
        // when a callback is given; otherwise it is dropped.
        Options = options.Validate(out var notes);
        foreach (string note in notes) warn?.Invoke(note);
        if (serverWide)
        {
            // With serverWide false no budget is created, the scheduler receives null, and
            // BudgetMode reports None.
            _serverBudget = new ServerBudget(Options.MaxServerParallel, Options.FallbackParallel,
                                             Options.BudgetWaitLimit, warn, budgetNamePrefix);
        }
        Scheduler = new TransferScheduler(Options, _serverBudget);
        Upload = new BandwidthLimiter(Options.UploadLimitKBps, Options.LimitWindows);
        Download = new BandwidthLimiter(Options.DownloadLimitKBps, Options.LimitWindows);
    }

    /// <summary>Validierte Optionen. Geänderte Felder müssen durch Ersetzen der Engine wirksam werden.</summary>
    public TransferOptions Options { get; }
    public TransferScheduler Scheduler { get; }
    public BandwidthLimiter Upload { get; }
    public BandwidthLimiter Download { get; }
    public TransferMetrics Metrics => Scheduler.Metrics;
    public bool BandwidthLimitActive => Upload.IsActive || Download.IsActive;
    public BudgetMode BudgetMode => _serverBudget?.Mode ?? BudgetMode.None;

    /// <summary>
    /// Only the server budget is released here, so with serverWide false this does nothing.
    /// </summary>
    public void Dispose() => _serverBudget?.Dispose();
}
