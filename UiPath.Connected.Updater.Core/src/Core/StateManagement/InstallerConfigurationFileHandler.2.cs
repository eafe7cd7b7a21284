/*
 * Resolves which installer configuration file to use. With no path given, it returns the fixed
 * configured location if a file exists there, or null otherwise. With a path, it copies that file
 * over the fixed location and returns the fixed location, falling back to the given path when the
 * copy fails.
 */
using System;
using System.IO.Abstractions;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.StateManagement;

internal class InstallerConfigurationFileHandler : IInstallerConfigurationFileHandler
{
    private readonly IApplicationConstants _applicationConstants;
    private readonly IFileSystem _fileSystem;
    private readonly Microsoft.Extensions.Logging.ILogger<InstallerConfigurationFileHandler> _logger;

    public InstallerConfigurationFileHandler(IApplicationConstants applicationConstants, IFileSystem fileSystem, Microsoft.Extensions.Logging.ILogger<InstallerConfigurationFileHandler> logger)
    {
        _applicationConstants = applicationConstants;
        _fileSystem = fileSystem;
        _logger = logger;
    }

    public string? GetInstallerConfigurationFile(string? initialPath)
    {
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
            // The copy overwrites any earlier file already at the destination.
            _fileSystem.File.Copy(initialPath, _applicationConstants.InstallerConfigFilePath, true);
            return _applicationConstants.InstallerConfigFilePath;
        }
        catch (Exception e)
        {
            _logger.LogError(e, "Failed to copy installer configuration file from {InitialPath} to {DestinationPath}", initialPath, _applicationConstants.InstallerConfigFilePath);
            // The caller still gets a usable path: if copying a.json fails, a.json itself is
            // returned instead of the destination, and the error is only logged.
            return initialPath;
        }
    }
}
