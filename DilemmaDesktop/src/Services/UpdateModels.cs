/*
 * Immutable records for an update manifest with its setup package, plus the decision reached
 * against the installed version and setup revision.
 */
using System;

namespace DilemmaDesktop.Services;

public sealed record UpdatePackageInfo(
    string Asset,
    string DownloadUrl,
    string Sha256,
    long? Size);

public sealed record UpdateManifest(
    int SchemaVersion,
    string AppVersion,
    string DisplayVersion,
    string ReleaseTag,
    int SetupRevision,
    int RequiredSetupRevision,
    bool Mandatory,
    UpdatePackageInfo Setup);

public sealed record UpdateDecision(
    UpdateManifest Manifest,
    Version CurrentAppVersion,
    Version LatestAppVersion,
    int InstalledSetupRevision,
    bool AppUpdateRequired,
    bool FullSetupRequired)
{
    public bool IsUpdateRequired => AppUpdateRequired || FullSetupRequired;

    /// <summary>
    /// Returns 'full' when a full setup is needed, otherwise 'app', even if no update is required.
    /// </summary>
    public string InstallModeArgument => FullSetupRequired ? "full" : "app";
}
