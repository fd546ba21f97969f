namespace LorvaLin.Drive.AdminKit;

/// <summary>
/// Minimal protocol for a view-model that owns a single cancellable background
/// operation.
/// </summary>
public interface IBusy
{
    /// <summary>
    /// True while the view-model's single background operation runs; Cancel acts on that same
    /// operation.
    /// </summary>
    bool IsBusy { get; }
    void Cancel();
}
