using Microsoft.Win32;

namespace LorvaLin.Drive.FileSystem;

/// <summary>
/// Beschriftung der Laufwerke im Explorer. Ein Laufwerk erscheint als Netzlaufwerk <c>\\LorvaLin\&lt;Freigabe&gt;</c>;
/// dessen Anzeigenamen liest der Explorer aus <c>HKCU\Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2\##LorvaLin#&lt;Freigabe&gt;</c>,
/// Wert <c>_LabelFromReg</c>.
/// </summary>
public static class ExplorerIntegration
{
    private const string MountPoints = @"Software\Microsoft\Windows\CurrentVersion\Explorer\MountPoints2";
    private const string Prefix = "##LorvaLin#";

    /// <summary>Setzt den Anzeigenamen der Freigabe.</summary>
    public static void SetLabel(string shareName, string label)
    {
        using var key = Registry.CurrentUser.CreateSubKey(MountPoints + @"\" + Prefix + shareName);
        key.SetValue("_LabelFromReg", label, RegistryValueKind.String);
    }

    /// <summary>Entfernt den Eintrag der Freigabe.</summary>
    public static void RemoveLabel(string shareName) =>
        Registry.CurrentUser.DeleteSubKeyTree(MountPoints + @"\" + Prefix + shareName, throwOnMissingSubKey: false);

    /// <summary>
    /// Entfernt Einträge dieser Sitzung aus früheren Läufen (etwa nach einem Absturz), deren Freigabe nicht
    /// mehr unter <paramref name="shareNames"/> steht; liefert die Namen der entfernten Freigaben.
    /// </summary>
    public static IReadOnlyList<string> RemoveStaleExplorerEntries(int sessionId, IEnumerable<string> shareNames)
    {
        var keep = new HashSet<string>(shareNames, StringComparer.OrdinalIgnoreCase);
        var removed = new List<string>();
        using var root = Registry.CurrentUser.OpenSubKey(MountPoints, writable: true);
        if (root == null)
        {
            return removed;
        }
        foreach (var name in root.GetSubKeyNames())
        {
            if (!name.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
            {
                continue;
            }
            var share = name[Prefix.Length..];
            // Freigabenamen enden auf „-S{Sitzung}“ (VirtualDrive.ShareNameFor); andere Sitzungen bleiben unberührt.
            if (!share.EndsWith($"-S{sessionId}", StringComparison.OrdinalIgnoreCase) || keep.Contains(share))
            {
                continue;
            }
            root.DeleteSubKeyTree(name, throwOnMissingSubKey: false);
            removed.Add(share);
        }
        return removed;
    }
}
