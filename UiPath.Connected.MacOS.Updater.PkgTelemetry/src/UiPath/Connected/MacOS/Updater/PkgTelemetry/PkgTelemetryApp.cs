/*
 * Turns command-line calls, apparently made during package installs and uninstalls, into
 * OpenTelemetry spans exported to Azure Monitor, and also writes updater settings. Run parses a
 * verb and flag/value pairs into Options, then dispatches: set-config writes settings through an
 * IUpdaterService, begin emits a start span and prints its ids on stdout, and end parses those ids
 * back and emits a child span carrying the outcome. Each span run builds its own tracer provider,
 * ends its span and force-flushes before returning. Every path, including usage errors and caught
 * exceptions, returns 0.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Text.RegularExpressions;
using Azure.Monitor.OpenTelemetry.Exporter;
using OpenTelemetry;
using OpenTelemetry.Resources;
using OpenTelemetry.Trace;
using UiPath.Connected.Updater.Api;
using UiPath.Connected.Updater.Api.Config;
using Updater.Shared.Telemetry;

namespace UiPath.Connected.MacOS.Updater.PkgTelemetry;

public static class PkgTelemetryApp
{
    /// <summary>
    /// Used both to create the ActivitySource and in AddSource. If the two differ, the provider
    /// does not listen to the source and StartActivity returns null, so nothing is emitted.
    /// </summary>
    private const string ActivitySourceName = "UiPath.Connected.Installer";
    /// <summary>
    /// Caps each ForceFlush at 10 seconds, so a run never waits longer than that on export.
    /// </summary>
    private const int FlushTimeoutMs = 10000;

    /// <summary>
    /// RunSetConfig looks for this file in the helper directory and stores its path as
    /// UpdaterAppPath when it exists.
    /// </summary>
    private const string MacOsCliFileName = "UiPath.Connected.MacOS.Updater.MacOsCli";

    /// <summary>
    /// Accepts 2 or 3 letters followed by any number of hyphen-separated subtags of 2 to 8
    /// alphanumerics. "en", "pt-BR" and "zh-Hant-TW" match, while "e" and "en_US" fail. \z also
    /// rejects a trailing newline, which $ would let through.
    /// </summary>
    private static readonly Regex CultureTagPattern = new(@"^[A-Za-z]{2,3}(-[A-Za-z0-9]{2,8})*\z");

    public static int Run(
        string[] args,
        TextWriter stdout,
        TextWriter stderr,
        Func<string, string> getEnv,
        Func<bool, IUpdaterService>? createUpdaterService = null,
        string? helperDirectory = null)
    {
        try
        {
            // The bool passed to the factory selects per-user rather than machine-wide settings.
            createUpdaterService ??= UpdaterService.Create;
            // Null means no arguments, a dangling flag without a value, or an unknown flag.
            var opts = ParseArgs(args);
            if (opts is null)
            {
                WriteUsage(stderr);
                return 0;
            }

            switch (opts.Verb)
            {
                case "set-config":
                    return RunSetConfig(opts, createUpdaterService, helperDirectory);
                // The opt-out is checked only for span verbs, so set-config still writes settings
                // when telemetry is disabled. Only the exact value "0" opts out.
                case "begin" or "end":
                    //explicit opt-out (UIPATH_CP_TELEMETRY_ENABLED=0) exits silently.
                    if (getEnv("UIPATH_CP_TELEMETRY_ENABLED") == "0")
                    {
                        return 0;
                    }

                    break;
                default:
                    WriteUsage(stderr);
                    return 0;
            }

            // Runs after the opt-out check, so an opted-out caller gets no usage text even for a
            // bad phase or version.
            if (!IsValidSpanInvocation(opts))
            {
                WriteUsage(stderr);
                return 0;
            }

            return opts.Verb == "begin"
                ? RunBegin(opts, stdout, stderr, getEnv, createUpdaterService)
                : RunEnd(opts, stderr, getEnv, createUpdaterService);
        }
        catch (Exception ex)
        {
            //a telemetry concern must never fail the installation that invoked it.
            try { stderr.WriteLine($"pkg-telemetry: {ex}"); } catch { }
            return 0;
        }
    }

    private static int RunBegin(
        Options opts,
        TextWriter stdout,
        TextWriter stderr,
        Func<string, string> getEnv,
        Func<bool, IUpdaterService> factory)
    {
        // A null id does not stop the run: the span is still emitted, just without InstallationId.
        var installationId = ResolveInstallationId(opts.PerUser == "1", factory, stderr);
        using var source = new ActivitySource(ActivitySourceName);
        using var provider = BuildTracerProvider(ResolveConnectionString(getEnv), installationId);

        // The span name depends only on the phase. Any phase other than "uninstall" has already
        // been narrowed to "install" by IsValidSpanInvocation.
        using var activity = source.StartActivity(opts.Phase == "uninstall" ? "Uninstall.Start" : "Pkg.Start");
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
        // Download-source tags are added only for installs that pass -packagePath.
        if (opts.PackagePath is not null && opts.Phase == "install")
        {
            SetDownloadSourceTags(activity, opts.PackagePath);
        }

        // With W3C ids forced at startup, these are 32 and 16 lowercase hex characters. The caller
        // passes them back to end as -traceId and -spanId.
        var traceId = activity.Context.TraceId.ToString();
        var spanId = activity.Context.SpanId.ToString();
        // Ends the span before the flush so it has already reached the exporter. Leaving this to
        // the using disposal would run it after the flush, and the span would miss it.
        activity.Stop();
        provider.ForceFlush(FlushTimeoutMs);
        stdout.WriteLine(traceId + " " + spanId);
        return 0;
    }

    private static int RunEnd(
        Options opts,
        TextWriter stderr,
        Func<string, string> getEnv,
        Func<bool, IUpdaterService> factory)
    {
        // Without both ids the end span cannot be parented to its begin span, so nothing is sent.
        if (opts.TraceId is null || opts.SpanId is null)
        {
            stderr.WriteLine("pkg-telemetry: end requires -traceId and -spanId");
            return 0;
        }

        //the uninstall pair stays anonymous.
        var isUninstall = opts.Phase == "uninstall";
        // For uninstall no id is looked up at all, so neither the span tags nor the resource carry
        // one.
        var installationId = isUninstall ? null : ResolveInstallationId(opts.PerUser == "1", factory, stderr);
        using var source = new ActivitySource(ActivitySourceName);
        using var provider = BuildTracerProvider(ResolveConnectionString(getEnv), installationId);

        //w3c-style ids: parse the begin half's hex ids back into an activity context and start
        //explicitly parented to it.
        var parent = new ActivityContext(
            ActivityTraceId.CreateFromString(opts.TraceId.AsSpan()),
            ActivitySpanId.CreateFromString(opts.SpanId.AsSpan()),
            ActivityTraceFlags.Recorded,
            null,
            isRemote: true);
        // The parent is marked Recorded and remote, so this span joins the begin span's trace. It
        // is ended when the using block closes, before the flush below.
        using (var activity = source.StartActivity(isUninstall ? "Uninstall.End" : "Pkg.End", ActivityKind.Internal, parent))
        {
            if (activity is not null)
            {
                // Outcome defaults to "success" when -outcome is omitted.
                activity.SetTag("Outcome", opts.Outcome);
                if (!string.IsNullOrEmpty(opts.Version))
                {
                    activity.SetTag("Version", opts.Version);
                }
                SetSharedSpanTags(activity, opts, installationId);
                if (opts.Attempts is not null)
                {
                    activity.SetTag("Attempts", opts.Attempts);
                }
                if (opts.DurationSec is not null)
                {
                    activity.SetTag("InstallDurationSec", opts.DurationSec);
                }
                if (!string.IsNullOrEmpty(opts.Detail))
                {
                    activity.SetTag("Detail", opts.Detail);
                }
                if (!string.IsNullOrEmpty(opts.EarlyBootout))
                {
                    activity.SetTag("EarlyBootout", opts.EarlyBootout);
                }
                // Only the exact value "failure" sets Error status. "inprogress" and "success"
                // leave the status unset.
                if (opts.Outcome == "failure")
                {
                    activity.SetStatus(ActivityStatusCode.Error);
                }
            }
        }

        // Flushes after the span's using block has closed, so the ended span is included.
        provider.ForceFlush(FlushTimeoutMs);
        return 0;
    }

    private static int RunSetConfig(Options opts, Func<bool, IUpdaterService> createUpdaterService, string? helperDirectory)
    {
        // Any value other than "0", including an unexpected one, leaves telemetry enabled.
        var telemetryEnabled = opts.Enabled != "0";
        using var updaterService = createUpdaterService(opts.PerUser == "1");
        var installationId = updaterService.GetInstallationId();
        // A blank id or the empty GUID counts as missing, and a fresh random GUID is written in
        // its place.
        if (string.IsNullOrWhiteSpace(installationId) || installationId == System.Guid.Empty.ToString())
        {
            installationId = System.Guid.NewGuid().ToString();
        }
        // Without a helper directory, the app's own base directory is searched.
        var macOsCliPath = Path.Combine(helperDirectory ?? AppContext.BaseDirectory, MacOsCliFileName);
        var config = new UpdaterApi
        {
            TelemetryDisabled = !telemetryEnabled,
            TelemetryConnectionString = TelemetryConnectionStrings.Select(opts.DebugConnection == "1"),
            Culture = SelectCulture(opts.Culture, updaterService),
            UpdaterAppPath = File.Exists(macOsCliPath) ? macOsCliPath : updaterService.GetUpdaterAppPath(),
        };
        // Writes the id and config together through the same service instance that supplied the
        // current id.
        updaterService.WriteSettings(installationId, config);
        return 0;
    }

    /// <summary>
    /// Only begin requires a non-blank version; end accepts an empty one. Phase defaults to
    /// "install", so omitting -phase passes this check.
    /// </summary>
    private static bool IsValidSpanInvocation(Options opts) =>
        (opts.Phase == "install" || opts.Phase == "uninstall") &&
        (opts.Verb != "begin" || !string.IsNullOrWhiteSpace(opts.Version));

    private static void SetSharedSpanTags(Activity activity, Options opts, string? installationId)
    {
        // Tagged as a bool: true only for "1", so "true" or "yes" become false.
        activity.SetTag("PerUser", opts.PerUser == "1");
        if (installationId is not null)
        {
            activity.SetTag("InstallationId", installationId);
        }
        activity.SetEnvironmentTags();
    }

    private static void SetDownloadSourceTags(Activity activity, string packagePath)
    {
        var source = PkgDownloadSource.Read(packagePath);
        foreach (var tag in StudioWebDownloadSource.Tags(source))
        {
            activity.SetTag(tag.Key, tag.Value);
        }
    }

    /// <summary>
    /// An explicit connection string wins. Otherwise any non-empty UIPATH_CP_DEBUG_TELEMETRY
    /// selects the debug connection string.
    /// </summary>
    private static string? ResolveConnectionString(Func<string, string> getEnv)
    {
        var connectionString = getEnv("UIPATH_CP_TELEMETRY_CONN_STRING");
        return string.IsNullOrEmpty(connectionString)
            ? TelemetryConnectionStrings.Select(!string.IsNullOrEmpty(getEnv("UIPATH_CP_DEBUG_TELEMETRY")))
            : connectionString;
    }

    private static TracerProvider BuildTracerProvider(string? connectionString, string? installationId)
    {
        // Called before the provider is built, so the variable is already set when the exporter is
        // constructed.
        SuppressMacOsLocalNetworkPrompt();
        // Build is annotated as possibly null; the ! assumes a provider is always returned.
        return Sdk.CreateTracerProviderBuilder()
            .AddSource(ActivitySourceName)
            .SetResourceBuilder(ResourceBuilder.CreateDefault().AddService("Connected", "UiPath", serviceInstanceId: installationId))
            .AddAzureMonitorTraceExporter(o =>
            {
                o.ConnectionString = connectionString;
                o.EnableLiveMetrics = false;
                // Every span is exported: the exporter's default since 1.6 samples at 5 traces a second, which drops
                // the lone span of a short run.
                o.SamplingRatio = 1.0f;
                o.TracesPerSecond = null;
            })
            .Build()!;
    }

    private static void SuppressMacOsLocalNetworkPrompt()
    {
        // Sets a process-wide variable only on macOS and only when it is unset, so an existing
        // value is kept.
        if (OperatingSystem.IsMacOS() && string.IsNullOrWhiteSpace(Environment.GetEnvironmentVariable("WEBSITE_SITE_NAME")))
        {
            Environment.SetEnvironmentVariable("WEBSITE_SITE_NAME", "UiPathConnected");
        }
    }

    /// <summary>
    /// Reading the id must not block a span. Any exception is reported on stderr and becomes null,
    /// and a blank or empty-GUID id also becomes null.
    /// </summary>
    private static string? ResolveInstallationId(bool perUser, Func<bool, IUpdaterService> factory, TextWriter stderr)
    {
        try
        {
            using var updaterService = factory(perUser);
            var installationId = updaterService.GetInstallationId();
            return !string.IsNullOrWhiteSpace(installationId) && installationId != System.Guid.Empty.ToString()
                ? installationId
                : null;
        }
        catch (Exception ex)
        {
            stderr.WriteLine("pkg-telemetry: installation id unavailable: " + ex.Message);
            return null;
        }
    }

    private static string SelectCulture(string? requested, IUpdaterService updaterService)
    {
        // An empty or malformed tag, such as "en_US", falls back to the culture the service
        // already reports.
        return requested is { Length: > 0 } && CultureTagPattern.IsMatch(requested)
            ? requested
            : updaterService.GetCulture();
    }

    private static void WriteUsage(TextWriter stderr)
    {
        stderr.WriteLine("usage: begin -phase install|uninstall -version <v> [-perUser 0|1] [-channel <ch>] [-packagePath <pkg>]");
        stderr.WriteLine("       end -phase install|uninstall -traceId <t> -spanId <s> -outcome success|failure|inprogress [-perUser 0|1] [-version <v>] [-attempts <n>] [-durationSec <n>] [-detail <text>] [-earlyBootout <result>]");
        stderr.WriteLine("       set-config -perUser 0|1 -enabled 0|1 -debugConnection 0|1 [-culture <tag>]");
    }

    private static Options? ParseArgs(string[] args)
    {
        // Arguments must be a verb plus whole flag/value pairs, so the count must be odd. Three
        // arguments give one pair, while two leave a flag without a value and are rejected.
        if (args.Length == 0 || (args.Length - 1) % 2 != 0)
        {
            return null;
        }

        var opts = new Options { Verb = args[0] };
        for (var index = 1; index < args.Length; index += 2)
        {
            // Always in range: the odd-length check guarantees a value after every flag.
            var value = args[index + 1];
            switch (args[index])
            {
                case "-phase": opts.Phase = value; break;
                case "-version": opts.Version = value; break;
                case "-perUser": opts.PerUser = value; break;
                case "-channel": opts.Channel = value; break;
                case "-traceId": opts.TraceId = value; break;
                case "-spanId": opts.SpanId = value; break;
                case "-outcome": opts.Outcome = value; break;
                case "-attempts": opts.Attempts = value; break;
                case "-durationSec": opts.DurationSec = value; break;
                case "-detail": opts.Detail = value; break;
                case "-earlyBootout": opts.EarlyBootout = value; break;
                case "-packagePath": opts.PackagePath = value; break;
                case "-enabled": opts.Enabled = value; break;
                case "-debugConnection": opts.DebugConnection = value; break;
                case "-culture": opts.Culture = value; break;
                // One unknown flag rejects the whole command. A repeated known flag simply
                // overwrites, so the last value wins.
                default: return null;
            }
        }

        return opts;
    }

    /// <summary>
    /// Holds raw argument strings without conversion. Flags such as PerUser, Enabled and
    /// DebugConnection are compared against "0" or "1" where they are used, and the defaults apply
    /// when a flag is omitted.
    /// </summary>
    private sealed class Options
    {
        public string Verb = "";
        public string Phase = "install";
        public string Version = "";
        public string PerUser = "0";
        public string? Channel;
        public string Outcome = "success";
        public string? TraceId;
        public string? SpanId;
        public string? Attempts;
        public string? DurationSec;
        public string? Detail;
        public string? EarlyBootout;
        public string? PackagePath;
        public string Enabled = "1";
        public string DebugConnection = "0";
        public string? Culture;
    }
}
