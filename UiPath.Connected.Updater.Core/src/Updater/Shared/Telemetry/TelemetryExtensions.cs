/*
 * Activity extensions that set telemetry tags; both do nothing for a null activity.
 */
using System.Diagnostics;
using UiPath.Connected.Updater.Shared;

namespace Updater.Shared.Telemetry
{
    public static class TelemetryExtensions
    {
        public static void SetRootTag(this Activity activity, string key, object value)
        {
            if (activity is null)
                return;

            var current = activity;
            // Climbs Parent links to the top-most activity so the tag lands on the root of the
            // trace rather than the caller's own activity.
            while (current.Parent is not null)
            {
                current = current.Parent;
            }

            current.SetTag(key, value);
        }

        public static void SetEnvironmentTags(this Activity activity)
        {
            if (activity is null)
                return;

            // Uses the hashed instance, so user and machine names are tagged as Base64 SHA-256
            // values, not plain text.
            var environmentInfo = TelemetryEnvironmentInfo.Instance;

            activity?.SetTag("MachineName", environmentInfo.MachineName);
            activity?.SetTag("UserName", environmentInfo.UserName);
            activity?.SetTag("OSVersion", environmentInfo.OSVersion);
        }
    }
}
