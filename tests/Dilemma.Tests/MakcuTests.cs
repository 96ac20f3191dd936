/*
 * Drives MakcuFirmwareFlasher against the esptool.exe copied from the stubs into Tools beside the
 * test binaries. The tool reads and writes a board file, COM7.bin, under Tools/boards. The
 * constructor writes a blank 4 MiB board. Dispose deletes the tool, firmware and board before the
 * base class clears the per-user folder, where backups go under MAKCU Backups.
 */
using System.Collections.Concurrent;
using DilemmaDesktop.Makcu;
using Xunit;

namespace Dilemma.Tests;

/// <summary>
/// Runs the flashing tool stand-in from Tools beside the test binaries, where the flasher looks,
/// with a stand-in board image on port COM7.
/// </summary>
[Collection("Process")]
public sealed class MakcuTests : UserFolderTest
{
    private static readonly string Tools = Path.Combine(AppContext.BaseDirectory, "Tools");
    private readonly string _tool = Path.Combine(Tools, "esptool.exe");
    private readonly string _firmware = Path.Combine(Tools, "Makcu", "makcu_left.bin");
    private readonly string _board = Path.Combine(Tools, "boards", "COM7.bin");

    public MakcuTests()
    {
        Directory.CreateDirectory(Path.Combine(Tools, "Makcu"));
        Directory.CreateDirectory(Path.Combine(Tools, "boards"));
        File.Copy(Path.Combine(StubsFolder, "Tools", "esptool.exe"), _tool, true);
        // 4 × 1024 × 1024 = 4,194,304 bytes of 0xFF, the value erased flash reads as.
        var blank = new byte[4 * 1024 * 1024];
        Array.Fill(blank, (byte)0xFF);
        File.WriteAllBytes(_board, blank);
    }

    [Fact]
    public async Task FlashAndBackup_WriteAndReadTheBoardThroughTheTool()
    {
        // An odd size of 300,001 bytes with a fixed seed, so the written image is the same on
        // every run.
        var firmware = new byte[300_001];
        new Random(5).NextBytes(firmware);
        File.WriteAllBytes(_firmware, firmware);
        var lines = new Lines();

        string flashed = await MakcuFirmwareFlasher.FlashAsync("left", "COM7", lines);

        Assert.Contains("LEFT - USB1", flashed);
        Assert.Equal(firmware, File.ReadAllBytes(_board).AsSpan(0, firmware.Length).ToArray());
        // 0x00040000 is 262,144, which lies inside the 300,001-byte image, so the tool reports a
        // write at that offset.
        Assert.Contains(lines.All, line => line.StartsWith("Writing at 0x00040000", StringComparison.Ordinal));
        Assert.Contains("Hash of data verified.", lines.All);

        string backedUp = await MakcuFirmwareFlasher.BackupAsync("left", "COM7", lines);

        string backup = Assert.Single(Directory.GetFiles(Path.Combine(UserFolder, "MAKCU Backups")));
        Assert.StartsWith(backup, backedUp);
        Assert.Equal(File.ReadAllBytes(_board), File.ReadAllBytes(backup));
    }

    [Fact]
    public async Task RefusedBoardMissingFirmwareAndAbsentBoard_AreReportedAsErrors()
    {
        File.WriteAllBytes(_firmware, [1, 2, 3]);
        var lines = new Lines();

        // "middle" is refused as a side, no firmware file for "right" has been written, and COM9
        // has no board file.
        await Assert.ThrowsAsync<ArgumentException>(() => MakcuFirmwareFlasher.FlashAsync("middle", "COM7", lines));
        await Assert.ThrowsAsync<FileNotFoundException>(() => MakcuFirmwareFlasher.FlashAsync("right", "COM7", lines));
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => MakcuFirmwareFlasher.BackupAsync("left", "COM9", lines));
        Assert.Contains("COM9", error.Message);
        // GetFiles throws on an absent folder, so the backups folder must exist even though the
        // failed backup wrote nothing.
        Assert.Empty(Directory.GetFiles(Path.Combine(UserFolder, "MAKCU Backups")));
    }

    public override void Dispose()
    {
        foreach (var file in new[] { _tool, _firmware, _board })
            File.Delete(file);
        base.Dispose();
    }

    private sealed class Lines : IProgress<string>
    {
        /// <summary>
        /// A concurrent queue lets Report be called from several threads while keeping arrival
        /// order.
        /// </summary>
        public ConcurrentQueue<string> All { get; } = new();
        public void Report(string value) => All.Enqueue(value);
    }
}
