/*
 * Names the two install sources, a candidate or a staged target, fixed at values 0 and 1.
 */
namespace UiPath.Connected.Updater.Core.Engine;

internal enum InstallChoice
{
    Candidate = 0,
    StagedTarget = 1
}
