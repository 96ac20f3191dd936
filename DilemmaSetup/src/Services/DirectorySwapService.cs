/*
 * Swaps a freshly staged directory into a destination path in one of two ways. ReplaceDirectory
 * renames the whole tree and keeps a ".__old__" backup, which it restores if activation fails.
 * ReplaceDirectoryInPlace copies files over the existing tree and prunes whatever the stage lacks.
 * Each file-system step runs in a retry loop that catches IOException and
 * UnauthorizedAccessException and sleeps between attempts; on access errors it clears read-only
 * flags first. When attempts run out, strict helpers throw an IOException wrapping the last error,
 * while cleanup helpers only log a warning and let the caller go on.
 */
using System.IO;

namespace DilemmaSetup.Services;

public sealed class DirectorySwapService
{
    /// <summary>
    /// Strict loops make up to 40 attempts with 250 ms between them, so a path that stays locked
    /// costs about 39 × 250 ms = 9.75 s of sleeping before the final exception.
    /// </summary>
    private const int FileSystemRetryCount = 40;
    private const int FileSystemRetryDelayMs = 250;

    /// <summary>
    /// Renames destinationDirectory aside, renames stagedDirectory into its place and then deletes
    /// the backup. Directory.Move needs a target that does not yet exist, so a free backup name is
    /// chosen before anything moves.
    /// </summary>
    public void ReplaceDirectory(
        string stagedDirectory,
        string destinationDirectory,
        InstallerLogger logger)
    {
        // Sweeping old backups first usually frees the preferred ".__old__" name; a backup that
        // cannot be deleted stays and forces the alternate name below.
        TryCleanupStaleBackups(destinationDirectory, logger);

        string preferredBackupDirectory = destinationDirectory + ".__old__";
        // The alternate name adds a millisecond timestamp and the process id, making a clash with
        // the leftover backup or a parallel run unlikely.
        string backupDirectory = Directory.Exists(preferredBackupDirectory)
            ? $"{destinationDirectory}.__old__.{DateTime.Now:yyyyMMdd_HHmmss_fff}.{Environment.ProcessId}"
            : preferredBackupDirectory;

        if (!backupDirectory.Equals(preferredBackupDirectory, StringComparison.OrdinalIgnoreCase))
        {
            logger.Write(
                "Previous backup is still present. Using alternate backup: " +
                backupDirectory);
        }

        // Restoration further down requires that this run actually moved an existing directory
        // aside.
        bool hadPreviousDirectory = false;

        if (Directory.Exists(destinationDirectory))
        {
            logger.Write(
                "Moving existing directory to backup: " +
                destinationDirectory + " -> " + backupDirectory);

            // If this move fails the exception propagates before the staged directory is touched.
            MoveDirectoryWithRetry(destinationDirectory, backupDirectory, logger);
            hadPreviousDirectory = true;
        }

        try
        {
            logger.Write(
                "Activating staged directory: " + stagedDirectory +
                " -> " + destinationDirectory);

            MoveDirectoryWithRetry(stagedDirectory, destinationDirectory, logger);
        }
        catch
        {
            // Restores only when the destination is still absent and the old tree is still in the
            // backup. A restore failure is just logged, and the original activation exception is
            // rethrown either way.
            if (!Directory.Exists(destinationDirectory) &&
                hadPreviousDirectory &&
                Directory.Exists(backupDirectory))
            {
                logger.Write("Activation failed; restoring previous directory.");

                try
                {
                    MoveDirectoryWithRetry(
                        backupDirectory,
                        destinationDirectory,
                        logger);
                }
                catch (Exception restoreException)
                {
                    logger.Write(
                        "WARNING: Failed to restore previous directory: " +
                        restoreException);
                }
            }

            throw;
        }

        // Backup removal is best effort with 8 attempts (at most 7 × 250 ms of sleeping). If it
        // fails, the new directory stays active and the backup is left for the stale-backup sweep
        // on the next call.
        TryDeleteIfExists(backupDirectory, logger, maxAttempts: 8);
    }

