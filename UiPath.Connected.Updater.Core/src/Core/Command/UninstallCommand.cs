using System;
using System.Threading.Tasks;

using UiPath.Connected.Updater.Client;
using UiPath.Connected.Updater.Client.Commands;

using UiPath.Connected.Updater.Shared;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

/// <summary>
/// Triggers uninstallation of the managed platform and stops the engine once it finished.
/// </summary>
public class UninstallCommand : BaseCommand<UninstallRequest>
{
    public UninstallCommand(UninstallRequest request = null) : base(request)
    { }

    public override bool IsExclusive => true;

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        UiPath.Connected.Updater.Core.Engine.IEngine engine = serviceProvider.GetService<UiPath.Connected.Updater.Core.Engine.IEngine>();

        // The engine's exit code is returned unchanged whatever it is.
        int exitCode = await engine.PerformUninstall(Request.Interactive, CallerId);

        // The engine is stopped only after a successful uninstall.
        if (exitCode == (int)ExitCodes.Success)
        {
            engine.Stop();
        }

        return new CommandResult(string.Empty, exitCode);
    }
}
