/*
 * Routes every drive path directly to one library scope, with no virtual nodes, mount points or
 * prefix; only the drive root counts as protected.
 */
namespace LorvaLin.Drive.FileSystem;

/// <summary>Ziel eines Pfads: Bibliothek, relativer Pfad und Präfix.</summary>
public sealed record MountRoute(Task<LibraryScope> Scope, string RelativePath, string Prefix);

/// <summary>Eine einzelne Bibliothek unmittelbar unter dem Laufwerksstamm.</summary>
public sealed class SingleLibraryLayout : IMountLayout
{
    private LibraryScope _library;
    private readonly Task<LibraryScope> _scope;

    /// <summary>
    /// The completed task is built once here, so every Route call shares the same finished scope.
    /// </summary>
    public SingleLibraryLayout(LibraryScope scope) { _library = scope; _scope = Task.FromResult(_library); }

    public LibraryScope Scope => _library;
    public NodeInfo? FindVirtual(string path) => null;
    public IReadOnlyList<NodeInfo>? ListVirtual(string path) => null;
    public IReadOnlyList<NodeInfo> MountPoints(string path) => [];
    /// <summary>
    /// A path such as \docs\a.txt stays unchanged as the relative path, with an empty prefix.
    /// </summary>
    public MountRoute Route(string path) => new(_scope, path, "");
    public bool IsProtected(string path) => path == "\\";
    public string? ReadOnlyReason(string path) => null;
    public IReadOnlyList<LibraryScope> ScopesBelow(string path) => [];
}
