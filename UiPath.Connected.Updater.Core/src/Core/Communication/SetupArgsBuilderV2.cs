/*
 * Appends W3C trace context to every V1 command line. Each override builds the base string first,
 * so V1 validation still throws before any trace lookup.
 */
using System.Diagnostics;

namespace UiPath.Connected.Updater.Core.Communication;

internal class SetupArgsBuilderV2 : SetupArgsBuilderV1
{
    private static string GetTraceContextArguments()
    {
        string traceContextArgs = string.Empty;
        // The pattern also rejects a null Activity.Current; with no activity or non-W3C IDs, the
        // suffix is empty and the output matches V1.
        if (Activity.Current is { IdFormat: ActivityIdFormat.W3C })
        {
            var activityContext = Activity.Current.Context;

            // The IDs format as 32 and 16 hex characters and are left unquoted.
            traceContextArgs = $" --traceId {activityContext.TraceId} --spanId {activityContext.SpanId}";
        }

        return traceContextArgs;
    }

    public override string InstallCommand(InstallCommandParameters parameters) => base.InstallCommand(parameters) + GetTraceContextArguments();
    public override string UninstallCommand(UninstallCommandParameters parameters) => base.UninstallCommand(parameters) + GetTraceContextArguments();
    public override string UpdateUpdaterCommand(UpdateUpdaterCommandParameters parameters) => base.UpdateUpdaterCommand(parameters) + GetTraceContextArguments();
    public override string UpgradeCommand(UpgradeCommandParameters parameters) => base.UpgradeCommand(parameters) + GetTraceContextArguments();
}
