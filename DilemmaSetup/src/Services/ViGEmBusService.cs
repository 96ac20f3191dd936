/*
 * Makes sure the ViGEmBus service is registered, checking with sc.exe query and trusting only its
 * exit code. When the service is absent, it installs the package through winget and copies
 * winget's non-blank output and error lines into the installer log. If winget can't start, exits
 * nonzero, or the service still isn't found after about thirty polls, this throws an
 * InvalidOperationException carrying a message for the user. The cancellation token is checked
 * while each process runs and between polls.
 */
using System.Diagnostics;

namespace DilemmaSetup.Services;

/// <summary>
/// Makes sure the ViGEmBus virtual-controller driver service exists, installing it through winget
/// if needed.
/// </summary>
public sealed class ViGEmBusService
{
    public async Task EnsureInstalledAsync(InstallerLogger logger, CancellationToken cancellationToken)
    {
        if (await ServiceExistsAsync(cancellationToken))
        {
            logger.Write("ViGEmBus service already exists.");
            return;
        }

        logger.Write("ViGEmBus service not found. Installing through winget.");
        ProcessStartInfo psi = new()
        {
            FileName = "winget",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        // ArgumentList passes each token as a separate argument, so nothing needs quoting. -e asks
        // winget for an exact id match, and the accept flags stop it prompting, since no input is
        // ever supplied.
        foreach (string argument in new[]
        {
            "install", "-e", "--id", "ViGEm.ViGEmBus",
            "--accept-package-agreements", "--accept-source-agreements"
        })
        {
            psi.ArgumentList.Add(argument);
        }

        using Process process = new() { StartInfo = psi };
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) logger.Write("winget: " + e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) logger.Write("winget: " + e.Data); };

        // Process.Start can throw, for example when winget isn't on the path, or can return false.
        // Both cases end in the same exception, so the user sees the manual-install advice.
        try
        {
            if (!process.Start())
            {
                throw new InvalidOperationException("winget could not be started.");
            }
        }
        catch (Exception exception)
        {
            throw new InvalidOperationException(
                "ViGEmBus is not installed and winget could not be started. " +
                "Install ViGEmBus manually, then run Dilemma Setup again.",
                exception);
        }

        // Reading can begin only after Start. Draining both redirected pipes asynchronously keeps
        // a full pipe buffer from stalling winget before it exits.
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"ViGEmBus installation failed. winget exit code: {process.ExitCode}.");
        }

        // The service may be registered only some time after winget exits. It is therefore queried
        // up to 30 times with one-second pauses, about 30 seconds in total, before a reboot is
        // suggested.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await ServiceExistsAsync(cancellationToken))
            {
                logger.Write("ViGEmBus service verified after installation.");
                return;
            }

            await Task.Delay(1000, cancellationToken);
        }

        throw new InvalidOperationException(
            "ViGEmBus installation finished, but the ViGEmBus service was not detected. A reboot may be required.");
    }

    /// <summary>
    /// sc.exe query exits with 0 when the named service exists. Any other exit code, or a null
    /// process from Process.Start, counts as not installed.
    /// </summary>
    private static async Task<bool> ServiceExistsAsync(CancellationToken cancellationToken)
    {
        ProcessStartInfo psi = new()
        {
            FileName = "sc.exe",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        psi.ArgumentList.Add("query");
        psi.ArgumentList.Add("ViGEmBus");

        using Process? process = Process.Start(psi);
        if (process == null)
        {
            return false;
        }

        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode == 0;
    }
}
