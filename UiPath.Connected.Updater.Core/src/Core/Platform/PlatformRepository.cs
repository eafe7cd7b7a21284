/*
 * Stores platform manifests as JSON files in the platform storage folder and builds Platform
 * objects from them. Two keys in the state manager name the current and the target platform
 * version. A lookup reads the key, loads both manifest files for that version and constructs a
 * Platform with the services the repository holds. Create parses the manifests first and only then
 * saves them under the version the updater manifest declares, so a later GetPlatform for that
 * version can find them.
 */
using Microsoft.Extensions.Logging;
using System.IO.Abstractions;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Delay;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Client.Telemetry;

namespace UiPath.Connected.Updater.Core.Platform;

internal class PlatformRepository : IPlatformRepository
{
    /// <summary>
    /// Holds the version of the installed platform, while TARGET_PLATFORM_VERSION_KEY holds the
    /// version being moved to; both are separate from each platform's own status key.
    /// </summary>
    private const string CURRENT_PLATFORM_VERSION_KEY = "Current_Platform";
    private const string TARGET_PLATFORM_VERSION_KEY = "TARGET_PLATFORM_VERSION_KEY";
    private readonly IStateManager _stateManager;
    private readonly IFileSystem _fileSystem;
    private readonly IDelayCoordinator _delayCoordinator;
    private readonly IMsiRetryCooldown _msiRetryCooldown;
    private readonly ITelemetry _telemetry;
    private readonly IPlatformService _platformService;
    /// <summary>
    /// Typed for Platform because it is handed to each Platform this repository creates.
    /// </summary>
    private readonly ILogger<Platform> _platformLogger;

    private readonly string _platformStorageFolder;

    public PlatformRepository(IStateManager stateManager, IFileSystem fileSystem, IApplicationConstants applicationConstants, IDelayCoordinator delayCoordinator, IMsiRetryCooldown msiRetryCooldown, ITelemetry telemetry, IPlatformService platformService, ILogger<Platform> platformLogger)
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
    /// Returns null when no current version is stored or either manifest file is missing. Status is
    /// forced to Completed, overriding any status the Platform restored from state, because this
    /// version is recorded as the installed one.
    /// </summary>
    public IPlatform? GetCurrentPlatform()
    {
        string? platformVersion = GetCurrentPlatformVersion();
        if (string.IsNullOrEmpty(platformVersion))
        {
            return null;
        }

        IPlatform? platform = GetPlatform(platformVersion);
        if (platform == null)
        {
            return null;
        }

        platform.Status = PlatformStatus.Completed;
        return platform;
    }

    /// <summary>
    /// Returns null rather than throwing for an empty version or a missing file. The installer file
    /// is read before the updater file's existence is checked. Example: version 2.1.0 reads
    /// platform.installer.manifest.2.1.0.json and platform.updater.manifest.2.1.0.json from the
    /// storage folder.
    /// </summary>
    public (string installerManifest, string updaterManifest)? GetPlatformFiles(string platformVersion)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            return null;
        }

        var installerManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetInstallerManifestFileName(platformVersion));
        if (!_fileSystem.File.Exists(installerManifestPath))
        {
            return null;
        }

        var installerManifest = _fileSystem.File.ReadAllText(installerManifestPath);

        var updaterManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetUpdaterManifestFileName(platformVersion));
        if (!_fileSystem.File.Exists(updaterManifestPath))
        {
            return null;
        }
        var updaterManifest = _fileSystem.File.ReadAllText(updaterManifestPath);

        return (installerManifest, updaterManifest);
    }

    /// <summary>
    /// Empty strings are rejected with ArgumentNullException as well as null. Existing files for
    /// the same version are overwritten.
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

        if (string.IsNullOrEmpty(updaterManifest))
        {
            throw new ArgumentNullException(nameof(updaterManifest));
        }
            
        // If the directory doesn't exist, create it
        if (!_fileSystem.Directory.Exists(_platformStorageFolder))
        {
            _fileSystem.Directory.CreateDirectory(_platformStorageFolder);
        }

        var installerManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetInstallerManifestFileName(platformVersion));
        _fileSystem.File.WriteAllText(installerManifestPath, installerManifest);

        var updaterManifestPath = _fileSystem.Path.Combine(_platformStorageFolder, GetUpdaterManifestFileName(platformVersion));
        _fileSystem.File.WriteAllText(updaterManifestPath, updaterManifest);
    }

    public void SetCurrentPlatformVersion(string platformVersion)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            throw new ArgumentNullException(nameof(platformVersion));
        }

        // Replaces the previous current version; GetCurrentPlatform reads it back.
        _stateManager.AddKeyData(CURRENT_PLATFORM_VERSION_KEY, platformVersion);
    }

    public string? GetCurrentPlatformVersion() => _stateManager.GetKeyData(CURRENT_PLATFORM_VERSION_KEY);

    #region Private statics

    private static string GetInstallerManifestFileName(string platformVersion)
    {
        return $"platform.installer.manifest.{platformVersion}.json";
    }

    private static string GetUpdaterManifestFileName(string platformVersion)
    {
        return $"platform.updater.manifest.{platformVersion}.json";
    }

    #endregion

    /// <summary>
    /// Unlike GetPlatformFiles, this throws on an empty version. The returned Platform keeps
    /// whatever status it restored from state.
    /// </summary>
    public IPlatform? GetPlatform(string platformVersion)
    {
        if (string.IsNullOrEmpty(platformVersion))
        {
            throw new ArgumentNullException(nameof(platformVersion));
        }

        var platformFiles = GetPlatformFiles(platformVersion);
        if (platformFiles != null)
        {
            var (installerManifest, updaterManifest) = platformFiles.Value;
            var platform = CreatePlatform(installerManifest, updaterManifest);
            platform.InstallerManifestPath = GetInstallerManifestPath(platformVersion);
            return platform;
        }

        return null;
    }

    /// <summary>
    /// Constructing the Platform first means malformed manifests throw before any file is written.
    /// The files are saved under platform.PlatformVersion, which comes from the updater manifest
    /// and not from the caller.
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
    /// Only a missing key returns null directly; an empty stored version or missing files give null
    /// through GetPlatformFiles. The Platform keeps its saved status, so an interrupted target
    /// install can resume.
    /// </summary>
    public IPlatform? GetTargetPlatform()
    {
        string? targetPlatformVersion = _stateManager.GetKeyData(TARGET_PLATFORM_VERSION_KEY);

        if (targetPlatformVersion == null)
        {
            return null;
        }

        var platformFiles = GetPlatformFiles(targetPlatformVersion);

        if (!platformFiles.HasValue)
        {
            return null;
        }

        var (installerManifest, updaterManifest) = platformFiles.Value;
        var platform = CreatePlatform(installerManifest, updaterManifest);
        platform.InstallerManifestPath = GetInstallerManifestPath(targetPlatformVersion);

        return platform;
    }

    /// <summary>
    /// Passing null removes the target key rather than storing an empty value.
    /// </summary>
    public void SetTargetPlatformVersion(string? platformVersion)
    {
        if (platformVersion != null)
        {
            _stateManager.AddKeyData(TARGET_PLATFORM_VERSION_KEY, platformVersion);
        }
        else
        {
            _stateManager.RemoveKeyData(TARGET_PLATFORM_VERSION_KEY);
        }
    }
}
