/*
 * Detects the -syncUpgradePending switch among the service start arguments: any exact match
 * ignoring case counts, and null arguments give false.
 */
namespace UiPath.Connected.Updater.Core.Service;

public static class ServiceStartArguments
{
    public const string SyncUpgradePending = "-syncUpgradePending";

    public static bool IsSyncUpgradePending(string[]? args)
    {
        if (args is null)
        {
            return false;
        }

        return args.Any(a => string.Equals(a, SyncUpgradePending, StringComparison.OrdinalIgnoreCase));
    }
}
