/*
 * Makes sure a Windows service named HidHide exists, installing it through winget when sc.exe does
 * not find it. winget runs without a window and each non-empty output line goes to the logger. A
 * non-zero exit code counts as failure; otherwise the service is polled for about 30 seconds
 * before setup gives up.
 */
using System.Diagnostics;

namespace DilemmaSetup.Services;

public sealed class HidHideService
{
    private static readonly string[] CandidateDirectories =
    [
        @"C:\Program Files\Nefarius Software Solutions\HidHide",
        @"C:\Program Files\HidHide",
        @"C:\Program Files (x86)\Nefarius Software Solutions\HidHide",
        @"C:\Program Files (x86)\HidHide",
        @"D:\Nefarius Software Solutions\HidHide",
        @"D:\HidHide"
    ];

    public async Task EnsureInstalledAsync(InstallerLogger logger, CancellationToken cancellationToken)
    {
        if (await ServiceExistsAsync(cancellationToken))
        {
            logger.Write("HidHide service already exists.");
            return;
        }

        logger.Write("HidHide service not found. Installing through winget.");
        // ArgumentList passes each argument separately, so none needs quoting, and the two accept
        // flags answer winget's agreement prompts up front.
        ProcessStartInfo psi = new()
        {
            FileName = "winget",
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            CreateNoWindow = true
        };
        foreach (string argument in new[]
        {
            "install", "-e", "--id", "Nefarius.HidHide",
            "--accept-package-agreements", "--accept-source-agreements"
        })
        {
            psi.ArgumentList.Add(argument);
        }

        using Process process = new() { StartInfo = psi };
        // These handlers fire only after BeginOutputReadLine and BeginErrorReadLine below, and
        // they can run on two threads at once, so the logger is called concurrently.
        process.OutputDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) logger.Write("winget: " + e.Data); };
        process.ErrorDataReceived += (_, e) => { if (!string.IsNullOrWhiteSpace(e.Data)) logger.Write("winget: " + e.Data); };

        try
        {
            if (!process.Start())
            {
                throw new InvalidOperationException("winget could not be started.");
            }
        }
        catch (Exception exception)
        {
            // Any start failure, such as winget not being found, is rewrapped with a message
            // telling the user to install HidHide by hand.
            throw new InvalidOperationException(
                "HidHide is not installed and winget could not be started. " +
                "Install HidHide manually, then run Dilemma Setup again.",
                exception);
        }

        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        // Cancelling ends this wait with an OperationCanceledException; this code does not
        // terminate the winget process.
        await process.WaitForExitAsync(cancellationToken);
        if (process.ExitCode != 0)
        {
            throw new InvalidOperationException($"HidHide installation failed. winget exit code: {process.ExitCode}.");
        }

        // After a successful exit the service is checked up to 30 times, one second apart, before
        // the install is declared incomplete.
        for (int attempt = 0; attempt < 30; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            if (await ServiceExistsAsync(cancellationToken))
            {
                logger.Write("HidHide service verified after installation.");
                return;
            }

            await Task.Delay(1000, cancellationToken);
        }

        throw new InvalidOperationException(
            "HidHide installation finished, but the HidHide service was not detected. A reboot may be required.");
    }

    /// <summary>
    /// Runs "sc.exe query HidHide" and treats exit code 0 as the service existing. Any other code,
    /// or a null from Process.Start, counts as missing, while an exception thrown by Process.Start
    /// is not caught here.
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
        psi.ArgumentList.Add("HidHide");

        using Process? process = Process.Start(psi);
        if (process == null)
        {
            return false;
        }

        await process.WaitForExitAsync(cancellationToken);
        return process.ExitCode == 0;
    }
}
