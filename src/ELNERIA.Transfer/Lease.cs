namespace ELNERIA.Transfer;

/// <summary>Zusage eines Budgets: Dispose führt die Rückgabe genau einmal aus.</summary>
public sealed class Lease : IDisposable
{
    /// <summary>Zusage ohne Rückgabe (kein Budget).</summary>
    public static readonly Lease None = new(() => { });

    private Action? _release;

    public Lease(Action release) => _release = release;

    public void Dispose() => Interlocked.Exchange(ref _release, null)?.Invoke();
}
