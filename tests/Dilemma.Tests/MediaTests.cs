/*
 * Feeds MjpegAviMuxer.Write three JPEG frames and two audio chunks, then walks the file's bytes.
 * It checks the RIFF size, checks the AVI main and stream headers against the counts passed in,
 * and checks that the movi chunks and idx1 entries follow the event order.
 */
using System.Text;
using DilemmaDesktop.Media;
using Xunit;

namespace Dilemma.Tests;

public sealed class MediaTests : IDisposable
{
    private readonly string _path = Path.Combine(Path.GetTempPath(), "dilemma-clip-" + Guid.NewGuid().ToString("N") + ".avi");

    [Fact]
    public void MjpegAviMuxer_WritesHeadersFromTheCountsAndChunksInEventOrder()
    {
        byte[][] payloads = [[0xFF, 0xD8, 1, 0xFF, 0xD9], new byte[8], [0xFF, 0xD8, 2, 2, 0xFF, 0xD9], [0xFF, 0xD8, 3, 0xFF, 0xD9], new byte[4]];
        byte[] kinds = [1, 2, 1, 1, 2];
        var events = kinds.Select((kind, i) => (kind, (Func<byte[]>)(() => payloads[i])));

        MjpegAviMuxer.Write(_path, 640, 360, 30, 2, 48000, 3, 12, events);

        byte[] file = File.ReadAllBytes(_path);
        string Code(int at) => Encoding.ASCII.GetString(file, at, 4);
        int Int(int at) => BitConverter.ToInt32(file, at);
        // Returns the first offset of a four-letter code, or -1; first hits are what the header
        // checks need.
        int Find(string code, int from = 0)
        {
            for (int i = from; i + 4 <= file.Length; i++)
                if (Code(i) == code) return i;
            return -1;
        }

        Assert.Equal("RIFF", Code(0));
        Assert.Equal(file.Length - 8, Int(4));
        Assert.Equal("AVI ", Code(8));
        int avih = Find("avih") + 8;
        // Microseconds per frame: 1,000,000 / 30 = 33,333.
        Assert.Equal(1_000_000 / 30, Int(avih));
        Assert.Equal(3, Int(avih + 16));
        Assert.Equal(2, Int(avih + 24));
        Assert.Equal((640, 360), (Int(avih + 32), Int(avih + 36)));
        int videoHeader = Find("vids");
        Assert.Equal("MJPG", Code(videoHeader + 4));
        Assert.Equal((1, 30, 3), (Int(videoHeader + 20), Int(videoHeader + 24), Int(videoHeader + 32)));
        int audioHeader = Find("auds");
        // The audio stream length is the 12 audio bytes counted in 4-byte blocks, which gives 3.
        Assert.Equal(12 / 4, Int(audioHeader + 32));

        int movi = Find("movi");
        int position = movi + 4;
        var index = Find("idx1");
        for (int i = 0; i < kinds.Length; i++)
        {
            Assert.Equal(kinds[i] == 1 ? "00dc" : "01wb", Code(position));
            Assert.Equal(payloads[i], file.AsSpan(position + 8, Int(position + 4)).ToArray());
            // The idx1 entry gives the chunk's offset from the 'movi' code.
            Assert.Equal(position - movi, Int(index + 8 + i * 16 + 8));
            // Chunks are padded to an even length, so a 5-byte frame takes 8 + 5 + 1 = 14 bytes.
            position += 8 + payloads[i].Length + (payloads[i].Length & 1);
        }
        // idx1 follows straight after the last movi chunk.
        Assert.Equal(index, position);
        Assert.Equal(kinds.Length * 16, Int(index + 4));
    }

    public void Dispose() => File.Delete(_path);
}
