/*
 * Uninstalls the product through the engine, passing the interactive flag and the caller id. The
 * engine is stopped only when the uninstall returns exit code 0.
 */
using System;
using System.Threading.Tasks;
using UiPath.Connected.Updater.Core.Engine;
using UiPath.Updater.Core.Microsoft;

namespace UiPath.Connected.Updater.Core.Command;

public class UninstallCommand : BaseCommand, ICommand
{
    public UninstallCommand()
    {
        Wait = true;
        WaitTimeout = 120000;
        IsExclusive = true;
    }
    public bool IsValid => true;

    public bool Interactive { get; private set; }

    protected override string LongCommand => "uninstall";
    protected override string ShortCommand => "u";

    protected override async Task<CommandResult> ExecuteInternal(IServiceProvider serviceProvider)
    {
        var engine = serviceProvider.GetService<IEngine>();
        var exitCode = await engine.PerformUninstall(Interactive, CallerId);
        // On a non-zero code the engine keeps running, and the code is passed back unchanged as
        // the command's exit code.
        if (exitCode == 0)
        {
            engine.Stop();
        }
        return new CommandResult(string.Empty, exitCode);
    }

    public string GetHelpText()
    {
        return $"{FormatHelp("Uninstalls current product")}\n" +
          "Parameters:\n" +
          "-interactive True to open the installer window";
    }

    protected override System.Collections.Generic.List<(string, Delegate)> GetFillOptions()
    {
        return
        [
            ("-interactive", new Action(() => Interactive = true)),
        ];
    }
}
