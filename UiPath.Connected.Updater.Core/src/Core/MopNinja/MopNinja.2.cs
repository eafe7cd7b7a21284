/*
 * Stops running processes whose executable lives in the installer folder for a given version. It
 * resolves the installer executable through IInstallerInstaller and lists matching files in that
 * folder. It pairs each file with a running process by main-module path, then kills the matches in
 * parallel and waits for them to exit. A missing path or folder, or no matching process, returns
 * an already completed task. Failures to inspect or kill a process are swallowed.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using System.Runtime.InteropServices;

using Microsoft.Extensions.Logging;

using UiPath.Connected.Updater.Core.Installation;

namespace UiPath.Connected.Updater.Core.MopNinja;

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
        var installerExecutable = _installerInstaller.GetInstallerExecutableNameForVersion(installerVersion);
        // An empty path, or a folder that isn't there, means nothing is staged to stop.
        if (string.IsNullOrEmpty(installerExecutable))
        {
            return Task.CompletedTask;
        }

        var installerDirectory = _fileSystem.Path.GetDirectoryName(installerExecutable);

        if (installerDirectory == null || !_fileSystem.Directory.Exists(installerDirectory))
        {
            return Task.CompletedTask;
        }

        var directory = _fileSystem.DirectoryInfo.New(installerDirectory);
        // Match executables by name: on Windows every "*.exe" in the installer directory;
        // elsewhere the installer executable's own file name.
        var searchPattern = RuntimeInformation.IsOSPlatform(OSPlatform.Windows)
            ? "*.exe"
            : _fileSystem.Path.GetFileName(installerExecutable);
        var executablesToKill = directory.GetFiles(searchPattern)
            .Select(fi => fi.FullName)
            .ToArray();
        _logger.LogTrace("Executables to kill: {ExecutablesList}", string.Join(" ", executablesToKill));

        // Only processes whose main module has a file name are kept. Reading the module throws for
        // some processes, and those are dropped here so the later lookup sees readable ones.
        var processes = Process.GetProcesses().Where(p =>
        {
            try
            {
                if (p.MainModule?.FileName is not null)
                {
                    return true;
                }
            }
            catch (Exception)
            {
                // Some processes will raise when you check the module (e.g. admin processes), so we assume we don't
                // care about them
                return false;
            }

            return false;
        }).ToArray();

        var processesToKill = new List<Process>();

        foreach (var executable in executablesToKill)
        {
            // At most one process is picked per executable path: the first whose main module file
            // name equals it under ordinal, case-sensitive string comparison.
            var process = processes.FirstOrDefault(p =>
            {
                try
                {
                    if (p.MainModule!.FileName == executable)
                    {
                        return true;
                    }
                }
                catch
                {
                    return false;
                }

                return false;
            });

            if (process != null)
            {
                processesToKill.Add(process);
            }
        }

        if (processesToKill.Count == 0)
        {
            return Task.CompletedTask;
        }

        _logger.LogTrace("Killing {ProcessCount} processes...", processesToKill.Count);
        // Each kill runs on its own pool task and then waits for exit. Errors, such as a process
        // that has already exited, are ignored, so the returned task completes once every attempt
        // has ended.
        var killTasksHelper = processesToKill.Select(p => Task.Run(() =>
        {
            try
            {
                _logger.LogTrace("Killing {ProcessName}...", p.ProcessName);
                p.Kill();
                p.WaitForExit();
            }
            catch
            {
                // ignored
            }
        }));
        return Task.WhenAll(killTasksHelper);
    }
}
