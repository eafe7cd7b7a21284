using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using Xunit;

namespace Updater.Tests.Api;

public class SettingsTests
{
    [Fact]
    public void WrittenSettingsReadBackAndAreRemoved()
    {
        var id = Guid.NewGuid().ToString();
        using (var service = UpdaterService.Create(true))
        {
            service.WriteSettings(id, new UpdaterApi { TelemetryDisabled = false, TelemetryConnectionString = "InstrumentationKey=x", UpdaterAppPath = "/opt/updater-cli" });
        }

        using (var service = UpdaterService.Create(true))
        {
            Assert.Equal(id, service.GetInstallationId());
            Assert.True(service.IsTelemetryEnabled());
            Assert.Equal("/opt/updater-cli", service.GetUpdaterAppPath());
            Assert.True(service.IsUsingConnectedPlatform());
            service.RemoveSettings();
        }

        using (var service = UpdaterService.Create(true))
        {
            Assert.False(service.IsUsingConnectedPlatform());
            Assert.False(service.IsTelemetryEnabled());
        }
    }
}
