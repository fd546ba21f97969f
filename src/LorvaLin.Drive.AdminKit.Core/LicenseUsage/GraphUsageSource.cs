using System.Globalization;
using System.Net;
using System.Text.Json;

namespace LorvaLin.Drive.AdminKit.LicenseUsage;

/// <summary>
/// Anmeldungen aus Microsoft Graph (beta/auditLogs/signIns, interaktiv und nicht interaktiv). Graph hält
/// die Anmeldeprotokolle 30 Tage; ohne Entra ID P1/P2 liefert es keine.
/// </summary>
public sealed class GraphUsageSource : HttpUsageSourceBase, IUsageSource
{
    private const string Beta = "https://graph.microsoft.com/beta/";
    private const string V1 = "https://graph.microsoft.com/v1.0/";

    private readonly ITokenProvider _tokens;

    public GraphUsageSource(ITokenProvider tokens) : base(null, null)
    {
        _tokens = tokens;
    }

    public string Name => "Microsoft Graph, Anmeldeprotokolle (beta/auditLogs/signIns, interaktiv und nicht interaktiv)";
    public int? MaxDays => LicenseUsageSettings.GraphMaxDays;

    public async Task<UsageRead> ReadUsersAsync(string appId, DateTimeOffset fromUtc, IProgress<UsageProgress>? progress, CancellationToken ct)
    {
        var covered = Clamp(fromUtc);
        var latest = new Dictionary<string, DateTimeOffset>(StringComparer.OrdinalIgnoreCase);
        var records = 0;
        await foreach (var e in SignInsAsync(appId, covered, "userId,createdDateTime", progress, ct).ConfigureAwait(false))
        {
            records++;
            if (Text(e, "userId") is { Length: > 0 } id && Time(e) is { } t && (!latest.TryGetValue(id, out var seen) || t > seen))
                latest[id] = t;
        }
        return new UsageRead(latest.Select(u => new UserSeen(u.Key, u.Value)).ToList(), records, covered);
    }

