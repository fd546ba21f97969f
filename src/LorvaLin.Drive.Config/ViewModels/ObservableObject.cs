using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace LorvaLin.Drive.Config.ViewModels;

/// <summary>Grundlage der Ansichtsmodelle: meldet geänderte Eigenschaften an die Bindungen.</summary>
public abstract class ObservableObject : INotifyPropertyChanged
{
    public event PropertyChangedEventHandler? PropertyChanged;

    /// <summary>Setzt das Feld und meldet die Änderung; false, wenn der Wert gleich blieb.</summary>
    protected bool SetProperty<T>(ref T field, T value, [CallerMemberName] string? name = null)
    {
        if (EqualityComparer<T>.Default.Equals(field, value))
            return false;
        field = value;
        OnPropertyChanged(name!);
        return true;
    }

    protected void OnPropertyChanged(string name) => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
}
