using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Logging;
using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;

namespace LorvaLin.Drive.Tests.FileSystem;

/// <summary>Collection drives: the folder list from the source, applied by CollectionSession.RefreshAsync.</summary>
public class CollectionSessionTests
{
    private static IEnumerable<string> Folders(CollectionSession s) => s.Layout.Folders.Select(x => x.FolderName).Order(StringComparer.Ordinal);

    [Fact]
    public async Task Teams_drive_shows_a_folder_per_team_with_its_private_channels_filtered_and_archived_teams_apart()
    {
        await using var f = new DriveFixture();
        f.Remote.Teams = [new("g1", "Vertrieb", false), new("g2", "Archiv", true), new("g3", "Betriebsfest", false)];
        f.Remote.Channels["g1"] = [new("c0", "Allgemein", ChannelKind.Standard, false), new("c1", "Angebote", ChannelKind.Private, false)];
        await using var teams = new TeamsSession(new TeamsSettings { ExcludePattern = "fest" }, f.Services());

        var outcome = await teams.RefreshAsync(Guid.NewGuid(), default);

        Assert.True(outcome.Success);
        Assert.Equal(["Archiv", "Vertrieb"], Folders(teams));
        Assert.Equal("Angebote (privat)", Assert.Single(teams.Layout.Get("Vertrieb")!.SubFolders).FolderName);
        Assert.NotNull(teams.Layout.Get("Archiv")!.ReadOnlyReason);
        Assert.Equal(TeamEntryState.Filtered, teams.Overview.Single(o => o.TeamName == "Betriebsfest").State);
    }

    [Fact]
    public async Task Refresh_marks_before_it_removes_brakes_when_more_than_half_would_vanish_and_ignores_an_empty_answer()
    {
        await using var f = new DriveFixture();
        RemoteTeam[] all = [new("g1", "A", false), new("g2", "B", false), new("g3", "C", false), new("g4", "D", false), new("g5", "E", false)];
        f.Remote.Teams = [.. all];
        await using var teams = new TeamsSession(new TeamsSettings(), f.Services());
        await teams.RefreshAsync(Guid.NewGuid(), default);

        f.Remote.Teams = [.. all[..4]];
        Assert.Equal(["E"], (await teams.RefreshAsync(Guid.NewGuid(), default)).Marked);
        Assert.Contains("E", Folders(teams));
        Assert.Equal(["E"], (await teams.RefreshAsync(Guid.NewGuid(), default)).Removed);
        Assert.Equal(["A", "B", "C", "D"], Folders(teams));

        f.Remote.Teams = [all[0]];
        await teams.RefreshAsync(Guid.NewGuid(), default);
        var braked = await teams.RefreshAsync(Guid.NewGuid(), default);
        Assert.Equal((3, 0), (braked.BlockedByBrake.Count, braked.Removed.Count));
        Assert.Equal(["A", "B", "C", "D"], Folders(teams));
        Assert.Contains(OperationsEvent.MappingRemovalBlocked, f.Log.Operations);

        f.Remote.Teams = [];
        var empty = await teams.RefreshAsync(Guid.NewGuid(), default);
        Assert.Equal((false, 0), (empty.Success, empty.Marked.Count));
        Assert.Equal(4, Folders(teams).Count());
    }

    [Fact]
    public async Task Site_search_drive_shows_member_sites_of_the_chosen_types_and_counts_what_it_hides()
    {
        await using var f = new DriveFixture();
        const string Sites = "https://contoso.sharepoint.com/sites/";
        f.Remote.Sites =
        [
            new("s1", "Projekte", Sites + "projekte", "STS#3", null, SiteTypes.Team),
            new("s2", "Einkauf", Sites + "einkauf", "STS#3", null, SiteTypes.Team),
            new("s3", "Vertrieb", Sites + "vertrieb", "GROUP#0", "grp3", SiteTypes.Team),
            new("s4", "Intranet", Sites + "intranet", "SITEPAGEPUBLISHING#0", null, SiteTypes.Communication),
            new("s5", "Personal", Sites + "personal", "STS#3", null, SiteTypes.Team),
        ];
        await using var sites = new SiteSearchSession(new SiteSearchSettings(), f.Services());

        await sites.RefreshAsync(Guid.NewGuid(), default);

        Assert.Equal(["Einkauf", "Personal", "Projekte"], Folders(sites));
        Assert.Equal((5, 3, 2), sites.Counts);
        Assert.Equal(1, sites.HiddenWithoutMembership);
    }

    [Fact]
    public async Task List_drive_shows_a_folder_per_entry_named_apart_by_url_and_lists_entries_without_a_usable_url()
    {
        await using var f = new DriveFixture();
        f.Remote.ListItems =
        [
            new(1, "Beispielbau AG", "https://contoso.sharepoint.com/sites/kunde1"),
            new(2, "Beispielbau AG", "https://contoso.sharepoint.com/sites/kunde2"),
            new(3, "Muster KG", "https://example.com/akte"),
            new(4, "Erika Muster", null),
        ];
        await using var list = new ListSession(new ListSourceSettings
        {
            Letter = "L", SiteUrl = "https://contoso.sharepoint.com/sites/kunden", List = "Kundenakten", PersonField = "Betreuer", UrlField = "Akte",
        }, f.Services());

        await list.RefreshAsync(Guid.NewGuid(), default);

        Assert.Equal(["Beispielbau AG (kunde1)", "Beispielbau AG (kunde2)"], Folders(list));
        Assert.Equal(["URL-Feld „Akte“ ist leer", "„https://example.com/akte“ ist keine SharePoint-Online-URL"],
            list.Overview.Where(o => o.State == TeamEntryState.Error).Select(o => o.Reason!).Order(StringComparer.Ordinal));
    }
}
