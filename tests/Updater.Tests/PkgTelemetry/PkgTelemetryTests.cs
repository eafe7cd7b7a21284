/*
 * Drives the package telemetry command-line app in process through PkgTelemetryApp.Run, with
 * injected output and error writers and an environment lookup function. The tests cover settings
 * written by set-config and read back through the updater service, and begin and end spans
 * delivered to a local recording server. They also cover bad or opted-out calls that emit nothing,
 * and reading the download id from a binary plist attribute.
 */
using System.Diagnostics;
using System.Text;
using UiPath.Connected.MacOS.Updater.PkgTelemetry;
using UiPath.Connected.Updater.Api;
using Xunit;

namespace Updater.Tests.PkgTelemetry;

public class PkgTelemetryTests
{
    /// <summary>
    /// Every invocation, even a rejected one, must return exit code 0; problems show only in the
    /// error text. Output is trimmed before callers split or compare it.
    /// </summary>
    private static (string Out, string Error) Run(Func<string, string> env, params string[] args)
    {
        var output = new StringWriter();
        var error = new StringWriter();
        Assert.Equal(0, PkgTelemetryApp.Run(args, output, error, env));
        return (output.ToString().Trim(), error.ToString());
    }

    [Fact]
    public void SetConfigWritesTheApiSettings()
    {
        TestEnvironment.NewHome();
        // The lookup returns null for every variable, so only the arguments decide the stored
        // settings.
        Run(_ => null!, "set-config", "-perUser", "1", "-enabled", "1", "-debugConnection", "0", "-culture", "de-DE");

        // A new service reads back what set-config stored, including an installation id that must
        // be a non-empty GUID.
        using var service = UpdaterService.Create(true);
        Assert.True(service.IsTelemetryEnabled());
        Assert.Equal("de-DE", service.GetCulture());
        Assert.True(Guid.TryParse(service.GetInstallationId(), out var id) && id != Guid.Empty);
    }

    [Fact]
    public void BeginAndEndSendTheirSpansToTheConnectionString()
    {
        TestEnvironment.NewHome();
        // W3C ids are forced so the printed trace id and span id are 32 and 16 lowercase hex
        // characters.
        Activity.DefaultIdFormat = ActivityIdFormat.W3C;
        Activity.ForceDefaultIdFormat = true;
        // The feed server receives telemetry at its BaseUrl and writes each received item to
        // TelemetryLog.
        using var recorder = new global::FeedServer.FeedServer(TestEnvironment.NewFolder("recorder"), TestEnvironment.FreePort(), ["1.0.0"]);
        var env = new Dictionary<string, string>
        {
            ["UIPATH_CP_TELEMETRY_CONN_STRING"] = $"InstrumentationKey=00000000-0000-0000-0000-000000000000;IngestionEndpoint={recorder.BaseUrl}",
        };

        // begin prints the trace id and span id separated by a space; end is given both, and its
        // span must carry the same trace id.
        var ids = Run(k => env.GetValueOrDefault(k)!, "begin", "-phase", "install", "-version", "1.2.3", "-perUser", "1", "-channel", "Stable").Out.Split(' ');
        Assert.Matches("^[0-9a-f]{32}$", ids[0]);
        Assert.Matches("^[0-9a-f]{16}$", ids[1]);
        Run(k => env.GetValueOrDefault(k)!, "end", "-phase", "install", "-traceId", ids[0], "-spanId", ids[1], "-outcome", "failure", "-detail", "disk full");

        // Only lines with RemoteDependency records count as spans here.
        var spans = File.ReadAllLines(recorder.TelemetryLog).Where(l => l.Contains("\"RemoteDependency\"")).ToList();
        Assert.Contains(spans, s => s.Contains("\"name\":\"Pkg.Start\"") && s.Contains("\"Version\":\"1.2.3\"") && s.Contains("\"Channel\":\"Stable\"") && s.Contains(ids[0]));
        Assert.Contains(spans, s => s.Contains("\"name\":\"Pkg.End\"") && s.Contains("\"Outcome\":\"failure\"") && s.Contains(ids[0]));
    }

    [Fact]
    public void BadOrOptedOutInvocationsEmitNothing()
    {
        TestEnvironment.NewHome();
        // Incomplete or unrecognised phase arguments and an unknown verb print usage to the error
        // writer, while the exit code stays 0.
        Assert.Contains("usage:", Run(_ => null!, "begin", "-phase", "install", "-perUser", "1").Error);
        Assert.Contains("usage:", Run(_ => null!, "begin", "-phase", "reinstall", "-version", "1.2.3").Error);
        Assert.Contains("usage:", Run(_ => null!, "frobnicate").Error);
        // With telemetry disabled through the environment, a valid begin writes nothing to either
        // stream, not even ids.
        Assert.Equal(("", ""), Run(k => k == "UIPATH_CP_TELEMETRY_ENABLED" ? "0" : null!, "begin", "-phase", "install", "-version", "1.2.3"));
    }

    /// <summary>A binary plist holding one array of ASCII strings, as the quarantine attribute holds the download URLs.</summary>
    private static byte[] StringArrayPlist(params string[] strings)
    {
        // Every offset and object reference is written as a single byte, so this only works while
        // the whole plist is under 256 bytes and each string under 256 characters.
        var body = new MemoryStream();
        body.Write("bplist00"u8);
        var offsets = new List<long> { body.Position };
        // The array object comes first, followed by its references 1 to n, pointing at the string
        // objects written after it.
        body.WriteByte((byte)(0xA0 | strings.Length));
        for (var i = 0; i < strings.Length; i++) body.WriteByte((byte)(i + 1));
        foreach (var text in strings)
        {
            offsets.Add(body.Position);
            body.Write([0x5F, 0x10, (byte)text.Length]);
            body.Write(Encoding.ASCII.GetBytes(text));
        }
        // The offset table lists the array and then each string; the trailer records the object
        // count and where the table starts.
        var tableStart = body.Position;
        foreach (var offset in offsets) body.WriteByte((byte)offset);
        var trailer = new byte[32];
        trailer[6] = 1;
        trailer[7] = 1;
        trailer[15] = (byte)offsets.Count;
        trailer[31] = (byte)tableStart;
        body.Write(trailer);
        return body.ToArray();
    }

    [Fact]
    public void DownloadSourceComesFromTheFirstUrlOfTheAttribute()
    {
        // Only the first URL is read: its swDownloadId value abc-123 is returned and the second
        // URL is ignored.
        var found = PkgDownloadSource.FromAttribute(StringArrayPlist("https://downloads.example/pkg?swDownloadId=abc-123&x=1", "https://example/"));
        Assert.Equal(("ok", "abc-123"), (found.Status, found.DownloadId));
        // Separate statuses distinguish a URL without the parameter, an empty array, and bytes
        // that are not a plist at all.
        Assert.Equal("noParam", PkgDownloadSource.FromAttribute(StringArrayPlist("https://downloads.example/pkg")).Status);
        Assert.Equal("noAttribute", PkgDownloadSource.FromAttribute(StringArrayPlist()).Status);
        Assert.Equal("readError", PkgDownloadSource.FromAttribute("not a plist"u8).Status);
    }
}
