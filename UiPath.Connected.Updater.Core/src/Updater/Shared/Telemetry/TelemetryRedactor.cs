/*
 * Redacts identifying text from strings bound for telemetry, replacing machine name, user name,
 * SIDs and e-mail addresses with placeholder tokens, applied in that order.
 */
using System;
using System.Diagnostics;
using System.Text.RegularExpressions;

namespace Updater.Shared.Telemetry
{
    public static class TelemetryRedactor
    {
        /// <summary>
        /// Matches "S-", one digit, one to fourteen dash-terminated numbers and a final number;
        /// e.g. S-1-5-21-1-2-3-1001 matches.
        /// </summary>
        private static readonly Regex SidRegex = new Regex(@"S-\d-(?:\d+-){1,14}\d+", RegexOptions.Compiled);
        private static readonly Regex MailRegex = new Regex(@"\w+([-+.]\w+)*@\w+([-.]\w+)*\.\w+([-.]\w+)*", RegexOptions.Compiled);
        private const string WellKnownLocalSystemSid = "S-1-5-18";
        
        public static string RedactedValue(this string value)
        {
            try
            {
                // Null or empty input is returned as it is.
                if (string.IsNullOrEmpty(value)) return value;

                var machineName = Environment.MachineName;

                // Names are escaped so they match literally, ignoring case.
                var redactedValue = Regex.Replace(value, Regex.Escape(machineName), "<machine>", RegexOptions.IgnoreCase);
                redactedValue = Regex.Replace(redactedValue, Regex.Escape(CurrentUserName), "<user>", RegexOptions.IgnoreCase);
                // The local system SID S-1-5-18 is kept; any other matched SID becomes <sid>.
                redactedValue = SidRegex.Replace(redactedValue, m => string.Equals(m.Value, WellKnownLocalSystemSid, StringComparison.Ordinal) ? m.Value : "<sid>");
                redactedValue = MailRegex.Replace(redactedValue, "<email>");

                return redactedValue;
            }
            catch (Exception ex)
            {
                // On any failure, the error is traced and the original, unredacted value is
                // returned.
                Trace.TraceError($"Error redacting value {value}: {ex}");
                return value;
            }
        }

        public static string CurrentUserName => Environment.UserName;
    }
}
