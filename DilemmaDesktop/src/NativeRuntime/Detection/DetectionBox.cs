namespace DilemmaDesktop.NativeRuntime.Detection;

/// <summary>
/// Where the shot meter was found, in frame pixels; the other values mean nothing when Found is
/// false.
/// </summary>
public readonly record struct DetectionBox(bool Found, int X, int Y, int Width, int Height);
