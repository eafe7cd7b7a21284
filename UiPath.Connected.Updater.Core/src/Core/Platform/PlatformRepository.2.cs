/*
 * Stores platform manifests as per-version JSON files in the platform storage folder and tracks
 * the current and target platform versions as keys in IStateManager. Create parses the manifests
 * into a Platform, writes both files under the version taken from the updater manifest, and
 * records the installer manifest path. GetPlatform, GetCurrentPlatform and GetTargetPlatform
 * rebuild a Platform from those saved files. Every Platform built here shares the repository's
 * dependencies and restores its own saved install status when it is constructed.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO.Abstractions;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Core.Telemetry;

namespace UiPath.Connected.Updater.Core.Platform;

internal class PlatformRepository : IPlatformRepository
{
    private const string CURRENT_PLATFORM_VERSION_KEY = "Current_Platform";
    /// <summary>
    /// nameof returns the constant's own name, so the key string is "TARGET_PLATFORM_VERSION_KEY".
    /// </summary>
    private const string TARGET_PLATFORM_VERSION_KEY = $"{nameof(TARGET_PLATFORM_VERSION_KEY)}";
    private readonly IStateManager _stateManager;
    private readonly IFileSystem _fileSystem;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly ITelemetry _telemetry;
    private readonly IPlatformService _platformService;
    private readonly ILogger<Platform> _platformLogger;
    private readonly string _platformStorageFolder;

    public PlatformRepository(IStateManager stateManager, IFileSystem fileSystem, IApplicationConstants applicationConstants,
        IDelayCoordinator delayCoordinator, IMsiRetryCooldown msiRetryCooldown,
        ITelemetry telemetry, IPlatformService platformService, ILogger<Platform> platformLogger)
    {
        _stateManager = stateManager;
        _fileSystem = fileSystem;
        _delayCoordinator = delayCoordinator;
        _msiRetryCooldown = msiRetryCooldown;
        _telemetry = telemetry;
        _platformService = platformService;
        _platformStorageFolder = applicationConstants.PlatformStorageFolder;
        _platformLogger = platformLogger;
    }

    /// <summary>
    /// Returns null when no current version is recorded or either manifest file is missing.
    /// Otherwise the status is forced to Completed, overriding any cached status the constructor
    /// restored.
    /// </summary>
    public IPlatform? GetCurrentPlatform()
    {
        var version = GetCurrentPlatformVersion();
        if(string.IsNullOrEmpty(version))
        {
            return null;
        }
        var platform = GetPlatform(version);
        if(platform is null)
        {
            return null;
        }
        platform.Status = PlatformStatus.Completed;
        return platform;
    }

    /// <summary>
    /// Both files must exist; if either is missing the result is null, and the installer manifest
    /// may already have been read by then.
    /// </summary>
    public (string InstallerManifest, string UpdaterManifest)? GetPlatformFiles(string platformVersion)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            return null;
        }
        var installerManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetInstallerManifestFileName(platformVersion));
        if(_fileSystem.File.Exists(installerManifestPath) is false)
        {
            return null;
        }
        var installerManifest = _fileSystem.File.ReadAllText(installerManifestPath);
        
        var updaterManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetUpdaterManifestFileName(platformVersion));
        if(_fileSystem.File.Exists(updaterManifestPath) is false)
        {
            return null;
        }
        var updaterManifest = _fileSystem.File.ReadAllText(updaterManifestPath);
        return new(installerManifest, updaterManifest);
    }

    /// <summary>
    /// Empty arguments throw ArgumentNullException, even for empty strings. The folder is created
    /// if needed, and WriteAllText overwrites files already saved for the same version.
    /// </summary>
    public void SavePlatformFiles(string platformVersion, string installerManifest, string updaterManifest)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            throw new ArgumentNullException(nameof(platformVersion));
        }
        if (string.IsNullOrEmpty(installerManifest))
        {
            throw new ArgumentNullException(nameof(installerManifest));
        }
        if(string.IsNullOrEmpty(updaterManifest))
        {
            throw new ArgumentNullException(nameof(updaterManifest));
        }

        if (_fileSystem.Directory.Exists(_platformStorageFolder) is false)
        {
            _fileSystem.Directory.CreateDirectory(_platformStorageFolder);
        }
        var manifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetInstallerManifestFileName(platformVersion));
        _fileSystem.File.WriteAllText(manifestPath, installerManifest);
        var updaterManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetUpdaterManifestFileName(platformVersion));
        _fileSystem.File.WriteAllText(updaterManifestPath, updaterManifest);
    }

    public void SetCurrentPlatformVersion(string platformVersion)
    {
        if(string.IsNullOrEmpty(platformVersion))
        {
            throw new ArgumentNullException(nameof(platformVersion));
        }
        _stateManager.AddKeyData(CURRENT_PLATFORM_VERSION_KEY, platformVersion);
    }

    public string? GetCurrentPlatformVersion()
    {
        return _stateManager.GetKeyData(CURRENT_PLATFORM_VERSION_KEY);
    }

    private static string GetInstallerManifestFileName(string platformVersion) => $"platform.installer.manifest.{platformVersion}.json";

    private static string GetUpdaterManifestFileName(string platformVersion) => $"platform.updater.manifest.{platformVersion}.json";

    /// <summary>
    /// Unlike GetPlatformFiles, an empty version throws here, while missing files still give null.
    /// </summary>
    public IPlatform? GetPlatform(string platformVersion)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            throw new ArgumentNullException(nameof(platformVersion));
        }
        var files = GetPlatformFiles(platformVersion);
        if (files != null)
        {
            var platform = CreatePlatform(files.Value.InstallerManifest, files.Value.UpdaterManifest);
            platform.InstallerManifestPath = GetInstallerManifestPath(platformVersion);
            return platform;
        }
        return null;
    }

    /// <summary>
    /// Parsing comes first, so malformed manifests throw before any file is written. The files are
    /// then saved under the PlatformVersion read from the updater manifest.
    /// </summary>
    public IPlatform Create(string installerManifest, string updaterManifest)
    {
        var platform = CreatePlatform(installerManifest, updaterManifest);

        SavePlatformFiles(platform.PlatformVersion, installerManifest, updaterManifest);
        platform.InstallerManifestPath = GetInstallerManifestPath(platform.PlatformVersion);
        return platform;
    }

    private Platform CreatePlatform(string installerManifest, string updaterManifest)
    {
        return new Platform(installerManifest, updaterManifest, _stateManager, _delayCoordinator, _msiRetryCooldown, _telemetry, _platformService, _platformLogger);
    }

    public string GetInstallerManifestPath(string platformVersion)
    {
        return _fileSystem.Path.Combine(_platformStorageFolder, GetInstallerManifestFileName(platformVersion));
    }
    /// <summary>
    /// Only null is checked here; an empty saved version reaches GetPlatformFiles, which returns
    /// null for it.
    /// </summary>
    public IPlatform? GetTargetPlatform()
    {
        var targetPlatformVersion = _stateManager.GetKeyData(TARGET_PLATFORM_VERSION_KEY);
        if(targetPlatformVersion is null)
        {
            return null;
        }

        var files = GetPlatformFiles(targetPlatformVersion);
        if(files is null)
        {
            return null;
        }

        var platform = CreatePlatform(files.Value.InstallerManifest, files.Value.UpdaterManifest);
        platform.InstallerManifestPath = GetInstallerManifestPath(targetPlatformVersion);
        return platform;
    }

    /// <summary>
    /// Passing null removes the stored target version instead of saving an empty value.
    /// </summary>
    public void SetTargetPlatformVersion(string? platformVersion)
    {
        if (platformVersion is not null)
        {
            _stateManager.AddKeyData(TARGET_PLATFORM_VERSION_KEY, platformVersion);
        }
        else
        {
            _stateManager.RemoveKeyData(TARGET_PLATFORM_VERSION_KEY);
        }
    }
}
