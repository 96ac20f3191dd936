/*
 * Reads a zip archive embedded as a manifest resource of the running assembly, reporting its total
 * uncompressed size and streaming its entries to disk. Each call opens a fresh resource stream, so
 * the size pass and the extraction read the archive separately, and a missing resource surfaces as
 * an InvalidOperationException.
 */
using System.IO;
using System.IO.Compression;
using System.Reflection;

namespace DilemmaSetup.Services;

public sealed class EmbeddedPayloadService
{
    public const string DilemmaResource = "DilemmaSetup.Payload.Dilemma.zip";
    private readonly Assembly _assembly = Assembly.GetExecutingAssembly();

    public bool HasResource(string resourceName) =>
        _assembly.GetManifestResourceNames().Contains(resourceName, StringComparer.Ordinal);

    /// <summary>
    /// Sums the declared uncompressed Length of file entries, skipping directory entries, whose
    /// Name is empty; progress compares the bytes ExtractZipAsync writes against this total.
    /// </summary>
    public long GetUncompressedSize(string resourceName)
    {
        using Stream stream = OpenResource(resourceName);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read, leaveOpen: false);
        return archive.Entries
            .Where(e => !string.IsNullOrEmpty(e.Name))
            .Sum(e => e.Length);
    }

    public async Task ExtractZipAsync(
        string resourceName,
        string destinationDirectory,
        Action<long> bytesWritten,
        InstallerLogger logger,
        CancellationToken cancellationToken)
    {
        Directory.CreateDirectory(destinationDirectory);
        using Stream stream = OpenResource(resourceName);
        using ZipArchive archive = new(stream, ZipArchiveMode.Read, leaveOpen: false);

        foreach (ZipArchiveEntry entry in archive.Entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Each entry's path is resolved and checked before anything is written for it.
            string destination = GetSafeDestinationPath(destinationDirectory, entry.FullName);

            // Zip directory entries end in "/" and so have an empty Name; they only create the
            // folder.
            if (string.IsNullOrEmpty(entry.Name))
            {
                Directory.CreateDirectory(destination);
                continue;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
            logger.Write($"Extracting {entry.FullName} ({entry.Length:N0} bytes)");

            await using Stream input = entry.Open();
            // FileMode.Create truncates an existing file. The callback below receives each chunk's
            // byte count as it is written, at most 131072 per call.
            await using FileStream output = new(destination, FileMode.Create, FileAccess.Write, FileShare.None, 131072, useAsync: true);
            byte[] buffer = new byte[131072];
            while (true)
            {
                int read = await input.ReadAsync(buffer.AsMemory(), cancellationToken);
                if (read == 0)
                {
                    break;
                }

                await output.WriteAsync(buffer.AsMemory(0, read), cancellationToken);
                bytesWritten(read);
            }
        }
    }

    private Stream OpenResource(string resourceName) =>
        _assembly.GetManifestResourceStream(resourceName)
        ?? throw new InvalidOperationException($"Required embedded payload '{resourceName}' is missing. Run PreparePayload.ps1, then rebuild DilemmaSetup.exe.");

    /// <summary>
    /// Rejects entries that resolve outside root. An entry like "../x.dll" throws
    /// InvalidDataException. The trailing separator on rootFull also stops a sibling such as
    /// "C:\Dilemma.__new__2\x" from passing the prefix check for root "C:\Dilemma.__new__".
    /// </summary>
    private static string GetSafeDestinationPath(string root, string entryName)
    {
        string rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) + Path.DirectorySeparatorChar;
        string destination = Path.GetFullPath(Path.Combine(root, entryName.Replace('/', Path.DirectorySeparatorChar)));
        if (!destination.StartsWith(rootFull, StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidDataException("Unsafe path in payload: " + entryName);
        }

        return destination;
    }
}
