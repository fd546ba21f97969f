using System.Net;
using LorvaLin.Drive.Config.Services;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.SharePoint;
using LorvaLin.Drive.Tests.FileSystem;
using LorvaLin.Drive.Tests.Transfer;

namespace LorvaLin.Drive.Tests.Config;

/// <summary>Checks against Microsoft 365 from the configuration app, over a fake Graph or a fake remote.</summary>
public class RemoteChecksTests
{
    private const string Sp = "https://contoso.sharepoint.com";

    [Fact]
    public async Task Drive_url_check_names_site_library_folder_versioning_and_write_rights()
    {
        var rest = true;
        var graph = new FakeGraph((req, _) => (req.Method + " " + Uri.UnescapeDataString(req.RequestUri!.AbsoluteUri).Replace("https://graph.microsoft.com/v1.0/", "")) switch
        {
            "GET sites/contoso.sharepoint.com:/sites/Team?$select=id,webUrl" => Json($$"""{"id":"s1","webUrl":"{{Sp}}/sites/Team"}"""),
            "GET sites/s1/drives?$select=id,name,webUrl,driveType" => Json($$"""{"value":[{"id":"d1","name":"Dokumente","webUrl":"{{Sp}}/sites/Team/Freigegebene%20Dokumente"}]}"""),
            "GET drives/d1/root:/Ordner A/2026?$select=id,webUrl,folder" => Json($$$"""{"id":"f1","webUrl":"{{{Sp}}}/sites/Team/Freigegebene%20Dokumente/Ordner%20A/2026","folder":{}}"""),
            "GET drives/d1/root?$select=id,webUrl,folder" => Json($$$"""{"id":"r1","webUrl":"{{{Sp}}}/sites/Team/Freigegebene%20Dokumente","folder":{}}"""),
            "GET drives/d1/list?$select=id" => Json("""{"id":"l1"}"""),
            $"GET {Sp}/sites/Team/_api/web/lists(guid'l1')?$select=EnableVersioning,MajorVersionLimit" when rest => Json("""{"EnableVersioning":true,"MajorVersionLimit":500}"""),
            $"GET {Sp}/sites/Team/_api/web/lists(guid'l1')/EffectiveBasePermissions" when rest => Json("""{"High":"0","Low":"6"}"""),
            _ => Json("""{"error":{"code":"accessDenied","message":"kein Zugriff"}}""", HttpStatusCode.Forbidden),
        });
        var checks = new RemoteChecks(new GraphDriveService(graph));

        var folder = await checks.CheckUrlAsync($"{Sp}/sites/Team/Freigegebene%20Dokumente/Ordner%20A/2026");
        Assert.Equal(($"{Sp}/sites/Team", "Dokumente", "Ordner A/2026", "d1"), (folder.SiteUrl, folder.Library, folder.Folder, folder.DriveId));
        Assert.Equal(("eingeschaltet (höchstens 500 Hauptversionen)", "ja"), (folder.Versioning, folder.Write));

        // no SharePoint REST access: the library still resolves, the two checks stay open
        rest = false;
        var library = await checks.CheckUrlAsync($"{Sp}/sites/Team/Freigegebene%20Dokumente/Forms/AllItems.aspx");
        Assert.Equal(("(Stammordner)", "unbekannt"), (library.Folder, library.Write));
        Assert.StartsWith("unbekannt (", library.Versioning);
    }

    [Fact]
    public async Task Previews_run_without_mounting_hide_archived_teams_on_request_and_count_the_sites_found_hidden_and_shown()
    {
        var remote = new FakeRemote
        {
            Teams = [new("g1", "Vertrieb", false), new("g2", "Archiv", true)],
            Sites =
            [
                new("s1", "Projekte", Sp + "/sites/projekte", "STS#3", null, SiteTypes.Team),
                new("s2", "Vertrieb", Sp + "/sites/vertrieb", "GROUP#0", "grp3", SiteTypes.Team),
                new("s3", "Intranet", Sp + "/sites/intranet", "SITEPAGEPUBLISHING#0", null, SiteTypes.Communication),
            ],
        };
        var checks = new RemoteChecks(remote);

        var teams = await checks.PreviewTeamsAsync(new TeamsSettings { ShowArchived = false });
        Assert.Equal([("Archiv", TeamEntryState.HiddenArchived), ("Vertrieb", TeamEntryState.Shown)], teams.Select(t => (t.TeamName, t.State)));

        var sites = await checks.PreviewSitesAsync(new SiteSearchSettings(), default);
        Assert.Equal((3, 2, 1, 1), (sites.Found, sites.Hidden, sites.Shown, sites.HiddenWithoutMembership));
    }

    private static HttpResponseMessage Json(string json, HttpStatusCode status = HttpStatusCode.OK) => FakeGraph.Json(status, json);
}
