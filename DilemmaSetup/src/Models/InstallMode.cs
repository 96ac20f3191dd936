namespace DilemmaSetup.Models;

/// <summary>
/// What the setup installs. The command line passes "full" (also the default) for
/// <see cref="LauncherOnly"/> and "app" for <see cref="AppOnly"/>.
/// </summary>
public enum InstallMode
{
    /// <summary>The full install: drivers are checked, then the application is replaced.</summary>
    LauncherOnly,

    /// <summary>The app-only update: the application is replaced, the drivers are not touched.</summary>
    AppOnly
}
