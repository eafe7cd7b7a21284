/*
 * Immutable record holding a failed update's code, optional text and platform version, and UTC
 * failure time stored as a string.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public sealed record LastUpdateError(
    string Code,
    string? Text,
    string? PlatformVersion,
    string FailedAtUtc);
