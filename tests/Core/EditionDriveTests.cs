using LorvaLin.Drive.Core.Licensing;

namespace LorvaLin.Drive.Tests.Core;

public class EditionDriveTests
{
    private static readonly DateTimeOffset Now = new(2026, 6, 1, 12, 0, 0, TimeSpan.Zero);

    private static LicenseState State(LicenseEdition edition) =>
        new(LicenseStatus.Valid, new LicenseSubject("tenant", "user"), [], null, "") { Edition = edition };

    private static EditionDrive Library(int slot, bool readOnly = false) =>
        new($"Zuordnung|{slot}|X{slot}", "X", "Bibliothek " + slot, "Bibliothek", Central: false, readOnly);

    [Fact]
    public void Express_keeps_three_chosen_drives_writable_and_the_rest_readable_only_if_used_before()
    {
        var drives = new[] { Library(1), Library(2, readOnly: true), Library(3), Library(4), Library(5),
            new EditionDrive("Teams|T", "T", "Teams", "Teams-Automatik", false, false) };
        var usedBefore = new HashSet<string> { drives[2].Identity };

        var plan = EditionDrives.Plan(drives, State(LicenseEdition.Express), Now, sharedHostOs: false, usedBefore,
            writableChoice: [drives[4].Identity]);

        Assert.Equal([true, true, false, false, true, false], plan.Select(p => p.Counted));
        Assert.Equal([true, false, false, false, true, false], plan.Select(p => p.Writable));
        Assert.Equal((EditionMount.ReadOnly, EditionDriveReason.Count), (plan[2].Mount, plan[2].Reason));
        Assert.Equal((EditionMount.NotMounted, EditionDriveReason.Count), (plan[3].Mount, plan[3].Reason));
        Assert.Equal((EditionMount.NotMounted, EditionDriveReason.Automatic), (plan[5].Mount, plan[5].Reason));
        Assert.Equal("3 von 3 Laufwerken belegt", EditionDrives.Summary(plan));
    }

    [Fact]
    public void Full_edition_keeps_every_drive_but_a_blocked_one_neither_writable_nor_counted()
    {
        var drives = new[] { Library(1), Library(2), Library(3), Library(4), Library(5) with { Blocked = true } };

        var plan = EditionDrives.Plan(drives, State(LicenseEdition.Full), Now, sharedHostOs: true, new HashSet<string>(), []);

        Assert.Equal([true, true, true, true, false], plan.Select(p => p.Writable));
        Assert.Equal([true, true, true, true, false], plan.Select(p => p.Counted));
    }
}
