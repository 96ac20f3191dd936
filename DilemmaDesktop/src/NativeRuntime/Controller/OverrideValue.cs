/*
 * Immutable record tagging a value with owner, priority and sequence number.
 */
namespace DilemmaDesktop.NativeRuntime.Controller;

public sealed record OverrideValue<T>(T Value, string Owner, int Priority, long Sequence);
