namespace LorvaLin.Drive.FileSystem;

public sealed partial class VirtualDrive
{
    /// <summary>Name der Bibliothek unter dem Pfad, wenn dort die Versionierung ausgeschaltet ist; sonst <c>null</c>.</summary>
    private string? VersioningDisabled(string path) =>
        RouteScope(path) is { Scope: { VersioningEnabled: false } scope } ? scope.Label : null;
}
