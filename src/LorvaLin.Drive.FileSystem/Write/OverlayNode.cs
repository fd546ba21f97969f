using LorvaLin.Drive.Core.Telemetry;

namespace LorvaLin.Drive.FileSystem.Write
{
    /// <summary>
    /// Lokaler Zustand eines Eintrags im Overlay.
    /// </summary>
    public sealed class OverlayNode
    {
        public int OpenHandles;
        public bool UnsavedMetadata;
        public int ContentMismatches;

        public const string UnreachableHostLabel = "einem nicht erreichbaren Speicherort";

        /// <summary>Kennung des Eintrags am Endpunkt.</summary>
        public string? RemoteId { get; set; }

        /// <summary>
        /// Key is set once at creation. ViewNode falls back to it as the identifier while there is
        /// no RemoteId.
        /// </summary>
        public required string Key { get; init; }

        /// <summary>Aktueller Elternpfad im Overlay.</summary>
        public required string ParentKey { get; set; }

        /// <summary>Anzeigename des Gegenstandes.</summary>
        public required string Name { get; set; }

        public bool IsFolder { get; init; }

        /// <summary>Im Overlay als gelöscht markiert.</summary>
        public bool Deleted { get; set; }

        public bool LocalOnly { get; set; }

        public long Size { get; set; }

        public DateTime CreatedUtc { get; set; }
        public DateTime ModifiedUtc { get; set; }

        /// <summary>Lokale Datei mit dem geänderten Inhalt.</summary>
        public string? StagingFile { get; set; }

        public long ContentVersion { get; set; }

        // Ausgangslage: der zuletzt vom Endpunkt bekannte Stand.
        public string? BaseETag { get; set; }
        public string? BaseCTag { get; set; }
        public string? BaseName { get; set; }
        public string? BaseParentId { get; set; }

        public string? ContentItemId { get; set; }

        public string? ContentETag { get; set; }

        public Guid CorrelationId { get; set; }

        public string? SavePattern { get; set; }

        /// <summary>Zeitpunkt der letzten Änderung.</summary>
        public DateTime LastChangeUtc { get; set; }

        /// <summary>Publikationsversuche, nächster Versuch und letzter Fehler.</summary>
        public int Attempts { get; set; }
        public DateTime? NextAttemptUtc { get; set; }
        public string? LastError { get; set; }

        public string? LastErrorKind { get; set; }

        /// <summary>Laufende Upload-Sitzung und der bisher übertragene Stand.</summary>
        public string? UploadSessionUrl { get; set; }
        public string? UploadSessionBinding { get; set; }
        public long? UploadSessionOffset { get; set; }

        public string? LocalPath { get; set; }

        public string? ElsewhereHost { get; set; }

        public string? ContentHost { get; set; }

        public bool ContentUnreachable { get; set; }

        public bool MissingContent { get; set; }

        /// <summary>
        /// The copy is shallow, but every member is a value type or a string, so the clone shares
        /// no mutable state with the original.
        /// </summary>
        public OverlayNode Clone() => (OverlayNode)MemberwiseClone();
    }

    /// <summary>
    /// Ein Eintrag der Sitzungsansicht. <see cref="Pending"/> zeigt eine
    /// Änderung, die am Endpunkt noch nicht angekommen ist. Ohne
    /// <see cref="RemoteId"/> dient <see cref="Key"/> als Kennung.
    /// </summary>
    public sealed record ViewNode(string Key, string? RemoteId, string Name, bool IsFolder,
        long Size, DateTime CreatedUtc, DateTime ModifiedUtc, string? ETag, string? StagingFile,
        string? ContentItemId, string? ContentETag, bool LocalOnly, bool Pending)
    {
        public NodeInfo ToNodeInfo()
            => new(RemoteId ?? Key, Name, IsFolder, IsFolder ? 0 : Size, ETag,
                CreatedUtc, ModifiedUtc, null, null);
    }

    public static class SharePointNames
    {
        private static readonly char[] InvalidChars = ['"', '*', ':', '<', '>', '?', '/', '\\', '|'];

