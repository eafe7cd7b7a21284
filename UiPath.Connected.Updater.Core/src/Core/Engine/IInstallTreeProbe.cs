/*
 * Declares one probe that returns an InstallTreeReport describing a missing install tree.
 */
namespace UiPath.Connected.Updater.Core.Engine;

public interface IInstallTreeProbe
{
    InstallTreeReport FindMissingTree();
}
