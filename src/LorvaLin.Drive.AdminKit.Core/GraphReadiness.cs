/*
 * Checks whether a tenant is ready, without changing anything. RunAsync gets one Graph token and
 * one SharePoint token for the signed-in administrator, reads the app registration through Graph,
 * and probes each library through its sharing URL, drive quota, list ID and the SharePoint REST
 * list endpoint. The results are gathered into AppRegistrationInfo and LibraryInfo records, and
 * the granted scopes are read from each token's scp claim. Evaluate does no I/O and turns these
 * facts into a "Tenant" ReportSection of traffic-light items; a sign-in failure reduces the
 * section to one red item.
 */
using System.Globalization;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace LorvaLin.Drive.AdminKit;

/// <summary>Prüft den Tenant-seitigen Unterbau (Voraussetzungen M365-Speicher und Browser-Anmeldung): Berechtigungen der App-Registrierung sowie Erreichbarkeit, Versionierung, Versionslimit und Speicherkontingent jeder Bibliothek. Liest mit Graph- und SharePoint-Token des angemeldeten Administrators; verändert nichts.</summary>
public static class GraphReadiness
{
    /// <summary>
    /// Compared case-insensitively with each resourceAppId in LogPermissionsOf, so only entries for
    /// this resource are matched against LogPermissionIds.
    /// </summary>
    public const string MicrosoftGraphAppId = "00000003-0000-0000-c000-000000000000";

    public const string LogPermissionsTitle = "Keine Protokollrechte in der App von LorvaLin.Drive";

    /// <summary>
    /// Attached only when Evaluate finds a log or directory right in the token or in the
    /// registration; that item is then yellow, never red.
    /// </summary>
    public const string LogPermissionsHint = "AuditLog.Read.All und Directory.Read.All gehören in die eigene App-Registrierung des Admin-Kits (Werkzeug „Lizenznutzung“), nicht in die von LorvaLin.Drive; LorvaLin.Drive braucht sie nicht. Entfernen: Entra Admin Center › App-Registrierungen › App von LorvaLin.Drive › API-Berechtigungen › bei der Berechtigung „…“ › „Berechtigung entfernen“; eine bereits erteilte Zustimmung zusätzlich unter Unternehmensanwendungen › App von LorvaLin.Drive › Berechtigungen prüfen bzw. widerrufen. Keine Sperre, LorvaLin.Drive arbeitet weiter.";

    /// <summary>Delegierte Graph-Berechtigungen der App-Registrierung (Update-LorvaLinDriveAppPermissions.ps1).</summary>
    public static readonly string[] GraphScopes = ["User.Read", "Files.ReadWrite.All", "Sites.ReadWrite.All", "Team.ReadBasic.All", "Channel.ReadBasic.All"];

    /// <summary>Delegierte SharePoint-Berechtigung: benötigt für Website-Suche (Freigabe-URL) und Versionierung in den API-Aufrufen.</summary>
    public static readonly string[] SharePointScopes = ["AllSites.Write"];

    /// <summary>Protokoll- und Verzeichnisrechte, die in der App-Registrierung nicht vorkommen sollen.</summary>
    public static readonly string[] LogScopes = ["AuditLog.Read.All", "Directory.Read.All"];

