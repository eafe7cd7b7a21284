using System;

namespace UiPath.Connected.Updater.Shared.EnvironmentVariables;

public interface IEnvironmentVariableService
{
    int GetPollingMilliseconds();

    bool IsDebugTelemetryEnabled();

    bool ShouldSkipInstallerValidation();

    string GetChannel();

    /// <summary>
    /// Gets the channel list override from environment variable, or null if not set.
    /// </summary>
    string? GetChannelsList();
    bool IsCertRevocationOffline();
    /// <summary>
    /// Null when no override is set; the host DefaultDelay is used then.
    /// </summary>
    TimeSpan? GetDefaultDelayOverride();

    /// <summary>
    /// Gets the postpone time override (in seconds) from environment variable.
    /// </summary>
    int? GetPostponeDaySeconds();
}