    public async Task<IReadOnlyList<NamedUser>> ReadNamesAsync(string appId, DateTimeOffset fromUtc, CancellationToken ct)
    {
        var latest = new Dictionary<string, NamedUser>(StringComparer.OrdinalIgnoreCase);
        await foreach (var e in SignInsAsync(appId, Clamp(fromUtc), "userId,userPrincipalName,createdDateTime", null, ct).ConfigureAwait(false))
        {
            if (Text(e, "userId") is { Length: > 0 } id && Time(e) is { } t && (!latest.TryGetValue(id, out var seen) || t > seen.LastSignInUtc))
                latest[id] = new NamedUser(Text(e, "userPrincipalName") ?? "(ohne UPN)", t);
        }
        return latest.Values.OrderBy(n => n.UserPrincipalName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    /// <summary>Unternehmensanwendung: „Zuweisung erforderlich“ und zugewiesene Benutzer und Gruppen.</summary>
    public async Task<AssignmentInfo?> ReadAssignmentsAsync(string appId, CancellationToken ct)
    {
        using var sp = await GetAsync($"{V1}servicePrincipals?$filter=appId eq '{AppGuid(appId)}'&$select=id,appRoleAssignmentRequired", ct).ConfigureAwait(false);
        var principal = sp.RootElement.GetProperty("value").EnumerateArray().FirstOrDefault();
        if (principal.ValueKind != JsonValueKind.Object) { return null; }
        int users = 0, groups = 0;
        string? url = $"{V1}servicePrincipals/{principal.GetProperty("id").GetString()}/appRoleAssignedTo?$select=principalType&$top=999";
        while (url is not null)
        {
            using var page = await GetAsync(url, ct).ConfigureAwait(false);
            foreach (var a in page.RootElement.GetProperty("value").EnumerateArray())
            {
                if (Text(a, "principalType") == "User") users++;
                else if (Text(a, "principalType") == "Group") groups++;
            }
            url = Text(page.RootElement, "@odata.nextLink");
        }
        return new AssignmentInfo(principal.TryGetProperty("appRoleAssignmentRequired", out var req) && req.ValueKind == JsonValueKind.True, users, groups);
    }

    /// <summary>Graph reicht 30 Tage zurück.</summary>
    private static DateTimeOffset Clamp(DateTimeOffset fromUtc)
    {
        var oldest = DateTimeOffset.UtcNow.AddDays(-LicenseUsageSettings.GraphMaxDays);
        return fromUtc < oldest ? oldest : fromUtc;
    }

    private async IAsyncEnumerable<JsonElement> SignInsAsync(string appId, DateTimeOffset fromUtc, string select,
        IProgress<UsageProgress>? progress, [System.Runtime.CompilerServices.EnumeratorCancellation] CancellationToken ct)
    {
        string? url = $"{Beta}auditLogs/signIns?$filter=appId eq '{AppGuid(appId)}' and createdDateTime ge "
            + fromUtc.UtcDateTime.ToString("yyyy-MM-ddTHH:mm:ssZ", CultureInfo.InvariantCulture)
            + " and status/errorCode eq 0 and (signInEventTypes/any(t: t eq 'interactiveUser') or signInEventTypes/any(t: t eq 'nonInteractiveUser'))"
            + $"&$select={select}&$top=1000";
        int page = 0, entries = 0;
        while (url is not null)
        {
            using var doc = await GetAsync(url, ct).ConfigureAwait(false);
            foreach (var e in doc.RootElement.GetProperty("value").EnumerateArray())
            {
                entries++;
                yield return e;
            }
            progress?.Report(new UsageProgress(++page, entries, $"Seite {page}: {entries.ToString("N0", CultureInfo.GetCultureInfo("de-DE"))} Anmeldungen gelesen"));
            url = Text(doc.RootElement, "@odata.nextLink");
        }
    }

    private async Task<JsonDocument> GetAsync(string url, CancellationToken ct)
    {
        using var http = Client();
        var token = await _tokens.GetTokenAsync(TokenAudience.Graph, ct).ConfigureAwait(false);
        var (status, body) = await SendAsync(http, () => new HttpRequestMessage(HttpMethod.Get, url), token, ct).ConfigureAwait(false);
        if (status == HttpStatusCode.OK) { return JsonDocument.Parse(body); }
        throw status switch
        {
            HttpStatusCode.Unauthorized => new LicenseUsageException(LicenseUsageErrorKind.Login, "Microsoft Graph hat die Anmeldung abgelehnt (401)."),
            HttpStatusCode.Forbidden when body.Contains("premium", StringComparison.OrdinalIgnoreCase) || body.Contains("B2C", StringComparison.Ordinal)
                => new LicenseUsageException(LicenseUsageErrorKind.NoPremiumLicense, LicenseUsageMessages.NoPremium),
            HttpStatusCode.Forbidden when _tokens.Mode.Contains("App-only", StringComparison.Ordinal)
                => new LicenseUsageException(LicenseUsageErrorKind.MissingConsent, LicenseUsageMessages.MissingConsent),
            HttpStatusCode.Forbidden => new LicenseUsageException(LicenseUsageErrorKind.MissingRole, LicenseUsageMessages.MissingRole),
            _ => new LicenseUsageException(LicenseUsageErrorKind.Other, $"Microsoft Graph antwortete mit HTTP {(int)status}."),
        };
    }

    private static string? Text(JsonElement e, string name) =>
        e.TryGetProperty(name, out var v) && v.ValueKind == JsonValueKind.String ? v.GetString() : null;

    private static DateTimeOffset? Time(JsonElement e) =>
        DateTimeOffset.TryParse(Text(e, "createdDateTime"), CultureInfo.InvariantCulture,
            DateTimeStyles.AdjustToUniversal | DateTimeStyles.AssumeUniversal, out var t) ? t : null;
}
