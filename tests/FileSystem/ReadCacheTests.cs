using System.Text;
using LorvaLin.Drive.FileSystem;

namespace LorvaLin.Drive.Tests.FileSystem;

public class ReadCacheTests
{
    private static DownloadRequest Request(LorvaLin.Drive.Core.Remote.RemoteItem item) =>
        new(FakeRemote.Drive, item.ItemId, item.ETag, item.Size, "X", "https://contoso/Dokumente", @"X:\" + item.Name);

    private static string ReadAll(CachedFile file)
    {
        var buffer = new byte[file.Size];
        file.Read(0, buffer);
        return Encoding.UTF8.GetString(buffer);
    }

    [Fact]
    public async Task Downloaded_once_then_read_from_the_cache_and_evicted_past_the_budget()
    {
        await using var f = new DriveFixture(quotaMB: 1);
        var big = new string('a', 600 * 1024);
        var first = f.Remote.Add("eins.txt", big);
        var second = f.Remote.Add("zwei.txt", big.Replace('a', 'b'));

        using (var file = await f.Cache.OpenAsync(Request(first), default)) Assert.Equal(big, ReadAll(file));
        using (var file = await f.Cache.OpenAsync(Request(first), default)) Assert.Equal(big, ReadAll(file));
        Assert.Equal(1, f.Remote.Downloads);

        // zwei Dateien zu je 600 KB überschreiten 1 MB: die zuletzt weniger benutzte wird verdrängt
        (await f.Cache.OpenAsync(Request(second), default)).Dispose();
        await f.Cache.EnforceLimitsAsync(default);
        Assert.False(File.Exists(Path.Combine(f.Cache.CacheDirectory, ReadCache.FileNameFor(FakeRemote.Drive, first.ItemId, first.ETag!))));
        Assert.True(File.Exists(Path.Combine(f.Cache.CacheDirectory, ReadCache.FileNameFor(FakeRemote.Drive, second.ItemId, second.ETag!))));
        (await f.Cache.OpenAsync(Request(first), default)).Dispose();
        Assert.Equal(3, f.Remote.Downloads);
    }

    [Fact]
    public async Task An_open_file_is_not_evicted()
    {
        await using var f = new DriveFixture();
        var item = f.Remote.Add("offen.txt", "Inhalt");
        using var file = await f.Cache.OpenAsync(Request(item), default);
        f.Cache.UpdateLimits(0, 30);
        await f.Cache.EnforceLimitsAsync(default);
        Assert.Equal("Inhalt", ReadAll(file));
        Assert.True(File.Exists(file.Path));
    }

    [Fact]
    public async Task Large_files_stream_by_range_then_land_in_the_cache_and_fall_back_to_full_download_without_ranges()
    {
        await using var f = new DriveFixture();
        f.Cache.StreamingThresholdBytes = 10;
        f.Cache.StreamingChunkBytes = 4;
        var item = f.Remote.Add("gross.bin", "0123456789abcdefghij");

        using (var file = await f.Cache.OpenAsync(Request(item), default, streaming: true))
        {
            var buffer = new byte[3];
            if (file.NeedsRange(9, 3)) await file.EnsureRangeAsync(9, 3);
            file.Read(9, buffer);
            Assert.Equal("9ab", Encoding.UTF8.GetString(buffer));
            await file.WhenCompleteAsync();
            Assert.True(file.IsComplete);
        }
        Assert.Equal(0, f.Remote.Downloads);
        using (var cached = await f.Cache.OpenAsync(Request(item), default, streaming: true)) Assert.True(cached.IsComplete);

        f.Remote.NoRanges = true;
        var other = f.Remote.Add("anders.bin", "abcdefghijklmnopqrst");
        using (var failing = await f.Cache.OpenAsync(Request(other), default, streaming: true))
        {
            await Assert.ThrowsAsync<NotSupportedException>(() => failing.EnsureRangeAsync(0, 4));
            Assert.True(failing.IsFailed);
        }
        using var full = await f.Cache.OpenAsync(Request(other), default, streaming: true);
        Assert.True(full.IsComplete);
        Assert.Equal("abcdefghijklmnopqrst", ReadAll(full));
        Assert.Equal(1, f.Remote.Downloads);
    }
}
