/*
 * Stops processes launched from a staged Installer version. It resolves the version's executable
 * path through IInstallerInstaller and collects candidate executables in that folder. It then
 * matches them against running processes by main-module path and kills the matches in parallel.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Runtime.InteropServices;
using Microsoft.Extensions.Logging;
using UiPath.Connected.Updater.Core.Installation;

namespace UiPath.Connected.Updater.Core.MopNinja
{
    internal class MopNinja : IMopNinja
    {
        private readonly IInstallerInstaller _installerInstaller;
        private readonly IFileSystem _fileSystem;
        private readonly ILogger<MopNinja> _logger;

        public MopNinja(
            IInstallerInstaller installerInstaller,
            IFileSystem fileSystem,
            ILogger<MopNinja> logger)
        {
            _installerInstaller = installerInstaller;
            _fileSystem = fileSystem;
            _logger = logger;
        }

        public Task EnsureProcessesKilled(string installerVersion)
        {
            var installerExecutableName = _installerInstaller.GetInstallerExecutableNameForVersion(installerVersion);
            // Returns a completed task at once when there is no path, or no folder, to inspect.
            if (string.IsNullOrEmpty(installerExecutableName))
                return Task.CompletedTask;

            var installerDir = _fileSystem.Path.GetDirectoryName(installerExecutableName);
            if (installerDir == null || !_fileSystem.Directory.Exists(installerDir))
                return Task.CompletedTask;

            var directoryInfo = _fileSystem.DirectoryInfo.New(installerDir);
            // On Windows every .exe in the folder counts; elsewhere only the executable itself
            // does, such as the bundle's Contents/MacOS file.
            var installerExecutableFileName = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
                ? "*.exe" : _fileSystem.Path.GetFileName(installerExecutableName);
            var installerExecutables = directoryInfo.GetFiles(installerExecutableFileName)
                .Select(fi => fi.FullName).ToArray();

            _logger.LogTrace("Executables to kill: {ExecutablesList}", string.Join(" ", installerExecutables));

            // Processes whose main module cannot be read are dropped here, and the later match is
            // guarded again.
            var runningProcesses = Process.GetProcesses()
                .Where(p =>
                {
                    try
                    {
                        return p.MainModule!.FileName != null;
                    }
                    catch (Exception)
                    {
                        // for some apps, attempts to access MainModule throw various exceptions
                        return false;
                    }
                })
                .ToArray();

            List<Process> installerProcesses = [];

            foreach (var executable in installerExecutables)
            {
                // Paths are matched by exact string equality, and only the first matching process
                // per executable is kept.
                var installerProcess = runningProcesses.FirstOrDefault(p =>
                {
                    try
                    {
                        return p.MainModule!.FileName == executable;
                    }
                    catch
                    {
                        return false;
                    }
                });

                if (installerProcess != null)
                    installerProcesses.Add(installerProcess);
            }

            if (installerProcesses.Count == 0)
                return Task.CompletedTask;

            _logger.LogTrace("Killing {ProcessCount} processes...", installerProcesses.Count);
            // Each kill runs on a pool thread and waits for exit. Errors, such as a process that
            // has already gone, are swallowed, so the returned task completes once every attempt
            // has ended.
            return Task.WhenAll(installerProcesses.Select(p => Task.Run(() =>
            {
                try
                {
                    _logger.LogTrace("Killing {ProcessName}...", p.ProcessName);
                    p.Kill();
                    p.WaitForExit();
                }
                catch
                {
                    // ignore
                }

                return;
            })));
        }
    }
}
