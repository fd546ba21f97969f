using LorvaLin.Drive.Core.Remote;
using LorvaLin.Drive.FileSystem;
using LorvaLin.Drive.FileSystem.Write;

namespace LorvaLin.Drive.Tests.FileSystem;

public class UploadQueueTests
{
    [Fact]
    public async Task A_write_lands_in_overlay_and_journal_and_is_uploaded_and_marked_synced()
    {
        await using var f = new DriveFixture();
        var ns = f.Mount();

        DriveFixture.Write(ns, @"\neu.txt", "Hallo");

        Assert.True(ns.Find(@"\neu.txt")!.Pending);
        Assert.Equal("neu.txt", Assert.Single(new JournalStore(f.Journal).Load("scope1")).Name);

        await f.Queue.RunOnceAsync(force: true);

        Assert.Equal("Hallo", f.Remote.Text("neu.txt"));
        var synced = ns.Find(@"\neu.txt")!;
        Assert.Equal((false, f.Remote.Named("neu.txt")!.ItemId), (synced.Pending, synced.RemoteId));
        Assert.Empty(new JournalStore(f.Journal).Load("scope1"));
        Assert.Equal(0, f.Queue.PendingTotal);
    }

    [Fact]
    public async Task An_office_lock_file_stays_on_the_machine_while_the_document_beside_it_is_uploaded()
    {
        await using var f = new DriveFixture();
        var ns = f.Mount();

        DriveFixture.Write(ns, @"\~$Angebot.docx", "Sperre");
        DriveFixture.Write(ns, @"\Angebot.docx", "Inhalt");
        await f.Queue.RunOnceAsync(force: true);

        Assert.Equal(["Angebot.docx"], f.Remote.Items.Values.Where(v => !v.Item.IsRoot).Select(v => v.Item.Name));
        Assert.Equal("Inhalt", f.Remote.Text("Angebot.docx"));
        Assert.NotNull(ns.Find(@"\~$Angebot.docx"));
        Assert.Equal(0, f.Queue.PendingTotal);
    }

    [Fact]
    public async Task A_new_version_is_uploaded_and_a_server_change_meanwhile_produces_the_conflict_copy()
    {
        await using var f = new DriveFixture();
        f.Remote.Add("a.txt", "alt");
        f.Remote.Add("b.txt", "alt");
        var changes = new List<TreeChange>();
        var ns = f.Mount(changes);

        DriveFixture.Write(ns, @"\a.txt", "lokal");
        DriveFixture.Write(ns, @"\b.txt", "lokal");
        var b = f.Remote.Named("b.txt")!;
        f.Remote.Put(b, "vom Server"u8.ToArray()); // gleichzeitig in SharePoint geändert
        await f.Queue.RunOnceAsync(force: true);

        Assert.Equal("lokal", f.Remote.Text("a.txt"));
        Assert.Equal("vom Server", f.Remote.Text("b.txt"));
        var copy = f.Remote.Items.Values.Select(v => v.Item.Name).Single(n => n.StartsWith("b (Konflikt Tester "));
        Assert.EndsWith(").txt", copy);
        Assert.Equal("lokal", f.Remote.Text(copy));
        Assert.Equal(0, f.Queue.PendingTotal);
        Assert.Contains(changes, c => c.Kind == TreeChangeKind.Added && c.Path == @"\" + copy);
        Assert.Contains(f.Notices.Recent(), n => n.Kind == NoticeKind.Conflict);
        Assert.Contains(f.Log.Events, e => e.Id == 1701);
    }

    [Fact]
    public async Task A_name_the_server_refuses_is_moved_to_the_backup_with_its_csv_line()
    {
        await using var f = new DriveFixture();
        f.Remote.Refuse = name => name == "abgelehnt.txt" ? new RemoteException(RemoteErrorKind.Unknown, "invalidRequest", 400) : null;
        // Aus einer älteren Fassung im Journal: ein Name, den SharePoint nicht annimmt (Punkt am Ende).
        var old = Path.Combine(f.Dir, "staging", "alt.dat");
        Directory.CreateDirectory(Path.GetDirectoryName(old)!);
        File.WriteAllText(old, "alt");
        new JournalStore(f.Journal).Upsert(f.Context, new OverlayNode { Key = "L:alt", ParentKey = FakeRemote.Root, Name = "punkt.", StagingFile = old, LocalPath = @"X:\punkt.", LastChangeUtc = DateTime.UtcNow });
        var ns = f.Mount();
        DriveFixture.Write(ns, @"\abgelehnt.txt", "Inhalt");

        await f.Queue.RunOnceAsync(force: true);

        Assert.Equal(0, f.Queue.PendingTotal);
        Assert.Null(ns.Find(@"\abgelehnt.txt"));
        // ein Sicherungsordner je Sekunde: die beiden Sicherungen können in zwei Ordnern liegen
        var csv = Directory.GetFiles(Path.Combine(f.Dir, "sicherung"), UploadQueue.ManifestFileName, SearchOption.AllDirectories)
            .SelectMany(File.ReadAllLines).Where(l => !l.StartsWith("Originalpfad;")).ToArray();
        Assert.Equal(2, csv.Length);
        Assert.Contains(csv, l => l.StartsWith("\"X:\\abgelehnt.txt\";") && l.Contains("abgelehnt (400)") && l.Contains(";6;"));
        Assert.Contains(csv, l => l.StartsWith("\"X:\\punkt.\";") && l.Contains("Name in SharePoint nicht zulässig"));
        Assert.Equal(2, new JournalStore(f.Journal).RecentBackups(5).Count);
        Assert.Null(f.Remote.Named("punkt."));
    }
}
