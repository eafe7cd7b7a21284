using Azure.Core;
using Azure.Monitor.OpenTelemetry.Exporter;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Text.RegularExpressions;
using Updater.Shared.Telemetry;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.MacOS.Updater.PkgTelemetry;

// .pkg telemetry CLI.
//
//   begin        Starts a "Pkg.Start" (or "Uninstall.Start") activity with Version + optional
//                Channel + shared env/InstallationId tags. Writes the 32-hex trace id and
//                16-hex span id of the activity to stdout, space separated. Callers capture
//                that output and pass it back via -traceId/-spanId. If the activity is not
//                sampled, "begin" prints nothing to stdout.
//
//   end          Reconstructs an ActivityContext from the supplied trace id / span id and
//                starts a child activity under that parent. Sets Outcome, optional Version /
//                Attempts / InstallDurationSec / Detail, marks status Error for the failure
//                outcome. ForceFlush before exiting.
//
//   set-config   Resolves the installation id for the install's scope, optionally
//                overrides the culture with -culture when the tag is safe, and writes the
//                resulting UpdaterApi (TelemetryDisabled, TelemetryConnectionString,
//                Culture, UpdaterAppPath) through the scope's updater service.
//
// Diagnostics go to stderr so stdout carries only the ids printed by "begin".

/// <summary>
/// The native .pkg telemetry driver. Hosts a nullable <see cref="Func{Boolean, IUpdaterService}"/>
/// seam for swapping the <see cref="IUpdaterService"/> used by the verbs.
/// </summary>
public static class PkgTelemetryApp
{
    /// <summary>
    /// Defaults apply when a flag is absent: install phase, machine scope, success outcome,
    /// telemetry enabled, production connection.
    /// </summary>
    private sealed class Options
    {
        public string Verb = "";

        public string Phase = "install";
        public string Version = "";
        public string PerUser = "0";
        public string? Channel = null;
        public string? TraceId = null;
        public string? SpanId = null;
        public string Outcome = "success";
        public string? Attempts = null;
        public string? DurationSec = null;
        public string? Detail = null;

        // set-config only
        public string Enabled = "1";
        public string DebugConnection = "0";
        public string? Culture = null;
    }

    private const string ActivitySourceName = "UiPath.Connected.Installer";
    private const int FlushTimeoutMs = 10_000;

    /// <summary>
    /// Always returns 0, even on bad usage or exceptions, so the installer script never fails
    /// because of telemetry.
    /// </summary>
    public static int Run(
        string[] args,
        TextWriter stdout,
        TextWriter stderr,
        Func<string, string?> getEnv,
        Func<bool, IUpdaterService>? createUpdaterService = null)
    {
        try
        {
            // The optional factory lets callers swap the updater service; without it the real one
            // is created.
            var createUpdater = createUpdaterService ?? UpdaterService.Create;
            var opts = ParseArgs(args);
            if (opts is null)
            {
                WriteUsage(stderr);
                // Unparseable arguments print usage and still exit 0.
                return 0;
            }

            switch (opts.Verb)
            {
                case "set-config":
                    // set-config runs even when UIPATH_CP_TELEMETRY_ENABLED is "0", so the
                    // disabled flag can still be written.
                    return RunSetConfig(opts, createUpdater);

                case "begin":
                case "end":
                    // Telemetry disabled short-circuits only the span verbs.
                    if (getEnv("UIPATH_CP_TELEMETRY_ENABLED") == "0")
                    {
                        return 0;
                    }

                    if (IsValidSpanInvocation(opts))
                    {
                        return opts.Verb == "begin"
                            ? RunBegin(opts, stdout, stderr, getEnv, createUpdater)
                            : RunEnd(opts, stderr, getEnv, createUpdater);
                    }

                    // Invalid span invocations and unknown verbs both fall through to usage.
                    break;
            }

            WriteUsage(stderr);
            return 0;
        }
        catch (Exception ex)
        {
            // Swallow every exception so a tracing failure never fails the callers.
            try { stderr.WriteLine($"pkg-telemetry: {ex}"); } catch { }
            return 0;
        }
    }

