using LorvaLin.Drive.Licensing;

namespace LorvaLin.Drive.Tests.Licensing;

public class NamedUserUsageTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    [Fact]
    public void CsvExportCountsEachSignedInUserOnce()
    {
        const string csv = """
            Datum (UTC);Benutzer-ID;Anwendungs-ID;Ressourcenmandanten-ID;Status
            30.05.2026 08:00:00;u1;app;t1;Erfolg
            31.05.2026 08:00:00;U1;app;t1;Erfolg
            31.05.2026 09:00:00;u2;app;t1;Erfolg
            31.05.2026 10:00:00;u3;app;t1;Fehler
            31.05.2026 11:00:00;u4;andere;t1;Erfolg
            01.03.2026 11:00:00;u5;app;t1;Erfolg
            """;

        var usage = NamedUserUsage.Count(NamedUserUsage.ParseCsv(csv), "app", null, seats: 1, Now);

        Assert.Equal(2, usage.DistinctUsers);
        Assert.Equal((6, 3), (usage.RecordsRead, usage.RecordsCounted));
        Assert.True(usage.Exceeded);
    }

    [Fact]
    public void GraphJsonCountsOnlySuccessfulSignInsOfTheTenants()
    {
        const string json = """
            {"value":[
              {"createdDateTime":"2026-05-31T08:00:00Z","userId":"u1","appId":"app","resourceTenantId":"t1","status":{"errorCode":0}},
              {"createdDateTime":"2026-05-31T08:00:00Z","userId":"u2","appId":"app","resourceTenantId":"t2","status":{"errorCode":0}},
              {"createdDateTime":"2026-05-31T08:00:00Z","userId":"u3","appId":"app","resourceTenantId":"t1","status":{"errorCode":50126}}
            ]}
            """;

        var usage = NamedUserUsage.Count(NamedUserUsage.ParseJson(json), "app", ["t1"], seats: 5, Now);

        Assert.Equal(1, usage.DistinctUsers);
        Assert.False(usage.Exceeded);
    }
}
