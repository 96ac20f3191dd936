using System.Diagnostics;
using System.IO;
using System.IO.Ports;

namespace DilemmaDesktop.Makcu;

/// <summary>
/// Flashes and backs up the MAKCU boards with the ESP flashing tool beside the program
/// (Tools\esptool.exe) and the board's firmware (Tools\Makcu\makcu_left.bin or makcu_right.bin).
/// The tool's output lines are the progress.
/// </summary>
public static class MakcuFirmwareFlasher
{
    private const int FlashSize = 4 * 1024 * 1024;

    public static string[] GetPorts() =>
        SerialPort.GetPortNames().Distinct().OrderBy(p => p, StringComparer.OrdinalIgnoreCase).ToArray();

    /// <summary>Writes the board's firmware at 0x0; the tool verifies what it wrote.</summary>
    public static async Task<string> FlashAsync(string board, string port, IProgress<string> progress)
    {
        string label = BoardLabel(board);
        string tool = FindTool();
        string firmware = Path.Combine(Path.GetDirectoryName(tool)!, "Makcu", $"makcu_{board}.bin");
        if (!File.Exists(firmware))
            throw new FileNotFoundException($"The MAKCU {label} firmware is missing ({firmware}). Reinstall a build that contains it.", firmware);
        progress.Report($"Flashing {Path.GetFileName(firmware)} to {label} on {port}…");
        await RunToolAsync(tool, port, progress, "write_flash", "0x0", firmware);
        return $"MAKCU {label} on {port} was flashed with {Path.GetFileName(firmware)} ({new FileInfo(firmware).Length:N0} bytes) and verified.";
    }

    /// <summary>Reads the whole 4 MB flash into the per-user Dilemma folder.</summary>
    public static async Task<string> BackupAsync(string board, string port, IProgress<string> progress)
    {
        string label = BoardLabel(board);
        string tool = FindTool();
        string folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "Dilemma", "MAKCU Backups");
        Directory.CreateDirectory(folder);
        string backup = Path.Combine(folder, $"makcu_{board}_{DateTime.Now:yyyyMMdd_HHmmss}.bin");
        progress.Report($"Reading 4 MB from {label} on {port}…");
        await RunToolAsync(tool, port, progress, "read_flash", "0x0", $"0x{FlashSize:X}", backup);
        long length = File.Exists(backup) ? new FileInfo(backup).Length : 0;
        if (length != FlashSize)
            throw new IOException($"The backup holds {length:N0} bytes instead of {FlashSize:N0}.");
        return $"{backup} ({length:N0} bytes from {label})";
    }

    private static string BoardLabel(string board) => board switch
    {
        "left" => "LEFT - USB1",
        "right" => "RIGHT - USB3",
        _ => throw new ArgumentException($"Unknown MAKCU board '{board}'. Choose left or right.", nameof(board)),
    };

    /// <summary>Looks in Tools beside the app, then beside the executable, as for FFmpeg.</summary>
    private static string FindTool()
    {
        foreach (string baseFolder in new[] { AppContext.BaseDirectory, Path.GetDirectoryName(Environment.ProcessPath) ?? string.Empty }.Where(x => !string.IsNullOrWhiteSpace(x)))
        {
            string full = Path.Combine(baseFolder, "Tools", "esptool.exe");
            if (File.Exists(full))
                return full;
        }
        throw new FileNotFoundException("The ESP flashing tool was not found. The installer should provide Tools\\esptool.exe beside Dilemma.exe.");
    }

    private static async Task RunToolAsync(string tool, string port, IProgress<string> progress, params string[] command)
    {
        using var process = new Process();
        process.StartInfo = new ProcessStartInfo
        {
            FileName = tool,
            UseShellExecute = false,
            CreateNoWindow = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        foreach (string argument in new[] { "--chip", "esp32s3", "--port", port, "--baud", "921600" }.Concat(command))
            process.StartInfo.ArgumentList.Add(argument);
        string last = string.Empty;
        DataReceivedEventHandler onLine = (_, e) =>
        {
            if (string.IsNullOrWhiteSpace(e.Data))
                return;
            last = e.Data.Trim();
            progress.Report(last);
        };
        process.OutputDataReceived += onLine;
        process.ErrorDataReceived += onLine;
        process.Start();
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync();
        if (process.ExitCode != 0)
            throw new InvalidOperationException($"The flashing tool failed (exit code {process.ExitCode}): {last}");
    }
}