    private static int RunBegin(
        Options opts,
        TextWriter stdout,
        TextWriter stderr,
        Func<string, string?> getEnv,
        Func<bool, IUpdaterService> factory)
    {
        // -perUser is the caller's effective install scope; the factory builds a service
        // for that scope.
        var installationId = ResolveInstallationId(opts.PerUser == "1", factory, stderr);

        using var source = new ActivitySource(ActivitySourceName);
        // The provider must exist before StartActivity, otherwise no listener is attached and the
        // activity comes back null.
        using var provider = BuildTracerProvider(ResolveConnectionString(getEnv), installationId);

        using var activity = source.StartActivity(
            opts.Phase == "uninstall" ? "Uninstall.Start" : "Pkg.Start",
            ActivityKind.Internal);
        // Null means no listener sampled the activity; stdout stays empty so the caller gets no
        // ids to pass to end.
        if (activity is null)
        {
            stderr.WriteLine("pkg-telemetry: activity not sampled; nothing emitted");
            return 0;
        }

        activity.SetTag("Version", opts.Version);

        SetSharedSpanTags(activity, opts, installationId);

        if (!string.IsNullOrEmpty(opts.Channel))
        {
            activity.SetTag("Channel", opts.Channel);
        }

        // Capture the activity's raw 32-hex trace id and 16-hex span id directly off the live
        // Activity, so the `end` verb can parse them back.
        var traceId = activity.Context.TraceId.ToString();
        var spanId = activity.Context.SpanId.ToString();

        // Close the scope before flushing so the span exports immediately.
        activity.Stop();
        // Flush after Stop; an unstopped span is not exported, and the process exits right after.
        provider.ForceFlush(FlushTimeoutMs);

        // Single bare stdout line consumed by the caller; all diagnostics MUST go to stderr.
        stdout.WriteLine(traceId + " " + spanId);
        return 0;
    }

    private static int RunEnd(
        Options opts,
        TextWriter stderr,
        Func<string, string?> getEnv,
        Func<bool, IUpdaterService> factory)
    {
        // Absence of either id is a mis-invocation; no-op rather than emit a malformed end span.
        // Exit 0 so the pkg install never fails on telemetry.
        if (opts.TraceId is null || opts.SpanId is null)
        {
            stderr.WriteLine("pkg-telemetry: end requires -traceId and -spanId");
            return 0;
        }

        // Uninstall does not resolve an InstallationId.
        bool isUninstall = opts.Phase == "uninstall";

        // Honour the caller's install scope when resolving the installation id.
        var installationId = isUninstall
            ? null
            : ResolveInstallationId(opts.PerUser == "1", factory, stderr);

        using var source = new ActivitySource(ActivitySourceName);
        // For uninstall the installation id is null, so the resource has no service instance id.
        using var provider = BuildTracerProvider(ResolveConnectionString(getEnv), installationId);

        // Reconstruct the parent context from the supplied trace id / span id, marked remote,
        // so the new span joins the trace started by `begin`.
        var parentContext = new ActivityContext(
            ActivityTraceId.CreateFromString(opts.TraceId.AsSpan()),
            ActivitySpanId.CreateFromString(opts.SpanId.AsSpan()),
            ActivityTraceFlags.Recorded,
            default(string),
            isRemote: true);

        using (var activity = source.StartActivity(
            isUninstall ? "Uninstall.End" : "Pkg.End",
            ActivityKind.Internal,
            parentContext,
            tags: null,
            links: null,
            startTime: default))
        {
            // Null again means unsampled; the flush below still runs harmlessly.
            if (activity is not null)
            {
                activity.SetTag("Outcome", opts.Outcome);
                if (!string.IsNullOrEmpty(opts.Version))
                    activity.SetTag("Version", opts.Version);
                SetSharedSpanTags(activity, opts, installationId);

                if (opts.Attempts is not null)
                    activity.SetTag("Attempts", opts.Attempts);
                if (opts.DurationSec is not null)
                    activity.SetTag("InstallDurationSec", opts.DurationSec);
                if (!string.IsNullOrEmpty(opts.Detail))
                    activity.SetTag("Detail", opts.Detail);

                // Mark the span failed when the deployment ended in failure.
                if (opts.Outcome == "failure")
                {
                    activity.SetStatus(ActivityStatusCode.Error);
                }
            }
        }

        // Flush after the using block so the span is stopped before export.
        provider.ForceFlush(FlushTimeoutMs);
        return 0;
    }

