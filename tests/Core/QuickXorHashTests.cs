using System.Text;
using LorvaLin.Drive.Core.Remote;

namespace LorvaLin.Drive.Tests.Core;

public class QuickXorHashTests
{
    // "abc": 0x61 at bit 0, 0x62 at bit 11, 0x63 at bit 22 of the first cell (0x18C31061, little-endian),
    // the length 3 XORed into byte 12 of the 20-byte result.
    [Fact]
    public void Matches_the_known_value_from_bytes_stream_and_file()
    {
        const string expected = "YRDDGAAAAAAAAAAAAwAAAAAAAAA=";
        var data = Encoding.ASCII.GetBytes("abc");
        var file = Path.GetTempFileName();
        try
        {
            File.WriteAllBytes(file, data);
            Assert.Equal(expected, QuickXorHash.Of(data));
            Assert.Equal(expected, QuickXorHash.OfStream(new MemoryStream(data)));
            Assert.Equal(expected, QuickXorHash.OfFile(file));
        }
        finally { File.Delete(file); }
    }
}
