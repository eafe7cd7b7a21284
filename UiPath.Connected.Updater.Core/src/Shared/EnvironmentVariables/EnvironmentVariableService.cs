/*
 * Reads updater overrides from process environment variables, fresh on every call with nothing
 * cached. Flags turn on when their variable is set, and numeric overrides fall back to a default
 * or to null when the value is absent, not an integer, or outside the accepted range. Accepted
 * delay and postpone overrides are traced as warnings.
 */
using System;
using System.Diagnostics;

namespace UiPath.Connected.Updater.Shared.EnvironmentVariables
{
    public class EnvironmentVariableService : IEnvironmentVariableService
    {
        private const string UIPATH_CP_POLLING_MILISECONDS = "UIPATH_CP_POLLING_MILISECONDS";
        /// <summary>
        /// 15 minutes × 60 s × 1000 ms; returned when the polling variable is unset or not an
        /// integer.
        /// </summary>
        private static readonly int DefaultPollingInterval = 900000; // 15 minutes

        //Telemetry variables
        private const string UIPATH_CP_DEBUG_TELEMETRY = "UIPATH_CP_DEBUG_TELEMETRY"; //Debug telemetry
        private const string UIPATH_CP_SKIP_INSTALLER_VALIDATION = "UIPATH_CP_SKIP_INSTALLER_VALIDATION";

        // Platform environment envariables
        private const string UIPATH_CP_CHANNEL = "UIPATH_CP_CHANNEL";
        private const string UIPATH_CP_CHANNELS_LIST = "UIPATH_CP_CHANNELS_LIST";
        // Unattended update-mode overrides.
        private const string UIPATH_CP_DEFAULT_DELAY_SECONDS = "UIPATH_CP_DEFAULT_DELAY_SECONDS";
        private const string UIPATH_CP_POSTPONE_DAY_SECONDS = "UIPATH_CP_POSTPONE_DAY_SECONDS";
        private const string UIPATH_CP_CERT_REVOCATION_OFFLINE = "UIPATH_CP_CERT_REVOCATION_OFFLINE";

        public string GetChannel()
        {
            return Environment.GetEnvironmentVariable(UIPATH_CP_CHANNEL);
        }

        public string GetChannelsList()
        {
            return Environment.GetEnvironmentVariable(UIPATH_CP_CHANNELS_LIST);
        }

        /// <summary>
        /// Any non-empty value enables it; the text itself is not interpreted, so 'false' also
        /// counts as on.
        /// </summary>
        public bool IsCertRevocationOffline()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UIPATH_CP_CERT_REVOCATION_OFFLINE));
        }

        public int GetPollingMilliseconds()
        {
            string value = Environment.GetEnvironmentVariable(UIPATH_CP_POLLING_MILISECONDS) ?? string.Empty;
            if (int.TryParse(value, out int parsedValue))
            {
                return parsedValue;
            }

            return DefaultPollingInterval;
        }

        public bool IsDebugTelemetryEnabled()
        {
            return !string.IsNullOrEmpty(Environment.GetEnvironmentVariable(UIPATH_CP_DEBUG_TELEMETRY));
        }

        /// <summary>
        /// Any set value, even '0' or 'false', turns validation skipping on; only an unset variable
        /// returns false.
        /// </summary>
        public virtual bool ShouldSkipInstallerValidation()
        {
            var value = Environment.GetEnvironmentVariable(UIPATH_CP_SKIP_INSTALLER_VALIDATION);

            if (value != null)
            {
                Trace.TraceWarning($"Found variable UIPATH_CP_SKIP_INSTALLER_VALIDATION value is {value ?? "empty"}");
                return true;
            }

            return false;
        }

        /// <summary>
        /// Zero is accepted and gives a zero delay; '90' yields 90 seconds, while '-5' or 'abc'
        /// yields null.
        /// </summary>
        public virtual TimeSpan? GetDefaultDelayOverride()
        {
            var value = Environment.GetEnvironmentVariable(UIPATH_CP_DEFAULT_DELAY_SECONDS);

            if (int.TryParse(value, out int parsedValue) && parsedValue >= 0)
            {
                Trace.TraceWarning($"Found variable {UIPATH_CP_DEFAULT_DELAY_SECONDS} value is {parsedValue}");
                return TimeSpan.FromSeconds(parsedValue);
            }

            return null;
        }

        /// <summary>
        /// Unlike the delay, zero is rejected: only a positive integer such as '3600' is returned;
        /// '0', negatives and non-numbers give null.
        /// </summary>
        public virtual int? GetPostponeDaySeconds()
        {
            var value = Environment.GetEnvironmentVariable(UIPATH_CP_POSTPONE_DAY_SECONDS);

            if (int.TryParse(value, out int parsedValue) && parsedValue > 0)
            {
                Trace.TraceWarning($"Found variable {UIPATH_CP_POSTPONE_DAY_SECONDS} value is {parsedValue}");
                return parsedValue;
            }

            return null;
        }
    }
}
