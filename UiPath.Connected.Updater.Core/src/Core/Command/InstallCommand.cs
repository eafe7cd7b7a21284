/*
 * Runs an install through the engine, either interactively or silently, and turns a failing
 * outcome into the command's result. On success it resumes the engine or starts its polling.
 * IsExclusive is overridden to true.
 */
using System;
using System.Threading.Tasks;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Common;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Communication;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

internal class InstallCommand : BaseCommand<InstallRequest>
{
    public InstallCommand(InstallRequest? request = null) : base(request) { }

    public override bool IsExclusive => true;

    /// <summary>
    /// Null gives an empty message; a value gives text with both the enum name and its number.
    /// </summary>
    internal static string DescribeInstallerFailure(InstallerExitCodes? installerExitCode)
    {
        return !installerExitCode.HasValue
            ? string.Empty
            : $"The Installer failed with exit code {installerExitCode.Value} ({(int)installerExitCode.Value}).";
    }

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetRequiredService<IEngine>();

        int exitCode;
        // A restarted interactive install passes null in place of CallerId; the silent path
        // receives the Restarted flag itself.
        if (Request!.Interactive)
            exitCode = await engine.PerformInteractiveInstall(Request.Restarted ? null : CallerId);
        else
            exitCode = await engine.PerformSilentInstall(Request.Restarted);

        if (exitCode != 0)
        {
            if (exitCode == 48)
                exitCode = 0; // don't fail the process if the installer was cancelled

            // Only INSTALLER_ERROR fetches the installer's last exit code for the message; other
            // codes return with empty output. A cancel (48, now 0) also returns here, so resume
            // and polling are skipped.
            return new(exitCode == UpdaterLocalExitCodes.INSTALLER_ERROR ? DescribeInstallerFailure(serviceProvider.GetRequiredService<ISetupCommunication>().LastInstallerExitCode) : string.Empty, exitCode);
        }

        // An engine already running is resumed; otherwise Run starts it only when StartPolling was
        // set.
        if (engine.IsRunning)
            await engine.Resume();
        else if (Request.StartPolling)
            engine.Run();

        return new(string.Empty, 0);
    }
}