    /// <summary>
    /// Deletes siblings named "&lt;destination name&gt;.__old__*" in the destination's parent; for
    /// C:\Dilemma that matches C:\Dilemma.__old__ and its timestamped variants. Any failure,
    /// including enumeration errors, is logged and never thrown.
    /// </summary>
    private static void TryCleanupStaleBackups(
        string destinationDirectory,
        InstallerLogger logger)
    {
        try
        {
            // Trimming matters because GetDirectoryName and GetFileName of "C:\Dilemma\" would
            // otherwise yield "C:\Dilemma" and an empty name.
            string normalized = Path.GetFullPath(destinationDirectory)
                .TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);

            string? parentDirectory = Path.GetDirectoryName(normalized);
            string directoryName = Path.GetFileName(normalized);

            // A path with no usable parent or name, such as a drive root, skips the sweep instead
            // of matching a bare ".__old__*" pattern.
            if (string.IsNullOrWhiteSpace(parentDirectory) ||
                string.IsNullOrWhiteSpace(directoryName) ||
                !Directory.Exists(parentDirectory))
            {
                return;
            }

            foreach (string staleBackup in Directory.EnumerateDirectories(
                         parentDirectory,
                         directoryName + ".__old__*",
                         SearchOption.TopDirectoryOnly))
            {
                TryDeleteIfExists(staleBackup, logger, maxAttempts: 4);
            }
        }
        catch (Exception exception)
        {
            logger.Write(
                $"WARNING: Could not enumerate stale runtime backups for " +
                $"'{destinationDirectory}': {exception.Message}");
        }
    }

    /// <summary>
    /// Best-effort recursive delete. It returns true when the directory is gone, including when it
    /// vanishes between attempts. After maxAttempts failures it logs a warning and returns false
    /// instead of throwing.
    /// </summary>
    private static bool TryDeleteIfExists(
        string path,
        InstallerLogger logger,
        int maxAttempts)
    {
        if (!Directory.Exists(path))
        {
            return true;
        }

        Exception? lastException = null;

        for (int attempt = 1; attempt <= maxAttempts; attempt++)
        {
            try
            {
                // Only the first attempt is announced so retries do not flood the log.
                if (attempt == 1)
                {
                    logger.Write("Cleaning old directory: " + path);
                }

                Directory.Delete(path, recursive: true);
                logger.Write("Old directory removed: " + path);
                return true;
            }
            catch (DirectoryNotFoundException)
            {
                // DirectoryNotFoundException derives from IOException, so it is caught first. Here
                // it means the directory was already removed, which counts as success.
                return true;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
                // Directory.Delete refuses read-only files, so their flags are cleared before the
                // next recursive attempt.
                TryClearReadOnlyAttributes(path);
            }

            // No sleep follows the final attempt, so with maxAttempts 4 the worst case waits 3 ×
            // 250 ms.
            if (attempt < maxAttempts)
            {
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        logger.Write(
            $"WARNING: Old directory could not be removed and will be left " +
            $"in place: {path}. {lastException?.Message}");

        return false;
    }

    /// <summary>
    /// Updates destinationDirectory to mirror stagedDirectory without renaming the destination. It
    /// creates every staged folder, overwrites every staged file, deletes destination files the
    /// stage lacks, then removes empty folders the stage lacks, and finally deletes the stage.
    /// Files are replaced one at a time. If a copy or delete runs out of retries, the exception
    /// escapes while the destination holds a mix of new and old files and the stage still exists.
    /// </summary>
    public void ReplaceDirectoryInPlace(
        string stagedDirectory,
        string destinationDirectory,
        InstallerLogger logger)
    {
        if (!Directory.Exists(stagedDirectory))
        {
            throw new DirectoryNotFoundException(
                "Staged directory was not found: " + stagedDirectory);
        }

        logger.Write("Activating staged directory in place: " + stagedDirectory + " -> " + destinationDirectory);
        Directory.CreateDirectory(destinationDirectory);

        // Relative paths are compared case-insensitively, so a destination "TOOLS\A.DLL" counts as
        // the staged "Tools\a.dll" and is kept.
        HashSet<string> stagedFiles = Directory
            .EnumerateFiles(stagedDirectory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(stagedDirectory, path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Folders are collected separately so that empty staged folders are recreated and are not
        // pruned later.
        HashSet<string> stagedDirectories = Directory
            .EnumerateDirectories(stagedDirectory, "*", SearchOption.AllDirectories)
            .Select(path => Path.GetRelativePath(stagedDirectory, path))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);

        // Shallowest first by separator count, e.g. "Tools" (0) before "Tools\bin" (1).
        foreach (string relativeDirectory in stagedDirectories.OrderBy(path => path.Count(c => c == Path.DirectorySeparatorChar)))
        {
            Directory.CreateDirectory(Path.Combine(destinationDirectory, relativeDirectory));
        }

        foreach (string relativeFile in stagedFiles)
        {
            string source = Path.Combine(stagedDirectory, relativeFile);
            string destination = Path.Combine(destinationDirectory, relativeFile);
            string? parentDirectory = Path.GetDirectoryName(destination);

            if (!string.IsNullOrEmpty(parentDirectory))
            {
                Directory.CreateDirectory(parentDirectory);
            }

            CopyFileWithRetry(source, destination, logger);
        }

        // ToArray snapshots the listing so that deleting files does not disturb an enumeration
        // still in progress.
        foreach (string currentFile in Directory.EnumerateFiles(destinationDirectory, "*", SearchOption.AllDirectories).ToArray())
        {
            string relativeFile = Path.GetRelativePath(destinationDirectory, currentFile);
            if (!stagedFiles.Contains(relativeFile))
            {
                DeleteFileWithRetry(currentFile, logger);
            }
        }

        // Deepest paths come first, then longer names, so "Tools\old\x" is handled before
        // "Tools\old" and a parent is checked only after its children are gone.
        foreach (var currentDirectory in Directory.EnumerateDirectories(destinationDirectory, "*", SearchOption.AllDirectories)
                     .Select(path => new
                     {
                         FullPath = path,
                         RelativePath = Path.GetRelativePath(destinationDirectory, path)
                     })
                     .OrderByDescending(item => item.RelativePath.Count(c => c == Path.DirectorySeparatorChar))
                     .ThenByDescending(item => item.RelativePath.Length)
                     .ToArray())
        {
            if (!stagedDirectories.Contains(currentDirectory.RelativePath))
            {
                // Only folders that are empty at this point are removed; a folder that still holds
                // anything is left as it is.
                DeleteDirectoryIfEmptyWithRetry(currentDirectory.FullPath, logger);
            }
        }

        // Uses the strict delete, so a stage that cannot be removed fails the call even though the
        // destination is already updated.
        DeleteIfExists(stagedDirectory, logger);
        logger.Write("In-place activation completed: " + destinationDirectory);
    }

    /// <summary>
    /// Recursive delete with the full 40-attempt retry. A missing directory is a no-op, and running
    /// out of attempts throws an IOException carrying the last error, so callers stop rather than
    /// carry on over a directory that still exists.
    /// </summary>
    public void DeleteIfExists(string path, InstallerLogger logger)
    {
        if (!Directory.Exists(path))
        {
            return;
        }

        Exception? lastException = null;

        for (int attempt = 1; attempt <= FileSystemRetryCount; attempt++)
        {
            try
            {
                if (attempt == 1)
                {
                    logger.Write("Deleting directory: " + path);
                }

                Directory.Delete(path, recursive: true);
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
                TryClearReadOnlyAttributes(path);
            }

            if (attempt < FileSystemRetryCount)
            {
                // lastException is set here, because only the two catch blocks above reach this
                // point without returning.
                logger.Write($"Directory delete attempt {attempt}/{FileSystemRetryCount} failed: {path}: {lastException!.Message}");
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        throw new IOException(
            $"Could not delete '{path}' after {FileSystemRetryCount} attempts. " +
            "The directory or one of its files may still be in use, or Windows may be denying access.",
            lastException);
    }

    /// <summary>
    /// Retries a rename. Directory.Move also throws IOException when destination already exists,
    /// and that case is retried like a lock until every attempt is used.
    /// </summary>
    private static void MoveDirectoryWithRetry(string source, string destination, InstallerLogger logger)
    {
        Exception? lastException = null;

        for (int attempt = 1; attempt <= FileSystemRetryCount; attempt++)
        {
            try
            {
                Directory.Move(source, destination);
                return;
            }
            catch (DirectoryNotFoundException)
            {
                // A missing source or destination parent will not appear by waiting, so it is
                // rethrown at once; it must precede the IOException handler because it derives
                // from it.
                throw;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
                // Flags are cleared on the source tree, the only one that exists before a
                // successful move.
                TryClearReadOnlyAttributes(source);
            }

            if (attempt < FileSystemRetryCount)
            {
                logger.Write($"Directory move attempt {attempt}/{FileSystemRetryCount} failed: {source} -> {destination}: {lastException!.Message}");
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        throw new IOException(
            $"Could not move '{source}' to '{destination}' after {FileSystemRetryCount} attempts. The directory may still be in use " +
            "by another process, or Windows may be denying access.",
            lastException);
    }

    /// <summary>
    /// Overwrites one file, first clearing a read-only flag on the existing target, because
    /// File.Copy with overwrite cannot replace a read-only file. Attribute errors are ignored so
    /// that the copy alone decides whether an attempt fails.
    /// </summary>
    private static void CopyFileWithRetry(string source, string destination, InstallerLogger logger)
    {
        Exception? lastException = null;

        for (int attempt = 1; attempt <= FileSystemRetryCount; attempt++)
        {
            try
            {
                if (File.Exists(destination))
                {
                    try
                    {
                        FileAttributes attributes = File.GetAttributes(destination);
                        if ((attributes & FileAttributes.ReadOnly) != 0)
                        {
                            File.SetAttributes(destination, attributes & ~FileAttributes.ReadOnly);
                        }
                    }
                    catch
                    {
                    }
                }

                File.Copy(source, destination, overwrite: true);
                return;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
            }

            if (attempt < FileSystemRetryCount)
            {
                logger.Write($"File replace attempt {attempt}/{FileSystemRetryCount} failed: {destination}: {lastException!.Message}");
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        throw new IOException(
            $"Could not replace '{destination}' after {FileSystemRetryCount} attempts. That specific file may still " +
            "be open by another process.",
            lastException);
    }

    /// <summary>
    /// The existence check sits inside the loop, so a file removed elsewhere between attempts ends
    /// the loop successfully. Read-only is cleared because File.Delete refuses read-only files.
    /// </summary>
    private static void DeleteFileWithRetry(string path, InstallerLogger logger)
    {
        Exception? lastException = null;

        for (int attempt = 1; attempt <= FileSystemRetryCount; attempt++)
        {
            try
            {
                if (!File.Exists(path))
                {
                    return;
                }

                try
                {
                    FileAttributes attributes = File.GetAttributes(path);
                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(path, attributes & ~FileAttributes.ReadOnly);
                    }
                }
                catch
                {
                }

                File.Delete(path);
                return;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
            }

            if (attempt < FileSystemRetryCount)
            {
                logger.Write($"File delete attempt {attempt}/{FileSystemRetryCount} failed: {path}: {lastException!.Message}");
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        throw new IOException(
            $"Could not delete old file '{path}' after {FileSystemRetryCount} attempts. That specific file may still " +
            "be open by another process.",
            lastException);
    }

    /// <summary>
    /// Removes a folder non-recursively and only if it is empty when checked, so anything added
    /// afterwards makes Directory.Delete fail rather than being deleted. Retries are silent, and
    /// running out of attempts is logged, not thrown.
    /// </summary>
    private static void DeleteDirectoryIfEmptyWithRetry(string path, InstallerLogger logger)
    {
        if (!Directory.Exists(path) || Directory.EnumerateFileSystemEntries(path).Any())
        {
            return;
        }

        Exception? lastException = null;
        for (int attempt = 1; attempt <= FileSystemRetryCount; attempt++)
        {
            try
            {
                Directory.Delete(path, recursive: false);
                return;
            }
            catch (DirectoryNotFoundException)
            {
                return;
            }
            catch (IOException exception)
            {
                lastException = exception;
            }
            catch (UnauthorizedAccessException exception)
            {
                lastException = exception;
            }

            if (attempt < FileSystemRetryCount)
            {
                Thread.Sleep(FileSystemRetryDelayMs);
            }
        }

        logger.Write($"WARNING: Could not remove empty old directory '{path}': {lastException?.Message}");
    }

    /// <summary>
    /// Clears the read-only flag on every file under root, recursively, leaving folder attributes
    /// untouched; every error is swallowed so that the caller's retry loop decides the outcome.
    /// </summary>
    private static void TryClearReadOnlyAttributes(string root)
    {
        try
        {
            if (!Directory.Exists(root))
            {
                return;
            }

            foreach (string file in Directory.EnumerateFiles(
                         root,
                         "*",
                         SearchOption.AllDirectories))
            {
                try
                {
                    FileAttributes attributes = File.GetAttributes(file);

                    if ((attributes & FileAttributes.ReadOnly) != 0)
                    {
                        File.SetAttributes(
                            file,
                            attributes & ~FileAttributes.ReadOnly);
                    }
                }
                catch
                {
                    // Keep going. Retry logic will handle the final failure.
                }
            }
        }
        catch
        {
            // Best effort only.
        }
    }
}
