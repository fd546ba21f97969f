using System.Windows.Input;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Befehl für eine asynchrone Aktion; während sie läuft, ist er nicht erneut ausführbar.</summary>
public sealed class AsyncCommand : ICommand
{
    private readonly Func<Task> _execute;
    private readonly Func<bool>? _canExecute;
    private bool _running;

    public AsyncCommand(Func<Task> execute, Func<bool>? canExecute = null)
    {
        _execute = execute;
        _canExecute = canExecute;
    }

    /// <summary>Nimmt Fehler der Aktion entgegen (Selbsttest); ohne ihn gehen sie an die Anwendung.</summary>
    public static Action<Exception>? ErrorHandler { get; set; }

    public event EventHandler? CanExecuteChanged
    {
        add => CommandManager.RequerySuggested += value;
        remove => CommandManager.RequerySuggested -= value;
    }

    public bool CanExecute(object? parameter) => !_running && (_canExecute?.Invoke() ?? true);

    public async void Execute(object? parameter)
    {
        _running = true;
        CommandManager.InvalidateRequerySuggested();
        try
        {
            await _execute();
        }
        catch (Exception e) when (ErrorHandler is not null)
        {
            ErrorHandler(e);
        }
        finally
        {
            _running = false;
            CommandManager.InvalidateRequerySuggested();
        }
    }
}
