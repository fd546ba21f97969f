using System;

namespace LorvaLin.Drive.FileSystem.Write;

/// <summary>Per-entry pending data, as <see cref="LocalNamespace.PendingNodes"/> reports it.</summary>
public sealed record PendingInfo(
    long Bytes,
    bool Staged,
    string? ContentHost,
    bool MissingContent,
    DateTime LastChangeUtc);

#pragma warning disable CS1591

/// <summary>
/// Thrown by CreateFile and others in the namespace interface when the path already exists somewhere
/// on the non-host branches. This ties the new entry into an existing directory tree on another branch,
/// which we consider a name conflict. Currently this means that branches are not siloed anymore.
/// </summary>
public sealed class ElsewhereException : NamespaceException
{
    public ElsewhereException(string host, string path)
        : base(AccessDenied, $"Die noch nicht hochgeladene Fassung liegt auf {host}; hier ist die Datei schreibgeschützt.")
    {
        Host = host;
        Path = path;
    }

    /// <summary>The completely formed URL for the host where the path already exists.</summary>
    public string Host { get; }

    /// <summary>The path on the remote host where the path already exists.</summary>
    public string Path { get; }
}
#pragma warning restore CS1591
