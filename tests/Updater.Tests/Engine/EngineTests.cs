/*
 * Tests the composed macOS updater. First, the core, download and host registrations must form a
 * graph the container can validate. Then the engine, state manager and configuration provider from
 * MacOsUpdaterComposition must behave correctly across restarts. A restart is modelled by
 * disposing one provider and building another after the same NewHome call, so values seen by the
 * second provider came from files. One test overwrites the state file with broken JSON to exercise
 * recovery.
 */
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.MacOS.Updater.MacOsHost;
using UiPath.Connected.MacOS.Updater.Shared;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Download.DependencyInjection;
using UiPath.Connected.Updater.Download.WebDownload;
using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.ServicesConfiguration;
using Xunit;

namespace Updater.Tests.Engine;

public class EngineTests
{
    [Fact]
    public void ServiceGraphOfCoreDownloadsAndHostValidates()
    {
        TestEnvironment.NewHome();
        IServiceCollection services = new ServiceCollection();
        services.AddSingleton<IUpdaterService>(UpdaterService.Create(true));
        services.AddSingleton<ICoreHostConstants>(new MacOsCoreHostConstants(true));
        services.AddSingleton<IMessageHandlerProvider, DummyMessageHandlerProvider>();
        // Both module lists are added before AddMacOsServiceOverrides, and the assertion below
        // expects IAuthenticode to come out as MacOsCodeSignature.
        foreach (var descriptor in new UpdaterCoreConfiguration().GetRegisteredServices().Concat(new UpdaterDownloadConfiguration().GetRegisteredServices()))
        {
            services.Add(descriptor);
        }
        services.AddMacOsServiceOverrides();

        // ValidateOnBuild makes BuildServiceProvider throw when any registration cannot be
        // constructed, and ValidateScopes rejects scoped services resolved from the root, so the
        // build is itself the main check.
        using var provider = services.BuildServiceProvider(new ServiceProviderOptions { ValidateOnBuild = true, ValidateScopes = true });
        Assert.IsType<MacOsCodeSignature>(provider.GetRequiredService<UiPath.Connected.Updater.Core.Authenticode.IAuthenticode>());
    }

    [Fact]
    public async Task UnconfiguredEngineStartsPausedAndFollowsTheLoop()
    {
        TestEnvironment.NewHome();
        using var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true);
        var engine = provider.GetRequiredService<IEngine>();

        // With no configuration passed to CreateServiceProvider, ApplyStartPosture starts the
        // engine loop but leaves it paused; Resume and Pause then flip IsPaused.
        await MacOsDaemonHost.ApplyStartPosture(provider, perUser: true);
        Assert.True(engine.IsRunning);
        Assert.True(engine.IsPaused);

        await engine.Resume();
        Assert.False(engine.IsPaused);
        await engine.Pause();
        Assert.True(engine.IsPaused);

        // Stop is followed by awaiting WaitForLoopFinished, bounded at 30 seconds (WaitAsync
        // throws TimeoutException beyond that), before IsRunning is expected to be false.
        engine.Stop();
        await engine.WaitForLoopFinished.WaitAsync(TimeSpan.FromSeconds(30));
        Assert.False(engine.IsRunning);
    }

    [Fact]
    public void StateReadsBackAfterARestartAndACorruptFileFallsBackToItsBackup()
    {
        TestEnvironment.NewHome();
        string stateFile;
        using (var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true))
        {
            var state = provider.GetRequiredService<IStateManager>();
            state.AddKeyData("FIRST", "one");
            state.AddKeyData("SECOND", "two");
            stateFile = provider.GetRequiredService<IApplicationConstants>().StateFilePath;
        }

        using (var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true))
        {
            var state = provider.GetRequiredService<IStateManager>();
            Assert.Equal(("one", "two"), (state.GetKeyData("FIRST"), state.GetKeyData("SECOND")));
            Assert.Equal(StateLoadStatus.Loaded, state.LoadStatus);
        }

        // Unparsable text replaces the state file; the next load still returns "one" for FIRST and
        // reports CorruptRecoveredFromBackup as its LoadStatus.
        File.WriteAllText(stateFile, "{ not json");
        using (var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true))
        {
            var state = provider.GetRequiredService<IStateManager>();
            Assert.Equal("one", state.GetKeyData("FIRST"));
            Assert.Equal(StateLoadStatus.CorruptRecoveredFromBackup, state.LoadStatus);
        }
    }

    [Fact]
    public void AnEmptyConfigurationReplacesTheSavedOneAcrossARestart()
    {
        TestEnvironment.NewHome();
        using (var provider = MacOsUpdaterComposition.CreateServiceProvider(new Configuration("Stable", null, "http://127.0.0.1:9/channels.json"), perUser: true))
        {
            // An all-null configuration written over the saved Stable one must persist, so the
            // next provider, given no configuration of its own, reads a null ChannelName.
            provider.GetRequiredService<IConfigurationProvider>().SetConfiguration(new Configuration(null, null, null));
        }

        using (var provider = MacOsUpdaterComposition.CreateServiceProvider(null, perUser: true))
        {
            Assert.Null(provider.GetRequiredService<IConfigurationProvider>().GetConfiguration().ChannelName);
        }
    }
}
