/*
 * Lists the delegated permission scopes the product requests, each paired with a German reason
 * text, split into Microsoft Graph scopes and SharePoint scopes.
 */
using System.Collections.Generic;

namespace LorvaLin.Drive.Core;

/// <summary>Benötigte Berechtigungen mit Begründung.</summary>
public static class RequiredPermissions
{
    public static readonly IReadOnlyList<(string Scope, string Reason)> Graph =
    [
        ("User.Read", "eigenes Profil, Anmeldename"),
        ("Files.ReadWrite.All", "Dateien lesen und schreiben"),
        ("Sites.ReadWrite.All", "Bibliotheken auflösen, Änderungsabgleich"),
        ("Team.ReadBasic.All", "Teams-Automatik: Teams des Benutzers"),
        ("Channel.ReadBasic.All", "Teams-Automatik: private und freigegebene Kanäle"),
    ];

    /// <summary>
    /// These scopes belong to the SharePoint REST resource, not to Microsoft Graph.
    /// </summary>
    public static readonly IReadOnlyList<(string Scope, string Reason)> SharePoint =
    [
        ("AllSites.Write", "SharePoint-REST: Versionierung, Schreibrechte prüfen"),
    ];
}
