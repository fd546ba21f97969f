namespace ELNERIA.Transfer;

public enum BudgetMode { None, Server, Fallback }

/// <summary>Serverweite Gates: AcquireAsync liefert eine Zusage, die mit Dispose zurückgegeben wird.</summary>
public interface ITransferBudget
{
    /// <summary>
    /// Dispose the returned object to give back its slot.
    /// </summary>
    ValueTask<IDisposable> AcquireAsync(CancellationToken ct);
    BudgetMode Mode { get; }
}
