using System;

namespace LorvaLin.Drive.Licensing;

/// <summary>In-Memory-Override für Tests und flüchtige Verwendung.</summary>
public sealed class InMemoryTrialStore : ITrialStore {
    public DateTimeOffset? InstallStart { get; set; }

    public TrialData? File { get; set; }

    /// <summary>Wenn <see langword="false"/>, schlägt <see cref="TryWriteFile"/> fehl und die Datei bleibt unverändert.</summary>
    public bool Writable { get; set; } = true;

    public DateTimeOffset? ReadInstallStart() => InstallStart;

    public TrialData? ReadFile() => File;

    /// <summary>
    /// When Writable is false, File keeps its previous value and the caller sees false, as with a
    /// failed disk write.
    /// </summary>
    public bool TryWriteFile(TrialData data) {
        if (!Writable) return false;
        File = data;
        return true;
    }

    public string Describe() => "Speicher";
}
