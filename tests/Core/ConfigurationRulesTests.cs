using LorvaLin.Drive.Core.Configuration;

namespace LorvaLin.Drive.Tests.Core;

public class ConfigurationRulesTests
{
    private static DriveMapping Library(string letter, int slot) =>
        new() { Letter = letter, Slot = slot, Url = "https://contoso.sharepoint.com/sites/P/Dokumente", DisplayName = "Projekt" };

    private static ListSourceSettings List(string letter, int slot) =>
        new() { Letter = letter, Slot = slot, SiteUrl = "https://contoso.sharepoint.com/sites/A", List = "Aufgaben", PersonField = "Bearbeiter", UrlField = "URL" };

    [Fact]
    public void Plan_orders_drives_and_gives_later_owners_of_a_letter_the_reason()
    {
        var config = new AgentConfiguration(new MachineSettings(), [Library("T", 1)],
            new TeamsSettings { Enabled = true, Letter = "T" }, [])
        {
            OneDrive = new OneDriveSettings { Enabled = true, Letter = "O" },
            SiteSearch = new SiteSearchSettings { Enabled = true, Letter = "L" },
            Lists = [List("O", 1), List("L", 2), List("M", 3), List("M", 4)],
        };

        var plan = DriveLetterRules.Plan(config);

        Assert.Equal(["Bibliothek", "Teams-Automatik", "OneDrive", "Website-Suche", "SharePoint-Liste", "SharePoint-Liste", "SharePoint-Liste", "SharePoint-Liste"],
            plan.Select(p => p.Kind));
        Assert.Null(plan[0].BlockedReason);
        Assert.Contains("Die manuelle Zuordnung hat Vorrang", plan[1].BlockedReason);
        Assert.Null(plan[2].BlockedReason);
        Assert.Null(plan[3].BlockedReason);
        Assert.Contains("Das OneDrive-Laufwerk hat Vorrang", plan[4].BlockedReason);
        Assert.Contains("Die Website-Suche hat Vorrang", plan[5].BlockedReason);
        Assert.Null(plan[6].BlockedReason);
        Assert.Contains("(Platz 3)", plan[7].BlockedReason);
    }

    [Fact]
    public void CamlFilter_builds_the_paged_view_with_person_extra_and_cursor()
    {
        var xml = CamlFilter.BuildViewXml("Bearbeiter", multiValue: true,
            "<Where><Eq><FieldRef Name='Status'/><Value Type='Text'>Offen</Value></Eq></Where>", ["Title", "URL", "Title"], afterId: 500);

        Assert.Equal("<View Scope='Recursive'><Query><Where><And><And>"
            + "<Includes><FieldRef Name='Bearbeiter' LookupId='TRUE'/><Value Type='Integer'><UserID Type='Integer'/></Value></Includes>"
            + "<Eq><FieldRef Name=\"Status\" /><Value Type=\"Text\">Offen</Value></Eq></And>"
            + "<Gt><FieldRef Name='ID'/><Value Type='Counter'>500</Value></Gt></And></Where>"
            + "<OrderBy><FieldRef Name='ID'/></OrderBy></Query><ViewFields><FieldRef Name='Title'/><FieldRef Name='URL'/></ViewFields>"
            + "<RowLimit Paged='TRUE'>500</RowLimit></View>", xml);
        Assert.Null(CamlFilter.Validate("<Where><Or><IsNull><FieldRef Name='A'/></IsNull><Eq><FieldRef Name='B'/><Value Type='Text'>x</Value></Eq></Or></Where>"));
    }

    [Theory]
    [InlineData("<Eq/><Neq/>", "2 Bedingungen auf oberster Ebene")]
    [InlineData("<And><Eq/></And>", "<And> braucht genau zwei Bedingungen")]
    [InlineData("<Or><Eq/><Script/></Or>", "<Script> ist kein CAML-Vergleichsoperator")]
    [InlineData("<Eq><FieldRef", "kein gültiges XML")]
    [InlineData("<Eq/> Text", "Text außerhalb der Bedingung")]
    public void CamlFilter_rejects_bad_extra_fragments(string caml, string reason) =>
        Assert.StartsWith(reason, CamlFilter.Validate(caml));

    [Fact]
    public void LoginMethod_is_browser_on_shared_hosts_and_wam_with_fallback_when_automatic()
    {
        Assert.Equal(LoginMethod.WamMitRueckfall, LoginMethodRules.Effective(LoginMethod.Automatisch, sharedHost: false));
        Assert.Equal(LoginMethod.NurWam, LoginMethodRules.Effective(LoginMethod.NurWam, sharedHost: false));
        Assert.Equal(LoginMethod.NurBrowser, LoginMethodRules.Effective(LoginMethod.NurWam, sharedHost: true));
        Assert.EndsWith("ignoriert: Nur Browser", LoginMethodRules.EffectiveText(LoginMethod.WamMitRueckfall, sharedHost: true));
        Assert.True(LoginMethodRules.IsSharedHostOs("Server Core", null));
        Assert.True(LoginMethodRules.IsSharedHostOs("Client", "ServerRdsh"));
        Assert.False(LoginMethodRules.IsSharedHostOs("Client", "Enterprise"));
        Assert.True(LoginMethodRules.IsMultiUser(false, interactiveSessions: 2));
    }

    [Fact]
    public void AadJoin_flags_workplace_join_on_shared_hosts_and_failed_hybrid_join()
    {
        var workplace = new AadJoinState(AadJoinType.Workplace, "tenant", DomainJoined: true, HybridConfigured: true);
        Assert.True(AadJoinRules.WorkplaceJoinOnSharedHost(workplace, sharedHost: true));
        Assert.False(AadJoinRules.WorkplaceJoinOnSharedHost(workplace, sharedHost: false));
        Assert.True(AadJoinRules.HybridJoinFailed(workplace));
        Assert.False(AadJoinRules.HybridJoinFailed(workplace with { Type = AadJoinType.Device }));
        Assert.False(AadJoinRules.HybridJoinFailed(workplace with { HybridConfigured = false }));
    }
}
