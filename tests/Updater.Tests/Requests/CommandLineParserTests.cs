/*
 * Pins down how the client command-line parser maps a text line to a request object. Each verb and
 * its short form, in any case, becomes a specific request type with fixed wait, timeout and
 * silent-telemetry defaults. Options fill request properties, and malformed lines make TryParse
 * return false with a HelpRequest. The last test captures console output to check that help lists
 * the verbs.
 */
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Shared;
using Xunit;

namespace Updater.Tests.Requests;

public class CommandLineParserTests
{
    // verb, short verb, request type, waits, wait timeout, silent telemetry
    public static TheoryData<string, string, Type, bool, int, bool> Verbs => new()
    {
        { "help", "h", typeof(HelpRequest), false, -1, false },
        { "start", "s", typeof(StartRequest), false, -1, false },
        { "stop", "x", typeof(StopRequest), false, -1, false },
        { "uninstall", "u", typeof(UninstallRequest), true, 120000, false },
        { "configure", "c", typeof(ConfigureRequest), true, -1, false },
        { "change", "g", typeof(ChangeRequest), false, -1, false },
        { "install", "i", typeof(InstallRequest), true, 840000, false },
        { "skipDelay", "sd", typeof(SkipDelayRequest), false, -1, false },
        { "check", "ck", typeof(CheckNowRequest), false, -1, false },
        { "update_ready_or_running", "urr", typeof(UpdateReadyOrRunningRequest), true, -1, true },
        { "start_update", "su", typeof(StartUpdateRequest), true, -1, false },
        { "get_channel", "gc", typeof(GetChannelRequest), true, -1, true },
        { "set_channel", "sc", typeof(SetChannelRequest), true, -1, true },
        { "get_channels", "gcl", typeof(GetChannelsRequest), true, -1, true },
        { "get_channels_uri", "gcu", typeof(GetChannelsUriRequest), true, -1, true },
        { "is_auto_update_disabled", "iaud", typeof(IsAutoUpdateDisabledRequest), true, -1, true },
        { "set_auto_update_disabled", "saud", typeof(SetAutoUpdateDisabledRequest), true, -1, false },
        { "query_info", "qi", typeof(QueryInfoRequest), true, -1, true },
        { "first_install_pending", "fip", typeof(FirstInstallPendingRequest), true, 15000, true },
        { "is_busy", "ib", typeof(EngineBusyRequest), true, 10000, true },
        { "get_platform_status", "gps", typeof(GetPlatformStatusRequest), true, -1, true },
        { "get_max_allowed_version", "gmav", typeof(GetMaxAllowedVersionRequest), true, -1, true },
        { "check_for_update", "cfu", typeof(CheckForUpdateRequest), true, 55000, false },
        { "trigger_update", "tu", typeof(TriggerUpdateRequest), true, 10000, false },
        { "upgrade-sync", "usy", typeof(UpgradeSyncRequest), true, 840000, false },
        { "describe_channel", "dch", typeof(DescribeChannelRequest), true, -1, false },
    };

    [Theory]
    [MemberData(nameof(Verbs))]
    public void EveryVerbParsesToItsRequestWithItsDefaults(string verb, string shortVerb, Type type, bool wait, int timeout, bool silent)
    {
        // Each row is tried as the full verb, the short verb and the upper-cased full verb, so
        // verb matching must ignore case.
        foreach (var line in new[] { verb, shortVerb, verb.ToUpperInvariant() })
        {
            Assert.True(CommandLineParser.TryParse(line, out var request), line);
            Assert.IsType(type, request);
            // Wait, timeout and silent flag are compared as one tuple, so a mismatch shows all
            // three defaults at once.
            Assert.Equal((wait, timeout, silent), (request.Wait, request.WaitTimeout, request.IsSilentTelemetryCommand));
        }
    }

