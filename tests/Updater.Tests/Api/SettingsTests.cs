/*
 * Checks that updater settings survive a reload through UpdaterService and ConfigurationService.
 * In the first test, one instance writes the settings and is disposed. Fresh instances then read
 * the settings back, and after RemoveSettings they must report telemetry and connected-platform
 * use as off. The second test plants an id at the legacy path. EnsureInstallationId must report
 * that legacy source, and the store must afterwards resolve the same id from the stable file.
 */
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Api.FileSystem;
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

        // A second instance is created only after the writer is disposed, so these assertions read
        // what was persisted.
        using (var service = UpdaterService.Create(true))
        {
            Assert.Equal(id, service.GetInstallationId());
            // TelemetryDisabled was written as false, so telemetry reads as enabled here; after
            // RemoveSettings the same call returns false.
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

    [Fact]
    public void ALegacyInstallationIdIsMovedToTheStableFile()
    {
        TestEnvironment.NewHome();
        var service = new ConfigurationService(new FileSystemAbstraction(), useHostnameFreeInstallationId: true);
        var store = service.CreateInstallationIdStore(true);
        var id = Guid.NewGuid().ToString();
        InstallationIdFile.WriteAtomically(new FileSystemAbstraction(), store.CurrentLegacyPath, id, overwrite: false);

        Assert.Equal(InstallationIdSource.CurrentHostnameLegacy, service.EnsureInstallationId(true).Source);
        var resolved = store.ResolveDetailed();
        Assert.Equal((id, InstallationIdSource.StableFile), (resolved.Id, resolved.Source));
    }
}