    /// <summary>Berechtigungs-IDs von Microsoft Graph für die Protokoll- und Verzeichnisrechte.</summary>
    public static readonly IReadOnlyDictionary<string, string> LogPermissionIds = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase)
    {
        ["e4c9e354-4dc5-45b8-9e7c-e1393b0b1a20"] = "AuditLog.Read.All (delegiert)",
        ["b0afded3-3588-46d8-8b3d-9842eff778da"] = "AuditLog.Read.All (Anwendung)",
        ["06da0dbc-49e2-44d2-8312-53f166ab848a"] = "Directory.Read.All (delegiert)",
        ["7ab1d382-f21e-4acd-a863-ba3e13f7da61"] = "Directory.Read.All (Anwendung)",
    };

    /// <summary>
    /// clientId selects the app registration, sharePointRoot is the audience of the second token,
    /// and each library pairs a report label with its sharing URL. Failures of the handled
    /// exception types become report items instead of exceptions.
    /// </summary>
    public static async Task<ReportSection> RunAsync(AdminAuth auth, string clientId, string sharePointRoot, IReadOnlyList<(string Label, string Url)> libraries, CancellationToken ct)
    {
        // Getrennte Anmeldung pro Zielgruppe: Das Token von Microsoft Graph enthält nur Graph-, jenes von „<Mandant>.sharepoint.com“ nur SharePoint-Berechtigungen; ein SharePoint-Token an Graph senden ergibt „Illegal delegated scopes“.
        string graphToken;
        string spToken;
        try
        {
            // Both tokens are fetched before any HTTP call, and a failure of either lands in the
            // same catch, so probing never runs with only one audience.
            graphToken = (await auth.TokenAsync("https://graph.microsoft.com", ct).ConfigureAwait(false)).AccessToken;
            spToken = (await auth.TokenAsync(sharePointRoot, ct).ConfigureAwait(false)).AccessToken;
        }
        catch (Exception exception) when (exception is Microsoft.Identity.Client.MsalException or LoginRequiredException)
        {
            // For MSAL errors only the error code and the first line of the message are kept,
            // because these messages can span several lines.
            var error = exception is Microsoft.Identity.Client.MsalException msal ? msal.ErrorCode + ": " + msal.Message.Split('\n')[0] : exception.Message;
            // Evaluate returns right after the red sign-in item when loginError is set, so the
            // empty placeholders passed here are never inspected.
            return Evaluate(error, null, null, new(false, [], false, null), []);
        }
        // One client serves every request of this run and is disposed at the end; the two-minute
        // timeout applies to each request.
        using var http = new HttpClient { Timeout = TimeSpan.FromMinutes(2) };

        // Shared by all probes: returns the parsed body, or null for any non-success status, so a
        // 403 and a 404 both read as "not available". The caller disposes the returned document.
        async Task<JsonDocument?> SendAsync(string url, string token)
        {
            using var req = new HttpRequestMessage(HttpMethod.Get, url);
            req.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
            // With odata=nometadata, the SharePoint REST call further down returns its properties
            // at the root, which the versioning reads rely on.
            req.Headers.Accept.ParseAdd("application/json;odata=nometadata");
            using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
            return resp.IsSuccessStatusCode ? JsonDocument.Parse(await resp.Content.ReadAsStringAsync(ct).ConfigureAwait(false)) : null;
        }

        // App-Registrierung (Maximalanspruch mit diesem Konto, typisch: Globaler Administrator).
        AppRegistrationInfo app = new(false, [], false, null);
        // If this call fails, app keeps its default with Readable false, and Evaluate reports the
        // redirect URI check as not readable instead of red.
        using (var doc = await SendAsync($"https://graph.microsoft.com/v1.0/applications?$filter=appId eq '{clientId}'&$select=publicClient,isFallbackPublicClient,requiredResourceAccess", graphToken).ConfigureAwait(false))
        {
            // A filter with no match gives an empty array; FirstOrDefault then yields a default
            // JsonElement with ValueKind Undefined, so the next check also covers "not found".
            var application = doc != null ? doc.RootElement.GetProperty("value").EnumerateArray().FirstOrDefault() : default;
            if (application.ValueKind == JsonValueKind.Object)
            {
                // A missing publicClient or redirectUris gives an empty list, which Evaluate
                // reports as red; null strings become empty entries.
                var redirect = application.TryGetProperty("publicClient", out var pc) && pc.TryGetProperty("redirectUris", out var uris)
                    ? uris.EnumerateArray().Select(x => x.GetString() ?? "").ToList()
                    : [];
                // fb stays Undefined when the property is absent, so only an explicit JSON true
                // counts as allowed.
                application.TryGetProperty("isFallbackPublicClient", out var fb);
                app = new(true, redirect, fb.ValueKind == JsonValueKind.True, LogPermissionsOf(application));
            }
        }

        List<LibraryInfo> libs = [];
        foreach (var (label, url) in libraries)
        {
            try
            {
                // Builds the Graph share ID from the library URL: base64 of the UTF-8 bytes with
                // trailing "=" removed, "/" replaced by "_" and "+" by "-", prefixed with "u!".
                var token = "u!" + Convert.ToBase64String(Encoding.UTF8.GetBytes(url)).TrimEnd('=').Replace('/', '_').Replace('+', '-');
                using var item = await SendAsync($"https://graph.microsoft.com/v1.0/shares/{token}/driveItem?$select=id,parentReference", graphToken).ConfigureAwait(false);
                // A failed sharing lookup marks the library unreachable and skips the remaining
                // probes for it.
                if (item == null)
                {
                    libs.Add(new(label, false, "Graph liefert die Bibliothek nicht (fehlt, keine Berechtigung oder URL falsch).", null, null, null, null));
                    continue;
                }
                // parentReference and driveId are required; if either is missing, GetProperty
                // throws KeyNotFoundException, and the catch below records its message.
                var parent = item.RootElement.GetProperty("parentReference");
                var driveId = parent.GetProperty("driveId").GetString()!;
                // Both quota values stay null when the drive call fails or the properties are
                // absent; Evaluate then shows no quota and does not colour on it.
                long? remaining = null, total = null;
                using (var drive = await SendAsync($"https://graph.microsoft.com/v1.0/drives/{driveId}?$select=quota", graphToken).ConfigureAwait(false))
                {
                    if (drive != null && drive.RootElement.TryGetProperty("quota", out var quota))
                    {
                        remaining = quota.TryGetProperty("remaining", out var r) ? r.GetInt64() : null;
                        total = quota.TryGetProperty("total", out var t) ? t.GetInt64() : null;
                    }
                }
                bool? versioning = null;
                int? limit = null;
                // Versioning needs the drive's list ID and the site's web URL. When siteId is
                // missing or either call fails, both values stay null, but the library still
                // counts as reachable.
                using (var list = await SendAsync($"https://graph.microsoft.com/v1.0/drives/{driveId}/list?$select=id,parentReference", graphToken).ConfigureAwait(false))
                using (var site = parent.TryGetProperty("siteId", out var siteId) ? await SendAsync($"https://graph.microsoft.com/v1.0/sites/{siteId.GetString()}?$select=webUrl", graphToken).ConfigureAwait(false) : null)
                {
                    if (list != null && site != null)
                    {
                        // This SharePoint REST request is the one place where the SharePoint token
                        // is used.
                        using var lib = await SendAsync(
                            site.RootElement.GetProperty("webUrl").GetString() + "/_api/web/lists(guid'" + list.RootElement.GetProperty("id").GetString() + "')?$select=EnableVersioning,MajorVersionLimit", spToken).ConfigureAwait(false);
                        if (lib != null)
                        {
                            // Versioning and limit are always set together, so the limit is known
                            // whenever Versioning is.
                            versioning = lib.RootElement.GetProperty("EnableVersioning").GetBoolean();
                            limit = lib.RootElement.GetProperty("MajorVersionLimit").GetInt32();
                        }
                    }
                }
                libs.Add(new(label, true, null, versioning, limit, remaining, total));
            }
            catch (Exception exception) when (exception is HttpRequestException or JsonException or KeyNotFoundException or InvalidOperationException)
            {
                libs.Add(new LibraryInfo(label, false, exception.Message, null, null, null, null));
            }
        }

        // Scopes come from the tokens themselves, so the report shows the consent actually issued,
        // whatever the registration lists.
        return Evaluate(null, ScopesOf(graphToken), ScopesOf(spToken), app, libs);
    }

    /// <summary>In der App-Registrierung eingetragene Protokoll- und Verzeichnisrechte von Microsoft Graph (delegiert oder als Anwendung).</summary>
    public static IReadOnlyList<string> LogPermissionsOf(JsonElement application)
    {
        // An empty list results when requiredResourceAccess is missing or not an array.
        List<string> found = [];
        if (!application.TryGetProperty("requiredResourceAccess", out var access) || access.ValueKind != JsonValueKind.Array)
            return found;
        foreach (var resource in access.EnumerateArray())
        {
            if (!resource.TryGetProperty("resourceAppId", out var appId)
                || !string.Equals(appId.GetString(), MicrosoftGraphAppId, StringComparison.OrdinalIgnoreCase)
                || !resource.TryGetProperty("resourceAccess", out var permissions)
                || permissions.ValueKind != JsonValueKind.Array)
                continue;
            foreach (var permission in permissions.EnumerateArray())
            {
                // IDs are looked up case-insensitively through the dictionary's comparer. A
                // repeated ID adds its name once, while the delegated and application variants
                // give separate names.
                if (permission.TryGetProperty("id", out var id) && id.GetString() is { } key
                    && LogPermissionIds.TryGetValue(key, out var name) && !found.Contains(name))
                    found.Add(name);
            }
        }
        return found;
    }

    /// <summary>Delegierte Berechtigungen (Anspruch „scp“) des Tokens.</summary>
    public static IReadOnlySet<string> ScopesOf(string accessToken)
    {
        // Decodes the JWT payload without checking the signature; fewer than two dot-separated
        // parts give an empty set.
        var segments = accessToken.Split('.');
        if (segments.Length < 2) return new HashSet<string>();
        // Converts base64url to standard base64 and restores padding: a 10-character payload gets
        // (4 - 10 % 4) % 4 = 2 "=" signs, and a 12-character one gets none.
        var payload = segments[1].Replace('-', '+').Replace('_', '/');
        payload = payload.PadRight(payload.Length + (4 - payload.Length % 4) % 4, '=');
        try
        {
            using var json = JsonDocument.Parse(Convert.FromBase64String(payload));
            // scp is space-separated; the set ignores case, so Evaluate's Contains checks are not
            // case-sensitive. A token without scp gives an empty set.
            return json.RootElement.TryGetProperty("scp", out var scp)
                ? scp.GetString()!.Split(' ', StringSplitOptions.RemoveEmptyEntries).ToHashSet(StringComparer.OrdinalIgnoreCase)
                : new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is FormatException or JsonException) { return new HashSet<string>(); }
    }

    /// <summary>
    /// Items follow a fixed order: sign-in, Graph scopes, SharePoint scopes, log rights,
    /// registration checks, then one item per library in input order.
    /// </summary>
    public static ReportSection Evaluate(string? loginError, IReadOnlySet<string>? graph, IReadOnlySet<string>? sharePoint, AppRegistrationInfo app, IReadOnlyList<LibraryInfo> libraries)
    {
        List<ReportItem> items = [];
        if (loginError != null)
        {
            items.Add(new(Light.Red, "Anmeldung an Graph und SharePoint", loginError, "Administratorzustimmung erteilen bzw. App-Registrierung prüfen (BERECHTIGUNGEN.md)."));
            return new("Tenant", items);
        }
        items.Add(new(Light.Green, "Anmeldung an Graph und SharePoint", "Beide Token-Zielgruppen erhalten (Zustimmung liegt vor).", null));

        // A null scope set counts every required scope as missing.
        var missingGraph = GraphScopes.Where(s => graph?.Contains(s) != true).ToList();
        bool ReadOrWrite(string s) => s is "Files.ReadWrite.All" or "Sites.ReadWrite.All";
        // True when every missing scope is a ReadWrite scope whose Read variant is granted. If
        // only Files.ReadWrite.All is missing and Files.Read.All is granted, the item is yellow.
        // If Team.ReadBasic.All is also missing, it is red, because that scope has no Read
        // fallback. If only Team.ReadBasic.All is missing, it is yellow.
        var onlyReadGranted = missingGraph.All(s => ReadOrWrite(s)
            && (graph?.Contains(s.Replace("ReadWrite", "Read", StringComparison.Ordinal)) ?? false));
        items.Add(missingGraph.Count == 0
            ? new(Light.Green, "Delegierte Graph-Berechtigungen", string.Join(", ", GraphScopes), null)
            : new(missingGraph.Any(ReadOrWrite) && !onlyReadGranted ? Light.Red : Light.Yellow,
                "Delegierte Graph-Berechtigungen", "Fehlt: " + string.Join(", ", missingGraph),
                "In der App-Registrierung ergänzen und Administratorzustimmung erteilen (Update-LorvaLinDriveAppPermissions.ps1)."));

        var missingSharePoint = SharePointScopes.Where(s => sharePoint?.Contains(s) != true).ToList();
        // A missing AllSites.Write is red unless AllSites.Read is granted, which lowers it to
        // yellow.
        items.Add(missingSharePoint.Count == 0
            ? new(Light.Green, "Delegierte SharePoint-Berechtigungen", string.Join(", ", SharePointScopes), null)
            : new(sharePoint?.Contains("AllSites.Read") == true ? Light.Yellow : Light.Red,
                "Delegierte SharePoint-Berechtigungen", "Fehlt: " + string.Join(", ", missingSharePoint),
                "SharePoint › AllSites.Write ergänzen (Versionierung lesen, Website-Suche)."));

        // A right can appear twice, once as granted in the token and once as configured in the
        // registration, each tagged so the two cases can be told apart.
        var logGranted = LogScopes.Where(s => graph?.Contains(s) ?? false).Select(s => s + " (erteilt)");
        var logConfigured = app.ConfiguredLogPermissions ?? Array.Empty<string>();
        var logFound = logGranted.Concat(logConfigured.Select(c => c + " (eingetragen)")).ToList();
        // When the registration was unreadable, the green text claims only "not granted", because
        // configured entries could not be checked.
        items.Add(logFound.Count == 0
            ? new(Light.Green, LogPermissionsTitle,
                app.Readable ? "Weder erteilt noch eingetragen: AuditLog.Read.All, Directory.Read.All." : "Nicht erteilt: AuditLog.Read.All, Directory.Read.All (Eintragungen mit diesem Konto nicht lesbar).", null)
            : new(Light.Yellow, LogPermissionsTitle, "Die App-Registrierung von LorvaLin.Drive enthält: " + string.Join(", ", logFound) + ".", LogPermissionsHint));

        if (!app.Readable)
        {
            items.Add(new(Light.Info, "Umleitungs-URIs der App-Registrierung", "Mit diesem Konto nicht lesbar.",
                "Im Entra-Portal prüfen: Plattform „Mobile und Desktop“ mit http://localhost, „Öffentliche Clientflows zulassen“ = Ja."));
        }
        else
        {
            items.Add(app.PublicClientRedirectUris.Any(u => u.TrimEnd('/').Equals("http://localhost", StringComparison.OrdinalIgnoreCase))
                ? new(Light.Green, "Umleitungs-URI http://localhost", string.Join(", ", app.PublicClientRedirectUris), null)
                : new(Light.Red, "Umleitungs-URI http://localhost",
                    app.PublicClientRedirectUris.Count == 0 ? "Keine Umleitungs-URI für öffentliche Clients." : string.Join(", ", app.PublicClientRedirectUris),
                    "Plattform „Mobile und Desktop“ mit http://localhost ergänzen (Browser-Anmeldung, Terminalserver)."));
            items.Add(new(app.PublicClientFlowsAllowed ? Light.Green : Light.Yellow, "Öffentliche Clientflows",
                app.PublicClientFlowsAllowed ? "Zugelassen." : "Nicht zugelassen.", app.PublicClientFlowsAllowed ? null : "„Öffentliche Clientflows zulassen“ auf Ja stellen."));
        }

        // de-DE gives comma decimals and dot thousands separators, matching the German texts.
        var german = CultureInfo.GetCultureInfo("de-DE");
        foreach (var library in libraries)
        {
            if (!library.Reachable)
            {
                items.Add(new(Light.Red, "Bibliothek " + library.Label, "Nicht erreichbar: " + library.Error, "URL und Berechtigung des Benutzers prüfen."));
                continue;
            }
            var size = new StringBuilder("Erreichbar");
            // A limit of zero or less is shown as unlimited.
            if (library.Versioning != null)
                size.Append(library.Versioning.Value ? $", Versionierung an ({(library.MajorVersionLimit > 0 ? $"{library.MajorVersionLimit} Hauptversionen" : "ohne Grenze")})" : ", Versionierung aus");
            // Bytes are divided by 1073741824 to get GB, so a remaining value of 5368709120 prints
            // as "5,0 GB"; the total is appended only when it is positive.
            if (library.QuotaRemaining != null)
                size.Append(", Kontingent frei " + (library.QuotaRemaining.Value / 1073741824d).ToString("N1", german) + " GB"
                    + (library.QuotaTotal > 0 ? " von " + (library.QuotaTotal.Value / 1073741824d).ToString("N0", german) + " GB" : ""));
            // Versioning off takes precedence. Otherwise, less than a tenth of the total free is
            // yellow, using integer division: with a 100 GB total, 8 GB free is yellow and 12 GB
            // is green. An unknown quota compares false and stays green.
            var level = library.Versioning == false ? Light.Yellow
                : library.QuotaTotal > 0 && library.QuotaRemaining < library.QuotaTotal / 10 ? Light.Yellow : Light.Green;
            // The hint follows the same precedence, so a library with versioning off and a low
            // quota shows only the versioning hint.
            items.Add(new(level, "Bibliothek " + library.Label, size.ToString(),
                library.Versioning == false ? "Versionierung einschalten (Schutz bei Konflikten und Fehlbedienung)." : level == Light.Yellow ? "Kontingent fast erschöpft: Speicher der Website erhöhen." : null));
        }

        return new("Tenant", items);
    }
}
