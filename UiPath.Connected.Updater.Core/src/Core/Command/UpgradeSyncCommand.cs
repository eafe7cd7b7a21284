using System;
using System.Threading.Tasks;

using Microsoft.Extensions.DependencyInjection;

using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Connected.Updater.Core.StateManagement;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Performs the standalone synchronous upgrade of the managed platform. When requested, auto
/// update is frozen first; a refusal to freeze aborts the command. The engine is resumed (or
/// started) and the freeze restored only on a successful sync; any other result leaves the
/// engine as the sync left it.
/// </summary>
public class UpgradeSyncCommand : BaseCommand<UpgradeSyncRequest>
{
    public UpgradeSyncCommand(UpgradeSyncRequest request = null) : base(request)
    { }

    public override bool IsExclusive => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        // Resolved with GetRequiredService, so a missing engine throws instead of yielding null.
        IEngine engine = serviceProvider.GetRequiredService<IEngine>();

        // Without FreezeAutoUpdate, freeze stays null, refusal is null and the sync always
        // proceeds.
        OfflineAutoUpdateFreeze freeze = Request.FreezeAutoUpdate
            ? OfflineAutoUpdateFreeze.From(serviceProvider)
            : null;
        // The current version may be null when no engine state or current platform exists; that
        // null is passed to Engage as is.
        string refusal = freeze?.Engage(serviceProvider
            .GetService<IEngineState>()?.CurrentPlatform?.PlatformVersion);
        if (refusal is not null)
        {
            return new CommandResult(refusal, (int)ExitCodes.ProcessFailure);
        }

        // Only a successful sync resumes the engine.
        int exitCode = await engine.PerformSyncUpgrade(Request.Interactive);
        if (exitCode == (int)ExitCodes.Success)
        {
            // The freeze is restored before the engine resumes. On a failed sync it stays engaged.
            freeze?.Restore();

            // A stopped engine is started rather than resumed.
            if (engine.IsRunning)
            {
                await engine.Resume();
            }
            else
            {
                engine.Run();
            }
        }

        // Empty response message — the exit code alone is the outcome.
        return new CommandResult(string.Empty, exitCode);
    }
}
