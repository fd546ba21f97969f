using System;

namespace LorvaLin.Drive.Licensing;

/// <summary>Persistenz des Testzeitraums (Installationszeitstempel + Datei).</summary>
public interface ITrialStore {
    /// <returns>Installationszeitstempel (UTC) oder <c>null</c>, wenn er fehlt oder nicht lesbar ist.</returns>
    DateTimeOffset? ReadInstallStart();

    /// <returns>Inhalt der Datei oder <c>null</c>, wenn sie fehlt oder nicht lesbar ist.</returns>
    TrialData? ReadFile();

    /// <summary>Schreibt die Datei; liefert <c>false</c>, wenn das nicht gelingt.</summary>
    bool TryWriteFile(TrialData data);

    /// <summary>Beschreibt den Speicherort.</summary>
    string Describe();
}
