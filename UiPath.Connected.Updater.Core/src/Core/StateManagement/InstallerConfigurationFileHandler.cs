/*
 * Decides which installer configuration file the caller should read. With no path given, it
 * returns the fixed location from the application constants if a file exists there, and null
 * otherwise. With a path, it copies that file over the fixed location and returns the fixed
 * location. If the copy fails, it logs the error and returns the given path, so the caller can
 * still read the source file.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.StateManagement;

internal class InstallerConfigurationFileHandler : IInstallerConfigurationFileHandler
{
    private readonly IApplicationConstants _applicationConstants;
    private readonly IFileSystem _fileSystem;
    private readonly ILogger<InstallerConfigurationFileHandler> _logger;

    public InstallerConfigurationFileHandler(
        IApplicationConstants applicationConstants,
        IFileSystem fileSystem,
        ILogger<InstallerConfigurationFileHandler> logger)
    {
        _applicationConstants = applicationConstants;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public string GetInstallerConfigurationFile(string initialPath)
    {
        // A whitespace-only path counts as no path.
        if (string.IsNullOrWhiteSpace(initialPath))
        {
            if (_fileSystem.File.Exists(_applicationConstants.InstallerConfigFilePath))
            {
                return _applicationConstants.InstallerConfigFilePath;
            }
            return null;
        }
        try
        {
            // Overwrite is true, so an earlier copy at the fixed location is replaced.
            _fileSystem.File.Copy(initialPath, _applicationConstants.InstallerConfigFilePath, true);
            return _applicationConstants.InstallerConfigFilePath;
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Failed to copy installer configuration file from {InitialPath} to {DestinationPath}", initialPath, _applicationConstants.InstallerConfigFilePath);
            return initialPath;
        }
    }
}