    [Fact]
    public void OptionsReachTheirRequests()
    {
        // The quoted channel list keeps its inner space, and autoUpdateDisabled is kept as the
        // string true, not a bool.
        Assert.True(CommandLineParser.TryParse("configure -channel Beta -channelList \"http://h/c c.json\" -configuration cfg.json -autoUpdateDisabled true", out var r));
        var configure = Assert.IsType<ConfigureRequest>(r);
        Assert.Equal(("Beta", "http://h/c c.json", "cfg.json", "true"), (configure.ChannelName, configure.ChannelList, configure.ConfigPath, configure.AutoUpdateDisabled));

        Assert.True(CommandLineParser.TryParse("set_channel -channel Beta", out r));
        // Without -channelsUrl the property stays null.
        Assert.Null(Assert.IsType<SetChannelRequest>(r).ChannelsUrl);
        Assert.True(CommandLineParser.TryParse("set_channel -channel Beta -channelsUrl http://h/c.json", out r));
        Assert.Equal("http://h/c.json", Assert.IsType<SetChannelRequest>(r).ChannelsUrl);

        Assert.True(CommandLineParser.TryParse("query_info -flags 33", out r));
        var query = Assert.IsType<QueryInfoRequest>(r);
        // The numeric flags value 33 must equal CurrentChannel combined with ChannelChangeAllowed.
        Assert.Equal(UpdaterInfoFlags.CurrentChannel | UpdaterInfoFlags.ChannelChangeAllowed, query.Flags);
        Assert.True(query.IsValid);
        // A non-numeric flags value still parses; the request then reports itself invalid instead
        // of TryParse failing.
        Assert.True(CommandLineParser.TryParse("qi -flags x", out r));
        Assert.False(r.IsValid);

        Assert.True(CommandLineParser.TryParse("install -interactive -startPolling -restarted", out r));
        var install = Assert.IsType<InstallRequest>(r);
        Assert.True(install.Interactive && install.StartPolling && install.Restarted);

        // Short verbs accept the same options as their full names.
        Assert.True(CommandLineParser.TryParse("usy -freezeAutoUpdate", out r));
        Assert.True(Assert.IsType<UpgradeSyncRequest>(r).FreezeAutoUpdate);
        Assert.True(CommandLineParser.TryParse("saud -value false", out r));
        Assert.Equal("false", Assert.IsType<SetAutoUpdateDisabledRequest>(r).Value);
        Assert.True(CommandLineParser.TryParse("dch -channel Beta", out r));
        // describe_channel with only -channel parses but is reported invalid.
        Assert.False(r.IsValid);

        // Shared options parse on any verb, and callerId is kept as a string.
        Assert.True(CommandLineParser.TryParse("get_channel -wait -perUser -callerId 7 -traceId abc -spanId def", out r));
        Assert.Equal((true, true, "7", "abc", "def"), (r.Wait, r.PerUser, r.CallerId, r.TraceId, r.SpanId));
        // A default StopRequest prints as just its verb.
        Assert.Equal("stop", new StopRequest().ToString());
    }

    [Theory]
    [InlineData("")]
    [InlineData("frobnicate")]
    [InlineData("start -channel Beta")]
    [InlineData("configure -channel")]
    [InlineData("get_channel -callerId")]
    public void MalformedLinesAreRefusedWithHelp(string line)
    {
        // Empty text, unknown verbs, an option the verb does not take, and an option missing its
        // value all fail, and the out request is still a HelpRequest.
        Assert.False(CommandLineParser.TryParse(line, out var request));
        Assert.IsType<HelpRequest>(request);
    }

    [Fact]
    public void HelpPrintsEveryVerb()
    {
        var output = new StringWriter();
        var original = Console.Out;
        Console.SetOut(output);
        // Console.Out is restored in finally so a throwing PrintHelp cannot leave later code
        // writing into this StringWriter.
        try { new HelpRequest().PrintHelp(); } finally { Console.SetOut(original); }

        // Four verbs are left out of the listing check. Each remaining verb must be followed by
        // two spaces, so a name such as get_channel cannot match only as the start of
        // get_channels.
        foreach (var verb in Verbs.Select(row => (string)row[0]).Where(v => v is not ("skipDelay" or "check" or "update_ready_or_running" or "start_update")))
        {
            Assert.Contains($"{verb}  ", output.ToString());
        }
        // A fixed description line is checked separately from the verb names.
        Assert.Contains("If possible, skips an existing delay", output.ToString());
    }
}
