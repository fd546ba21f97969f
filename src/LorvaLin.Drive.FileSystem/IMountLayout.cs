/*
 * Declares path-keyed queries: virtual node lookup and listing, mount points, routing, protection,
 * read-only reason and scopes below a path.
 */
namespace LorvaLin.Drive.FileSystem;

public interface IMountLayout
{
    NodeInfo FindVirtual(string path);
    IReadOnlyList<NodeInfo> ListVirtual(string path);
    IReadOnlyList<NodeInfo> MountPoints(string path);
    MountRoute Route(string path);
    bool IsProtected(string path);
    string ReadOnlyReason(string path);
    IReadOnlyList<LibraryScope> ScopesBelow(string path);
}
