using System.IO;
using System.Text;

namespace DilemmaDesktop.Media;

/// <summary>
/// Writes the clip's intermediate AVI: stream 0 is MJPEG video (kind 1 events, one JPEG each),
/// stream 1 is 16-bit PCM audio (kind 2 events) when audioBytes is above zero. Chunks go into
/// 'movi' in the order given, followed by an 'idx1' index.
/// </summary>
internal static class MjpegAviMuxer
{
    private const int KeyFrame = 0x10;

    internal static void Write(string path, int width, int height, int fps, int channels, int sampleRate, int frames, int audioBytes, IEnumerable<(byte Kind, Func<byte[]> Payload)> events)
    {
        bool hasAudio = audioBytes > 0;
        int blockAlign = channels * 2;
        using var file = new FileStream(path, FileMode.Create, FileAccess.ReadWrite, FileShare.None);
        using var writer = new BinaryWriter(file);

        FourCc(writer, "RIFF");
        writer.Write(0);
        FourCc(writer, "AVI ");
        long hdrl = BeginList(writer, "hdrl");
        FourCc(writer, "avih");
        writer.Write(56);
        writer.Write(1_000_000 / fps);
        writer.Write(0);
        writer.Write(0);
        writer.Write(KeyFrame); // AVIF_HASINDEX
        writer.Write(frames);
        writer.Write(0);
        writer.Write(hasAudio ? 2 : 1);
        writer.Write(0);
        writer.Write(width);
        writer.Write(height);
        writer.Write(new byte[16]);

        long videoList = BeginList(writer, "strl");
        StreamHeader(writer, "vids", "MJPG", 1, fps, frames, 0, width, height);
        FourCc(writer, "strf");
        writer.Write(40);
        writer.Write(40);
        writer.Write(width);
        writer.Write(height);
        writer.Write((short)1);
        writer.Write((short)24);
        FourCc(writer, "MJPG");
        writer.Write(width * height * 3);
        writer.Write(new byte[16]);
        EndList(writer, videoList);

        if (hasAudio)
        {
            long audioList = BeginList(writer, "strl");
            StreamHeader(writer, "auds", "\0\0\0\0", blockAlign, sampleRate * blockAlign, audioBytes / blockAlign, blockAlign, 0, 0);
            FourCc(writer, "strf");
            writer.Write(18);
            writer.Write((short)1); // WAVE_FORMAT_PCM
            writer.Write((short)channels);
            writer.Write(sampleRate);
            writer.Write(sampleRate * blockAlign);
            writer.Write((short)blockAlign);
            writer.Write((short)16);
            writer.Write((short)0);
            EndList(writer, audioList);
        }
        EndList(writer, hdrl);

        long movi = BeginList(writer, "movi");
        // idx1 offsets count from the 'movi' type code, just after the list's size.
        long moviStart = movi + 4;
        var index = new List<(string Id, int Offset, int Size)>();
        foreach (var (kind, payload) in events)
        {
            byte[] data = payload();
            string id = kind == 1 ? "00dc" : "01wb";
            index.Add((id, (int)(file.Position - moviStart), data.Length));
            FourCc(writer, id);
            writer.Write(data.Length);
            writer.Write(data);
            if ((data.Length & 1) != 0)
                writer.Write((byte)0);
        }
        EndList(writer, movi);

        FourCc(writer, "idx1");
        writer.Write(index.Count * 16);
        foreach (var (id, offset, size) in index)
        {
            FourCc(writer, id);
            writer.Write(KeyFrame);
            writer.Write(offset);
            writer.Write(size);
        }

        writer.Flush();
        file.Position = 4;
        writer.Write((int)(file.Length - 8));
    }

    private static void StreamHeader(BinaryWriter writer, string type, string handler, int scale, int rate, int length, int sampleSize, int width, int height)
    {
        FourCc(writer, "strh");
        writer.Write(56);
        FourCc(writer, type);
        FourCc(writer, handler);
        writer.Write(0);
        writer.Write(0); // priority and language
        writer.Write(0);
        writer.Write(scale);
        writer.Write(rate);
        writer.Write(0);
        writer.Write(length);
        writer.Write(0);
        writer.Write(-1);
        writer.Write(sampleSize);
        writer.Write((short)0);
        writer.Write((short)0);
        writer.Write((short)width);
        writer.Write((short)height);
    }

    /// <summary>Writes LIST, a size to patch, and the type; returns where the size sits.</summary>
    private static long BeginList(BinaryWriter writer, string type)
    {
        FourCc(writer, "LIST");
        long sizeAt = writer.BaseStream.Position;
        writer.Write(0);
        FourCc(writer, type);
        return sizeAt;
    }

    private static void EndList(BinaryWriter writer, long sizeAt)
    {
        long end = writer.BaseStream.Position;
        writer.BaseStream.Position = sizeAt;
        writer.Write((int)(end - sizeAt - 4));
        writer.BaseStream.Position = end;
    }

    private static void FourCc(BinaryWriter writer, string code) => writer.Write(Encoding.ASCII.GetBytes(code));
}
