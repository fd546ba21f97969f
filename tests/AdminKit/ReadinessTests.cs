using LorvaLin.Drive.AdminKit;
using LorvaLin.Drive.Core.Configuration;
using LorvaLin.Drive.Core.Licensing;
using LorvaLin.Drive.Core.Storage;
using Microsoft.Win32;

namespace LorvaLin.Drive.Tests.AdminKit;

public sealed class ReadinessTests
{
    /// <summary>Terminalserver mit FSLogix, wie ihn der Administrator vorfindet.</summary>
    private sealed class Host : IReadinessEnvironment
    {
        public LicenseState? Licence { get; init; }
        public LicenseUsageSnapshot? Usage { get; init; }
        public AadJoinType Join { get; init; }
        public Dictionary<string, object> Values { get; } = new() { [@"SOFTWARE\FSLogix\Profiles|Enabled"] = 1 };

        public bool IsServer => true;
        public bool IsSessionHost => true;
        public object? Value(RegistryHive hive, string key, string name) => Values.GetValueOrDefault(key + "|" + name);
        public IReadOnlyList<string> ValueNames(RegistryHive hive, string key) => [];
        public IReadOnlyList<string> SubKeys(RegistryHive hive, string key) => [];
        public bool FileExists(string path) => false;
        public (long Free, long Total)? Volume(string path) => (400L << 30, 500L << 30);
        public bool IsNetworkPath(string path) => false;
        public StorageReport Storage() => new("C:\\Users\\emuster\\AppData\\Local", false, true, true, 30L << 30, 32L << 30, false, null, ProfileKind.Normal, true);
        public int InteractiveSessions => 12;
        public AadJoinState AadJoin() => new(Join, null, true, false);
        public AgentConfiguration Configuration() => new(new MachineSettings { CacheRoot = "D:\\LorvaLinCache", ClientId = "c", TenantId = "t" }, [], new TeamsSettings(), []);
        public LicenseState? License() => Licence;
        public LicenseUsageSnapshot? LicenseUsage() => Usage;
        public CacheRootResult? CacheRoot(string configured) => new(configured, configured, CacheRootProblem.None, null);
    }

    private static ReportItem Item(Report r, string title) => r.Sections.SelectMany(s => s.Items).First(i => i.Title == title);

    [Fact]
    public void Session_host_report_shows_lights_and_texts_and_exit_code()
    {
        var env = new Host
        {
            Join = AadJoinType.Workplace,
            Licence = new LicenseState(LicenseStatus.Grace, null!, [], null, "Schonfrist läuft.") { Seats = 40 },
            Usage = new LicenseUsageSnapshot(DateTime.UtcNow.AddDays(-2), 41, 40, 30, "Microsoft Graph"),
        };

        var report = ReadinessCheck.Run(env, new ReadinessOptions { HostPersistent = true });

        Assert.Contains(report.Sections, s => s.Heading == "Terminalserver und FSLogix");
        Assert.Equal(Light.Red, Item(report, "BlockAADWorkplaceJoin").Light);
        Assert.Contains("WorkplaceJoined : YES", Item(report, "Arbeitsplatzregistrierung (Benutzer, der den Check ausführt)").Detail);
        var login = Item(report, "Anmeldemethode auf dem Mehrbenutzer-Host");
        Assert.Equal(Light.Green, login.Light);
        Assert.EndsWith("– wirksam: Nur Browser.", login.Detail);
        Assert.Equal(Light.Yellow, Item(report, "Benutzerlizenz").Light);
        Assert.StartsWith("Mehr Benutzer als lizenziert: 41 Benutzer in 30 Tagen, lizenziert 40", Item(report, "Lizenznutzung (Named User)").Detail);
        Assert.Equal((Light.Red, 3), (report.Overall, report.ExitCode));
        Assert.Contains("**Ergebnis: ROT**", report.ToMarkdown());
    }

    [Theory]
    [InlineData(LicenseStatus.Pilot, null, Light.Green)]
    [InlineData(LicenseStatus.Expired, 5, Light.Yellow)]
    [InlineData(LicenseStatus.Expired, null, Light.Info)]
    [InlineData(LicenseStatus.Invalid, null, Light.Red)]
    public void Licence_light_follows_the_state(LicenseStatus status, int? daysLeft, Light expected)
    {
        var env = new Host { Licence = new LicenseState(status, null!, [], null, "Meldung.") { DaysLeft = daysLeft } };
        env.Values[@"SOFTWARE\Policies\Microsoft\Windows\WorkplaceJoin|BlockAADWorkplaceJoin"] = 1;

        var item = Item(ReadinessCheck.Run(env, new ReadinessOptions()), "Benutzerlizenz");

        Assert.Equal(expected, item.Light);
        Assert.Equal(status == LicenseStatus.Invalid, item.Detail.StartsWith("Nur lesen:", StringComparison.Ordinal));
    }
}
