namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// The last failed platform update, persisted so it can be reported.
/// </summary>
/// <param name="Code">The failure code.</param>
/// <param name="Text">The failure text, possibly empty.</param>
/// <param name="PlatformVersion">The platform version that failed; keys de-duplication.</param>
/// <param name="FailedAtUtc">ISO-8601; null when the stored record omits it.</param>
public sealed record LastUpdateError(string Code, string Text, string PlatformVersion, string? FailedAtUtc);
