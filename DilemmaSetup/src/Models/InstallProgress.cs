namespace DilemmaSetup.Models;

/// <summary>
/// One progress report of the install; Percent is null while a step has no measurable progress.
/// </summary>
public sealed record InstallProgress(string Status, string Detail, double? Percent = null);
