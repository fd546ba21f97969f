using System;
using System.Linq;
using LorvaLin.Drive.Core.Admin;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.FileSystem.Admin;

/// <summary>Ordnet hängende Uploads nach den Knotenflags und dem letzten Fehlertext einem Grund zu.</summary>
public static class StuckClassifier
{
    /// <summary>Die Bedeutung des Grundes als ein Satz für Leitsatz und Listen – die festen Wendungen leben im Kern
    /// (<see cref="StuckReasons.Text"/>), eine zweite Formulierungsstelle hält nicht.</summary>
    public static string ReasonText(StuckReason r) => StuckReasons.Text(r);

    /// <summary>Klassifiziert nach dem höherrangigen zuerst.</summary>
    public static StuckReason Classify(OverlayNode n)
    {
        if (n.ContentUnreachable)        return StuckReason.ContentUnreachable;
        if (n.ElsewhereHost != null)     return StuckReason.OtherHost;
        // VOR den Fehlertexten: ein Knoten ohne Inhalt ist kein Fehlversuch, sondern ein fehlender Wirkmittel – es gibt
        // nichts, was man „später nochmal versuchen" sagen dürfte, bevor die Datei wieder da ist.
        if (n.MissingContent)            return StuckReason.MissingContent;

        var e = n.LastError ?? "";
        bool Has(params string[] words) => words.Any(w => e.Contains(w, StringComparison.OrdinalIgnoreCase));

        return Has("Name in SharePoint nicht zulässig", "Name nicht zulässig", "invalidName", "Pfad zu lang")
            ? StuckReason.InvalidName
            : Has("blockedFileType", "Dateityp", "file type", "blocked")
                ? StuckReason.FileTypeBlocked
                : Has("507", "quota", "Kontingent", "insufficientStorage")
                    ? StuckReason.Quota
                    : Has("413", "tooLarge", "zu groß", "maxFileSize")
                        ? StuckReason.TooLarge
                        : Has("423", "locked", "gesperrt", "checked out", "ausgecheckt")
                            ? StuckReason.Locked
                            : Has("403", "accessDenied", "Berechtigung", "Forbidden")
                                ? StuckReason.PermissionMissing
                                : Has("404", "itemNotFound", "nicht mehr vorhanden", "not found")
                                    ? StuckReason.SiteGone
                                    : StuckReason.Other;
    }

    /// <summary>Stuck: was von allein nicht wird – ein anderer Host, fehlender Inhalt, zu viele Fehlversuche oder ein
    /// Fehlertext mit bekanntem Grund.</summary>
    public static bool IsStuck(OverlayNode n)
        => n.ElsewhereHost != null
           || n.MissingContent
           || n.Attempts >= 3
           || (n.LastError != null && Classify(n) != StuckReason.Other);

    /// <summary>Was für ein Upload das war – in der Sprache des Menschen, nicht in der des Dateisystems.</summary>
    public static string OperationOf(OverlayNode n)
    {
        if (n.Deleted) return "Löschen";
        if (n.RemoteId != null) return n.StagingFile != null ? "Neue Version hochladen" : "Umbenennen/Verschieben";
        return n.IsFolder ? "Ordner anlegen" : "Neu hochladen";
    }
}
