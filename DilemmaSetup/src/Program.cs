using DilemmaSetup.Models;
using DilemmaSetup.Services;

namespace DilemmaSetup;

/// <summary>
/// The console start: "full" (or no argument) runs the full install, "app" the app-only update.
/// Log lines and progress go to the console; the exit code is 0 on success and 1 on failure.
/// </summary>
public static class Program
{
    public static async Task<int> Main(string[] args)
    {
        InstallMode? mode = args.Length == 0 ? InstallMode.LauncherOnly : args[0].ToLowerInvariant() switch
        {
            "full" => InstallMode.LauncherOnly,
            "app" => InstallMode.AppOnly,
            _ => null
        };
        if (mode == null)
        {
            Console.Error.WriteLine("Usage: DilemmaSetup [full|app]");
            return 1;
        }

        InstallerLogger? logger = null;
        try
        {
            logger = new InstallerLogger();
            logger.LineWritten += Console.WriteLine;
            Console.WriteLine("Log: " + logger.LogPath);

            await new InstallCoordinator(logger).InstallAsync(mode.Value, new ConsoleProgress(), CancellationToken.None);
            return 0;
        }
        catch (Exception exception)
        {
            logger?.Write("Installation failed: " + exception);
            Console.Error.WriteLine("Installation failed: " + exception.Message);
            return 1;
        }
        finally
        {
            logger?.Dispose();
        }
    }

    /// <summary>
    /// Prints each report as it is made; Progress&lt;T&gt; would post them to the thread pool, out of
    /// order with the log lines.
    /// </summary>
    private sealed class ConsoleProgress : IProgress<InstallProgress>
    {
        public void Report(InstallProgress value) =>
            Console.WriteLine(value.Percent is double percent
                ? $"[{percent,5:0.0}%] {value.Status} {value.Detail}"
                : $"[  ...  ] {value.Status} {value.Detail}");
    }
}
