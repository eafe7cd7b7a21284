/*
 * Declares the environment-variable settings the updater reads. The channel, channels-list,
 * delay-override and postpone-seconds results are nullable, so each may come back empty.
 */
namespace UiPath.Connected.Updater.Shared.EnvironmentVariables;

public interface IEnvironmentVariableService
{
    int GetPollingMilliseconds();
    bool IsDebugTelemetryEnabled();
    bool ShouldSkipInstallerValidation();
    string? GetChannel();
    string? GetChannelsList();
    bool IsCertRevocationOffline();
    TimeSpan? GetDefaultDelayOverride();
    int? GetPostponeDaySeconds();
}