    /// <summary>
    /// Accepts tags like "en", "pt-BR" or "zh-Hant-TW"; \z rejects a trailing newline that $ would
    /// allow.
    /// </summary>
    private static readonly Regex CultureTagPattern = new("^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*\\z");

    private static int RunSetConfig(Options opts, Func<bool, IUpdaterService> createUpdaterService)
    {
        // -perUser is the caller's effective install scope and picks which settings the
        // service reads and writes.
        using var api = createUpdaterService(opts.PerUser == "1");

        // Keep an existing non-empty / non-Guid.Empty installation id; otherwise generate one.
        var installationId = api.GetInstallationId();
        // Guid.Empty text, blank or null counts as missing, so a fresh id is generated and
        // persisted.
        if (string.IsNullOrWhiteSpace(installationId) || installationId == Guid.Empty.ToString())
        {
            installationId = Guid.NewGuid().ToString();
        }

        var config = new UpdaterApi
        {
            TelemetryDisabled = opts.Enabled == "0",
            TelemetryConnectionString = TelemetryConnectionStrings.Select(opts.DebugConnection == "1"),
            Culture = SelectCulture(opts.Culture, api),

            // The host knows the correct platform value for the updater app path, so ask it
            // for the value and persist it.
            UpdaterAppPath = api.GetUpdaterAppPath(),
        };

        api.WriteSettings(installationId, config);
        return 0;
    }

    private static bool IsValidSpanInvocation(Options opts)
    {
        // Only the install and uninstall phases are accepted; begin also requires a version.
        if (opts.Phase is not ("install" or "uninstall"))
            return false;

        // end needs no version here; its ids are checked later in RunEnd.
        return opts.Verb != "begin" || !string.IsNullOrWhiteSpace(opts.Version);
    }

    // All spans carry PerUser, InstallationId (when known), MachineName, UserName, OSVersion.
    private static void SetSharedSpanTags(Activity? activity, Options opts, string? installationId)
    {
        // Stored as a boolean, so any value other than "1" reports false.
        activity?.SetTag("PerUser", opts.PerUser == "1");

        if (installationId is not null)
        {
            activity?.SetTag("InstallationId", installationId);
        }

        // Called as an extension so a null activity is tolerated there.
        activity.SetEnvironmentTags();
    }

    private static string ResolveConnectionString(Func<string, string?> getEnv)
    {
        // Precedence: explicit verbatim connection string > debug toggle > production default.
        string? explicitConn = getEnv("UIPATH_CP_TELEMETRY_CONN_STRING");
        if (!string.IsNullOrEmpty(explicitConn))
        {
            return explicitConn;
        }

        // Any non-empty value, including "0", turns debug on.
        bool debug = !string.IsNullOrEmpty(getEnv("UIPATH_CP_DEBUG_TELEMETRY"));

        return TelemetryConnectionStrings.Select(debug);
    }

    // OpenTelemetry SDK pipeline exporting to Azure Monitor with live metrics disabled.
    private static TracerProvider BuildTracerProvider(string connectionString, string? installationId)
    {
        // Must run before the exporter is built so the variable is visible when it is configured.
        SuppressMacOsLocalNetworkPrompt();

        return Sdk.CreateTracerProviderBuilder()
            .AddSource(ActivitySourceName)
            .SetResourceBuilder(ResourceBuilder
                .CreateDefault()
                .AddService(serviceName: "Connected", serviceNamespace: "UiPath", serviceInstanceId: installationId))
            .AddAzureMonitorTraceExporter(o =>
            {
                o.ConnectionString = connectionString;
                // Live metrics off avoids a second connection to the live endpoint.
                o.EnableLiveMetrics = false;
            })
            .Build()!;
    }

