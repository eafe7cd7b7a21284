/*
 * Maps package names to paths under the configured download folder and answers whether a package's
 * download is present. Every path lookup goes through GetLocalDownloadPath, which creates the
 * download folder if missing and sanitizes the package name. Because of that, even read-only
 * queries can create the folder.
 */
using System.IO.Abstractions;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.TemporaryDownloads;

internal class LocalDownloadsRepository : ILocalDownloads
{
    private readonly IFileSystem _fileSystem;
    private readonly IApplicationConstants _applicationConstants;
    private readonly ILogger<LocalDownloadsRepository> _logger;

    public LocalDownloadsRepository(
        IFileSystem fileSystem,
        IApplicationConstants applicationConstants,
        ILogger<LocalDownloadsRepository> logger)
    {
        _fileSystem = fileSystem;
        _applicationConstants = applicationConstants;
        _logger = logger;
    }

    public string? GetInstallFile(string packageName)
    {
        var fileDirectoryPath = GetLocalDownloadPath(packageName);
        // Here the package path is read as a directory. The result is null when the directory is
        // missing or holds no files; otherwise it is the first file enumerated, in an order the
        // file system decides.
        if (!_fileSystem.Directory.Exists(fileDirectoryPath))
        {
            return null;
        }

        var files = _fileSystem.Directory.EnumerateFiles(fileDirectoryPath);

        if (files.Count() == 0)
        {
            return null;
        }

        return files.FirstOrDefault();
    }

    public string GetLocalDownloadPath(string packageName)
    {
        EnsureDownloadFolder();

        var safeFileName = Sanitize(packageName);

        return _fileSystem.Path.Combine(_applicationConstants.DownloadFolderPath, safeFileName);
    }

    public void RemoveDownloadedFile(string packageName)
    {
        try
        {
            var filePath = GetLocalDownloadPath(packageName);
            // Failures are logged rather than rethrown, so removal never interrupts the caller.
            _fileSystem.File.Delete(filePath);
        }
        catch (Exception ex)
        {
            _logger.LogError(ex, "Exception thrown while removing a downloaded package: {packageName}", packageName);
        }
    }

    private void EnsureDownloadFolder()
    {
        if (!_fileSystem.Directory.Exists(_applicationConstants.DownloadFolderPath))
        {
            _fileSystem.Directory.CreateDirectory(_applicationConstants.DownloadFolderPath);
        }
    }

    private string Sanitize(string text)
    {
        // Invalid path and file-name characters become '_', for example "a/b" becomes "a_b". The
        // character sets come from the file system, so results can differ between platforms.
        var safeFileName = _fileSystem.Path.GetInvalidPathChars().Aggregate(text, (current, invalidChar) => current.Replace(invalidChar, '_'));
        return _fileSystem.Path.GetInvalidFileNameChars().Aggregate(safeFileName, (current, invalidChar) => current.Replace(invalidChar, '_'));
    }

    public bool IsDownloaded(string packageName)
    {
        var filePath = GetLocalDownloadPath(packageName);

        return _fileSystem.File.Exists(filePath);
    }
}
