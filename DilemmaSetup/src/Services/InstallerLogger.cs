/*
 * Writes a log file named with a timestamp under the machine-wide application data folder, one
 * timestamped line per Write, and raises LineWritten with each line. Writes are serialised by a
 * lock and flushed at once, so the file stays current if the process ends abruptly.
 */
using System.IO;
using System.Text;

namespace DilemmaSetup.Services;

public sealed class InstallerLogger : IDisposable
{
    private readonly object _sync = new();
    private readonly StreamWriter _writer;

    public string LogPath { get; }

    public event Action<string>? LineWritten;

    public InstallerLogger()
    {
        string folder = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            "Dilemma",
            "Logs");
        Directory.CreateDirectory(folder);

        LogPath = Path.Combine(
            folder,
            $"DilemmaSetup_{DateTime.Now:yyyyMMdd_HHmmss}.log");

        // The share flags let other processes read, write or delete the log while setup holds it
        // open.
        FileStream stream = new(
            LogPath,
            FileMode.Create,
            FileAccess.Write,
            FileShare.Read | FileShare.Write | FileShare.Delete,
            bufferSize: 4096,
            options: FileOptions.SequentialScan);

        // UTF-8 without a byte-order mark; AutoFlush pushes every line to the file immediately.
        _writer = new StreamWriter(stream, new UTF8Encoding(false))
        {
            AutoFlush = true
        };

        Write("Dilemma Setup started.");
        Write("Executable: " + (Environment.ProcessPath ?? "unknown"));
        Write($"Windows: {Environment.OSVersion}");
        Write($"64-bit OS: {Environment.Is64BitOperatingSystem}");
    }

    public void Write(string message)
    {
        string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] {message}";
        lock (_sync)
        {
            _writer.WriteLine(line);
        }

        // Raised outside the lock, on the writing thread, so a slow subscriber does not block
        // other writers.
        LineWritten?.Invoke(line);
    }

    public void Dispose()
    {
        lock (_sync)
        {
            // A Write after Dispose throws from the disposed StreamWriter.
            _writer.Dispose();
        }
    }
}