    private static void SuppressMacOsLocalNetworkPrompt()
    {
        if (!RuntimeInformation.IsOSPlatform(OSPlatform.OSX))
        {
            return;
        }

        // An existing value is kept; only an unset or blank variable is filled in.
        var websiteSiteName = Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME");
        if (!string.IsNullOrWhiteSpace(websiteSiteName))
        {
            return;
        }

        Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", "UiPathConnected");
    }

    // Resolve the install's InstallationId via the factory-built service for the given scope.
    // Failures degrade gracefully to null — telemetry must never block the pkg installer.
    private static string? ResolveInstallationId(
        bool perUser,
        Func<bool, IUpdaterService> factory,
        TextWriter stderr)
    {
        try
        {
            // Factory or lookup failures are caught here so span verbs still emit without an id.
            using var api = factory(perUser);
            var id = api.GetInstallationId();
            // Blank or Guid.Empty ids become null so no InstallationId tag or instance id is set.
            return string.IsNullOrWhiteSpace(id) || id == Guid.Empty.ToString() ? null : id;
        }
        catch (Exception ex)
        {
            stderr.WriteLine("pkg-telemetry: installation id unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Returns the caller-supplied culture when <paramref name="requested"/> is non-empty and
    /// matches the culture tag pattern; otherwise falls back to the value provided by
    /// <paramref name="updaterService"/>.
    /// </summary>
    private static string? SelectCulture(string? requested, IUpdaterService updaterService)
    {
        // Invalid or empty tags fall back silently to the service culture instead of failing the
        // config write.
        if (string.IsNullOrEmpty(requested) || !CultureTagPattern.IsMatch(requested))
        {
            return updaterService.GetCulture();
        }

        return requested;
    }

    private static void WriteUsage(TextWriter stderr)
    {
        stderr.WriteLine("usage: begin -phase install|uninstall -version <v> [-perUser 0|1] [-channel <ch>]");
        stderr.WriteLine("       end -phase install|uninstall -traceId <t> -spanId <s> -outcome success|failure|inprogress [-perUser 0|1] [-version <v>] [-attempts <n>] [-durationSec <n>] [-detail <text>]");
        stderr.WriteLine("       set-config -perUser 0|1 -enabled 0|1 -debugConnection 0|1 [-culture <tag>]");
    }

    private static Options? ParseArgs(string[] args)
    {
        if (args.Length == 0)
        {
            return null;
        }

        // After the verb, arguments must come in flag-value pairs; an odd count rejects the whole
        // line.
        if (((args.Length - 1) % 2) != 0)
        {
            return null;
        }

        // The verb is not checked here; unknown verbs reach usage in Run.
        var options = new Options { Verb = args[0] };

        for (var i = 1; i + 1 < args.Length; i += 2)
        {
            var flag = args[i];
            var value = args[i + 1];
            switch (flag)
            {
                case "-phase":
                    options.Phase = value;
                    break;

                case "-version":
                    options.Version = value;
                    break;

                case "-perUser":
                    options.PerUser = value;
                    break;

                case "-channel":
                    options.Channel = value;
                    break;

                case "-traceId":
                    options.TraceId = value;
                    break;

                case "-spanId":
                    options.SpanId = value;
                    break;

                case "-outcome":
                    options.Outcome = value;
                    break;

                case "-attempts":
                    options.Attempts = value;
                    break;

                case "-durationSec":
                    options.DurationSec = value;
                    break;

                case "-detail":
                    options.Detail = value;
                    break;

                case "-enabled":
                    options.Enabled = value;
                    break;

                case "-debugConnection":
                    options.DebugConnection = value;
                    break;

                case "-culture":
                    options.Culture = value;
                    break;

                // Any unknown flag rejects the whole line rather than being ignored.
                default:
                    return null;
            }
        }

        return options;
    }
}

internal static class Program
{
    // W3C ids are forced so the `end` path can reconstruct the parent from the printed ids.
    private static int Main(string[] args)
    {
        // Both lines must run before any Activity is created, or hierarchical ids would be printed
        // that end cannot parse.
        Activity.DefaultIdFormat = ActivityIdFormat.W3C;
        Activity.ForceDefaultIdFormat = true;
        return PkgTelemetryApp.Run(args, Console.Out, Console.Error, Environment.GetEnvironmentVariable);
    }
}
