/*
 * Reads updater overrides from process environment variables on every call and caches nothing, so
 * a change to the environment is seen by the next call. Flag methods test presence or
 * non-emptiness rather than parse a boolean. Numeric methods use int.TryParse and fall back to a
 * default or to null when the value is absent, unparsable or out of range. The three override
 * methods trace a warning naming the variable when they find a value, so an overridden run shows
 * in the log.
 */
using System.Diagnostics;
namespace UiPath.Connected.Updater.Shared.EnvironmentVariables
{
    public class EnvironmentVariableService : IEnvironmentVariableService
    {
        private const string UIPATH_CP_POLLING_MILISECONDS = "UIPATH_CP_POLLING_MILISECONDS";
        /// <summary>
        /// 900000 ms is 15 minutes; it is returned when the variable is unset or not an integer,
        /// and any integer that parses is returned as parsed.
        /// </summary>
        private static readonly int DefaultPollingInterval = 900000; // default to 15min
        private const string UIPATH_CP_DEBUG_TELEMETRY = "UIPATH_CP_DEBUG_TELEMETRY";

        private const string UIPATH_CP_SKIP_INSTALLER_VALIDATION = "UIPATH_CP_SKIP_INSTALLER_VALIDATION";
        private const string UIPATH_CP_CHANNEL = "UIPATH_CP_CHANNEL";
        private const string UIPATH_CP_CHANNELS_LIST = "UIPATH_CP_CHANNELS_LIST";
        private const string UIPATH_CP_DEFAULT_DELAY_SECONDS = "UIPATH_CP_DEFAULT_DELAY_SECONDS";
        private const string UIPATH_CP_POSTPONE_DAY_SECONDS = "UIPATH_CP_POSTPONE_DAY_SECONDS";

        private const string UIPATH_CP_CERT_REVOCATION_OFFLINE = "UIPATH_CP_CERT_REVOCATION_OFFLINE";

        public string? GetChannel()
        {
            return Environment.GetEnvironmentVariable(UIPATH_CP_CHANNEL);
        }
        public string? GetChannelsList()
        {
            return Environment.GetEnvironmentVariable(UIPATH_CP_CHANNELS_LIST);
        }

        public bool IsCertRevocationOffline()
        {
            // Any non-empty value turns this on, so "false" or "0" still returns true; only unset
            // or empty returns false.
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UIPATH_CP_CERT_REVOCATION_OFFLINE));
        }

        public int GetPollingMilliseconds()
        {
            if (int.TryParse(Environment.GetEnvironmentVariable(UIPATH_CP_POLLING_MILISECONDS), out var ms))
                return ms;

            return DefaultPollingInterval;
        }

        public bool IsDebugTelemetryEnabled()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UIPATH_CP_DEBUG_TELEMETRY));
        }

        public virtual bool ShouldSkipInstallerValidation()
        {
            var envVariable = Environment.GetEnvironmentVariable(UIPATH_CP_SKIP_INSTALLER_VALIDATION);

            // Presence alone decides: a set variable returns true whatever its value, even
            // "false".
            if (envVariable != null)
            {
                Trace.TraceWarning($"Found variable {UIPATH_CP_SKIP_INSTALLER_VALIDATION} value is {envVariable ?? "empty"}");
                return true;
            }

            return false;
        }

        public virtual TimeSpan? GetDefaultDelayOverride()
        {
            // Zero is accepted here: "0" yields TimeSpan.Zero, while "-5" or "abc" yields null.
            if (int.TryParse(Environment.GetEnvironmentVariable(UIPATH_CP_DEFAULT_DELAY_SECONDS), out var seconds) && seconds >= 0)
            {
                Trace.TraceWarning($"Found variable {UIPATH_CP_DEFAULT_DELAY_SECONDS} value is {seconds}");
                return TimeSpan.FromSeconds(seconds);
            }
            return null;

        }

        public virtual int? GetPostponeDaySeconds()
        {
            // Unlike the delay override, zero is rejected: "0" returns null and "86400" returns
            // 86400.
            if (int.TryParse(Environment.GetEnvironmentVariable(UIPATH_CP_POSTPONE_DAY_SECONDS), out var seconds) && seconds > 0)
            {
                Trace.TraceWarning($"Found variable {UIPATH_CP_POSTPONE_DAY_SECONDS} value is {seconds}");
                return seconds;
            }
            return null;
        }
    }
}
