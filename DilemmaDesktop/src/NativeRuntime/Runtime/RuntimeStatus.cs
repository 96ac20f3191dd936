/*
 * Immutable snapshot of runtime state: whether it runs, mode and controller names, capture and
 * detection rates, frame counts and an optional last error.
 */
using System.Runtime.CompilerServices;
using DilemmaDesktop.NativeRuntime.Capture;
using DilemmaDesktop.NativeRuntime.Detection;
using DilemmaDesktop.NativeRuntime.Input;
using DilemmaDesktop.NativeRuntime.Preview;
using OpenCvSharp;

namespace DilemmaDesktop.NativeRuntime.Runtime;

public sealed record RuntimeStatus(
    bool Running,
    string Mode,
    string Controller,
    double CaptureFps,
    double DetectionFps,
    long FramesCaptured,
    long FramesDetected,
    string? LastError = null);
