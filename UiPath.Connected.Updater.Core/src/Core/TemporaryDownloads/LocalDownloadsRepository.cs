/*
 * Maps package names to paths under the configured download folder, and finds, checks or removes
 * what is stored there. Every public method goes through GetLocalDownloadPath, which creates the
 * download root if it is missing and sanitizes the package name, so each call can create that
 * folder. All file access uses the injected IFileSystem.
 */
using Microsoft.Extensions.Logging;
using System;
using System.IO.Abstractions;
using System.Linq;
using UiPath.Connected.Updater.Core.ApplicationConstants;

namespace UiPath.Connected.Updater.Core.TemporaryDownloads
{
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

        /// <summary>
        /// Returns null when the package folder is missing or empty; otherwise the first file the
        /// file system enumerates, in an order the call does not define.
        /// </summary>
        public string GetInstallFile(string packageName)
        {
            var folderPath = GetLocalDownloadPath(packageName);

            if (!_fileSystem.Directory.Exists(folderPath))
            {
                return null;
            }

            var files = _fileSystem.Directory.EnumerateFiles(folderPath);
            if (!files.Any())
            {
                return null;
            }

            return files.FirstOrDefault();
        }

        public string GetLocalDownloadPath(string packageName)
        {
            EnsureDownloadFolder();
            return _fileSystem.Path.Combine(_applicationConstants.DownloadFolderPath, Sanitize(packageName));
        }

        /// <summary>
        /// Any exception from building the path or deleting is logged and swallowed, so callers get
        /// no signal that nothing was removed.
        /// </summary>
        public void RemoveDownloadedFile(string packageName)
        {
            try
            {
                var downloadFolder = GetLocalDownloadPath(packageName);
                _fileSystem.File.Delete(downloadFolder);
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

        /// <summary>
        /// Replaces each invalid path and file-name character with an underscore, so the name stays
        /// a single path segment; on Windows, 'pkg/1:2' becomes 'pkg_1_2'.
        /// </summary>
        private string Sanitize(string text)
        {
            foreach (var invalidChar in _fileSystem.Path.GetInvalidPathChars())
            {
                text = text.Replace(invalidChar, '_');
            }

            foreach (var invalidChar in _fileSystem.Path.GetInvalidFileNameChars())
            {
                text = text.Replace(invalidChar, '_');
            }

            return text;
        }

        /// <summary>
        /// True only when a file exists at exactly the sanitized package path.
        /// </summary>
        public bool IsDownloaded(string packageName)
        {
            var path = GetLocalDownloadPath(packageName);
            return _fileSystem.File.Exists(path);
        }
    }
}
