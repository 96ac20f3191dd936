/*
 * Runs the whole installation. It checks that the application zip is embedded and optionally
 * ensures ViGEmBus and HidHide. It then extracts the zip into a ".__new__" stage beside
 * C:\Dilemma, verifies key files, deletes legacy install folders and copies the stage over
 * C:\Dilemma in place. Progress goes through IProgress, with the percentage driven by bytes
 * written during extraction. Any failure escapes as an exception before the shortcut and install
 * state are written.
 */
using System.IO;
using DilemmaSetup.Models;

namespace DilemmaSetup.Services;

public sealed class InstallCoordinator
{
    public const string DilemmaDirectory = @"C:\Dilemma";

    private static readonly string[] LegacyDilemmaDirectories =
    [
        @"C:\DilemmaRP",
        @"C:\DILEMMA (TITAN)",
        @"C:\DilemmaPY"
    ];

    private readonly InstallerLogger _logger;
    private readonly EmbeddedPayloadService _payload = new();
    private readonly DirectorySwapService _directories = new();
    private readonly ViGEmBusService _viGEmBus = new();
    private readonly HidHideService _hidHide = new();
    private readonly DesktopShortcutService _shortcuts = new();
    private readonly InstallStateService _installState = new();

    public InstallCoordinator(InstallerLogger logger)
    {
        _logger = logger;
    }

    /// <summary>
    /// Fails fast with InvalidOperationException when the zip resource is absent; the mode argument
    /// does not affect the check.
    /// </summary>
    public void ValidatePayloads(InstallMode mode)
    {
        if (!_payload.HasResource(EmbeddedPayloadService.DilemmaResource))
        {
            throw new InvalidOperationException("The Dilemma 7.08 application payload is not embedded in this setup build.");
        }
    }

    public async Task InstallAsync(
        InstallMode mode,
        IProgress<InstallProgress> progress,
        CancellationToken cancellationToken)
    {
        ValidatePayloads(mode);

        // Kept at least 1 so that the percentage division below never divides by zero for an empty
        // archive.
        long dilemmaBytes = Math.Max(1, _payload.GetUncompressedSize(EmbeddedPayloadService.DilemmaResource));
        long completedBytes = 0;

        _logger.Write($"Install mode: {mode}");
        _logger.Write($"Dilemma 7.08 payload bytes: {dilemmaBytes:N0}");

        // The ViGEmBus and HidHide checks run only in LauncherOnly mode; other modes go straight
        // to extraction.
        if (mode == InstallMode.LauncherOnly)
        {
            progress.Report(new InstallProgress("Checking ViGEmBus...", "Verifying the virtual-controller driver."));
            await _viGEmBus.EnsureInstalledAsync(_logger, cancellationToken);

            progress.Report(new InstallProgress("Checking HidHide...", "Verifying the controller-hiding driver."));
            await _hidHide.EnsureInstalledAsync(_logger, cancellationToken);
        }

        // Percent comes from bytes extracted so far, e.g. 12,500,000 of 50,000,000 gives 25; Clamp
        // keeps it within 0–100 even if more bytes arrive than the entries declared.
        void ProgressHandler(string status, string detail)
        {
            double percent = Math.Clamp(((double)completedBytes / dilemmaBytes) * 100.0, 0, 100);
            progress.Report(new InstallProgress(status, detail, percent));
        }

        progress.Report(new InstallProgress("Installing Dilemma 7.08...", "Extracting the standalone Dilemma application.", 0));

        string dilemmaStage = DilemmaDirectory + ".__new__";
        // A stage left by an interrupted earlier run is removed first; otherwise its leftover
        // files would be copied into C:\Dilemma with the new ones.
        _directories.DeleteIfExists(dilemmaStage, _logger);
        await _payload.ExtractZipAsync(
            EmbeddedPayloadService.DilemmaResource,
            dilemmaStage,
            bytes =>
            {
                // Called once per written chunk. ExtractZipAsync awaits each read and write in
                // turn, so completedBytes is never updated concurrently.
                completedBytes += bytes;
                ProgressHandler(
                    "Installing Dilemma 7.08...",
                    $"{completedBytes:N0} of {dilemmaBytes:N0} bytes installed");
            },
            _logger,
            cancellationToken);

        if (!File.Exists(Path.Combine(dilemmaStage, "Dilemma.exe")))
        {
            throw new InvalidOperationException("The embedded Dilemma payload does not contain Dilemma.exe.");
        }

        string ffmpeg = Path.Combine(dilemmaStage, "Tools", "ffmpeg.exe");
        // The 1,000,000-byte floor rejects a missing or truncated ffmpeg before the live folder is
        // touched.
        if (!File.Exists(ffmpeg) || new FileInfo(ffmpeg).Length < 1_000_000)
        {
            throw new InvalidOperationException("The embedded Dilemma payload does not contain the required Tools\\ffmpeg.exe.");
        }

        progress.Report(new InstallProgress(
            "Activating Dilemma 7.08...",
            "Replacing the previous Dilemma application."));

        // Legacy folders are deleted before activation. DeleteIfExists throws once its retries run
        // out, which aborts the install while C:\Dilemma is still unchanged.
        foreach (string legacyDirectory in LegacyDilemmaDirectories)
        {
            _directories.DeleteIfExists(
                legacyDirectory,
                _logger);
        }
        _directories.ReplaceDirectoryInPlace(
            dilemmaStage,
            DilemmaDirectory,
            _logger);

        // Checked again because the in-place copy works file by file on the live folder.
        string dilemmaExe = Path.Combine(DilemmaDirectory, "Dilemma.exe");
        if (!File.Exists(dilemmaExe))
        {
            throw new InvalidOperationException("Dilemma.exe is missing after installation.");
        }

        _shortcuts.CreateOrReplace(dilemmaExe, _logger);
        _installState.WriteSuccessfulInstall(mode, _logger);

        completedBytes = dilemmaBytes;
        progress.Report(new InstallProgress(
            "Installation complete",
            "Dilemma 7.08 is ready in C:\\Dilemma.",
            100));

        _logger.Write("Dilemma 7.08 installation completed successfully. No Python runtime was installed.");
    }
}
