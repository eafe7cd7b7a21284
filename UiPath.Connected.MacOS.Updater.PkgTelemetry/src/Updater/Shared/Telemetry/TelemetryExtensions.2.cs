/*
 * Tags an activity's root ancestor, or stamps it with the environment details from the hashed
 * singleton; a null activity is ignored.
 */
using System.Diagnostics;

namespace Updater.Shared.Telemetry;

public static class TelemetryExtensions
{
    public static void SetRootTag(this Activity activity, string key, object value)
    {
        if (activity is null)
            return;

        var current = activity;
        // Follows Parent links to the topmost activity, so a call on a nested child still tags the
        // root.
        while (current.Parent is not null)
            current = current.Parent;
        current.SetTag(key, value);
    }

    public static void SetEnvironmentTags(this Activity activity)
    {
        if (activity is null)
            return;

        var environmentInfo = TelemetryEnvironmentInfo.Instance;

        activity?.SetTag("MachineName", environmentInfo.MachineName);
        activity?.SetTag("UserName", environmentInfo.UserName);
        activity?.SetTag("OSVersion", environmentInfo.OSVersion);
    }
}
