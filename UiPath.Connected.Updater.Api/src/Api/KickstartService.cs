using System.Diagnostics;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Api.FileSystem;
using UiPath.Connected.Updater.Api.Processes;

namespace UiPath.Connected.Updater.Api;

/// <summary>
/// Chooses how to start the updater from the platform status and OS, and reports which path was
/// taken.
/// </summary>
internal class KickstartService : IKickstartService
{
    private readonly IFileSystemAbstraction _fileSystem;
    private readonly IProcessStarter _processStarter;
    private readonly IConfigurationService _configurationService;
    private readonly bool _isMacOs;

    // See also: https://learn.microsoft.com/en-us/windows/win32/debug/system-error-codes--1000-1299-
    private const int ERROR_SERVICE_ALREADY_RUNNING = 1056;

    public KickstartService(
        IFileSystemAbstraction fileSystem,
        IProcessStarter processStarter,
        IConfigurationService configurationService)
        : this(fileSystem, processStarter, configurationService, RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
    {
    }

    /// <summary>
    /// The OS flag is injected here so the macOS branch can be chosen without detecting the real
    /// platform.
    /// </summary>
    internal KickstartService(
        IFileSystemAbstraction fileSystem,
        IProcessStarter processStarter,
        IConfigurationService configurationService,
        bool isMacOs)
    {
        _fileSystem = fileSystem;
        _processStarter = processStarter;
        _configurationService = configurationService;
        _isMacOs = isMacOs;
    }

    public KickstartResult KickstartConnectedUserHost(ConnectedPlatformStatus platformStatus)
    {
        // This check runs before the macOS one, so the traditional platform reports
        // NotUsingConnectedPlatform on every OS.
        if (platformStatus == ConnectedPlatformStatus.UsingTraditionalPlatform)
        {
            // No need to kickstart.
            return KickstartResult.NotUsingConnectedPlatform;
        }

        if (_isMacOs)
        {
            // On macOS, LaunchAgent handles the kickstart.
            return KickstartResult.ManagedByLaunchd;
        }

        if (platformStatus == ConnectedPlatformStatus.UsingConnectedPerMachine)
        {
            return KickstartConnectedService();
        }

        // Note: this is only applicable on Windows.
        var updaterAppPath = _configurationService.Get(perUserMode: true).GetUpdaterAppPath();
        // A missing per-user app is reported as a failure, not as a skip.
        if (!_fileSystem.File.Exists(updaterAppPath))
        {
            // No need to kickstart if there is no app.
            return KickstartResult.FailedToKickstartConnectedPerUser;
        }

        // This works on Windows, but it wouldn't work in a .NET Core project if we wanted to make Studio
        // cross-platform (Windows and macOS).
        using var process = _processStarter.Start(new ProcessStartInfo
        {
            FileName = updaterAppPath,
            Arguments = "start -perUser",
        });
        // Success is reported as soon as Start returns; the app's exit code is never checked.
        return KickstartResult.KickstartedConnectedPerUser;
    }

    private KickstartResult KickstartConnectedService()
    {
        // This works on Windows, so we are limited by what works on the Connected Updater Service.
        using var process = _processStarter.Start(new ProcessStartInfo
        {
            FileName = "sc",
            Arguments = "start UiPath.Connected.Updater.Service",
        });
        if (process == null)
        {
            // Process couldn't be started, very unlikely.
            return KickstartResult.FailedToKickstartConnectedPerMachine;
        }

        // Blocks the caller until sc exits, because the result depends on its exit code.
        process.WaitForExit();
        // Only exit codes 0 and 1056 lead to a success path; any other code is a failure.
        return process.ExitCode switch
        {
            // Success!
            0 => KickstartResult.KickstartedConnectedPerMachine,

            // The service is already running, most likely due to consecutive clicks on At a Glance
            // or multiple tabs open. Just invoke the app instead.
            ERROR_SERVICE_ALREADY_RUNNING => KickstartConnectedServiceViaApp(),

            // Any other, unknown error.
            _ => KickstartResult.FailedToKickstartConnectedPerMachine
        };
    }

    /// <summary>
    /// Fallback when the service is already running, using the per-machine configuration.
    /// </summary>
    private KickstartResult KickstartConnectedServiceViaApp()
    {
        // Use app in perMachine mode.
        var updaterAppPath = _configurationService.Get(perUserMode: false).GetUpdaterAppPath();
        if (!_fileSystem.File.Exists(updaterAppPath))
        {
            // No need to kickstart if there is no app.
            return KickstartResult.FailedToKickstartConnectedPerMachine;
        }

        using var process = _processStarter.Start(new ProcessStartInfo
        {
            FileName = updaterAppPath,
            Arguments = "start",
        });
        return KickstartResult.KickstartedConnectedPerMachine;
    }
}
