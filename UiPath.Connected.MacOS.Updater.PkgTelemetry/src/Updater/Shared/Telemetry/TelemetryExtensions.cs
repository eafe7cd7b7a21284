using System.Diagnostics;

namespace Updater.Shared.Telemetry;

public static class TelemetryExtensions
{
    public static void SetRootTag(this Activity activity, string key, object value)
    {
        if (activity == null)
        {
            return;
        }

        var rootActivity = activity;
        // Walks up through in-process parents, so the tag lands on the outermost local activity.
        while (rootActivity.Parent != null)
            rootActivity = rootActivity.Parent;
        rootActivity.SetTag(key, value);
    }

    /// <summary>
    /// Sets the common environment tags (machine name, user name, OS version) on an activity.
    /// A missing activity is ignored rather than thrown on.
    /// </summary>
    public static void SetEnvironmentTags(this Activity activity)
    {
        if (activity == null)
        {
            return;
        }

        // Instance holds hashed machine and user names, not the plain-text values.
        var telemetryEnv = TelemetryEnvironmentInfo.Instance;
        activity?.SetTag(nameof(telemetryEnv.MachineName), telemetryEnv.MachineName);
        activity?.SetTag(nameof(telemetryEnv.UserName), telemetryEnv.UserName);
        activity?.SetTag(nameof(telemetryEnv.OSVersion), telemetryEnv.OSVersion);
    }
}