        private static readonly HashSet<string> ReservedNames = new(StringComparer.OrdinalIgnoreCase)
        {
            ".lock", "desktop.ini",
        };

        private static readonly HashSet<string> DeviceNames = new(
            new[] { "CON", "PRN", "AUX", "NUL" }
                .Concat(Enumerable.Range(0, 10).Select(i => $"COM{i}"))
                .Concat(Enumerable.Range(0, 10).Select(i => $"LPT{i}")),
            StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// Prüft einen Namen vor Anlegen, Umbenennen oder Elternwechsel gegen
        /// die Regeln von SharePoint.
        /// </summary>
        /// <returns>
        /// Erklärung der Schwierigkeit oder <c>null</c>, wenn passend.
        /// </returns>
        public static string? InvalidNameReasonFor(string name, bool isFolder, bool atRoot)
        {
            // The empty check must stay first: the later checks index name[0] and name[^1]. The
            // order of the checks also decides which reason is returned when several apply.
            if (string.IsNullOrEmpty(name)) return "leerer Name";
            if (name.IndexOfAny(InvalidChars) >= 0) return "ungültiges Zeichen (\" * : < > ? / \\ |)";
            if (name.Any(char.IsControl)) return "Steuerzeichen im Namen";
            if (name[0] == ' ' || name[^1] == ' ') return "Leerzeichen am Anfang oder Ende";
            if (name[^1] == '.') return "Punkt am Ende";
            if (ReservedNames.Contains(name)) return "reservierter Name „" + name + "“";
            if (IsDeviceName(name)) return "reservierter Gerätename";
            if (name.StartsWith("~$", StringComparison.Ordinal)) return "Name beginnt mit „~$“";
            if (name.Contains("_vti_", StringComparison.OrdinalIgnoreCase)) return "„_vti_“ im Namen";
            // "forms" is rejected only directly in the library root. Deeper folders may use it.
            if (atRoot && string.Equals(name, "forms", StringComparison.OrdinalIgnoreCase))
                return "„forms“ im Stamm der Bibliothek";
            // Bei Ordnern sind diese Zeichen am Anfang nicht zulässig.
            if (isFolder && name[0] is '\u1027' or '\u309B')
                return "unzulässiges erstes Zeichen eines Ordners";
            return null;
        }

        public static bool IsDeviceName(string name)
        {
            var dot = name.IndexOf('.');
            // Only the part before the first dot is compared, ignoring case, so "con.txt" and
            // "com1.tar.gz" count as device names too. The ranges include COM0 and LPT0.
            return DeviceNames.Contains(dot < 0 ? name : name[..dot]);
        }

        /// <summary>
        /// Länge des Serverpfads aus dem Pfad der Ziel-URL und dem relativen
        /// Pfad; <c>null</c> ohne gültige absolute URL.
        /// </summary>
        public static int? ServerPathLength(string? targetUrl, string relative)
        {
            if (string.IsNullOrEmpty(targetUrl) || !Uri.TryCreate(targetUrl, UriKind.Absolute, out var uri))
            {
                return null;
            }
            // Unescaping makes "%20" count as one character, not three. The trailing slash is
            // trimmed so that it and the joining separator are not both counted.
            var path = Uri.UnescapeDataString(uri.AbsolutePath).TrimEnd('/');
            var suffix = relative.Replace('\\', '/').Trim('/');
            return suffix.Length == 0 ? path.Length : path.Length + 1 + suffix.Length;
        }

        public static bool IsPathTooLong(string? targetUrl, string relative)
        {
            var length = ServerPathLength(targetUrl, relative);
            // A missing or non-absolute target URL yields null, which never counts as too long.
            // The limit itself is allowed, since only lengths above it fail.
            return length is { } value && value > MaxServerPathLength;
        }

        /// <summary>Höchstlänge des Serverpfads.</summary>
        public const int MaxServerPathLength = 400;

        /// <summary>
        /// Ausfallgründe für Namen, die SharePoint nicht annimmt, und für zu
        /// lange Pfade.
        /// </summary>
        public const string InvalidNameReason = "Name in SharePoint nicht zulässig";

        public const string PathTooLongReason = "Pfad zu lang";
    }
}
