// Stand-in for the update feed server, which cannot be had here. On 127.0.0.1 it serves a feed it makes at start:
// the channels list, a v2 platform definition, for each platform version an installer and an updater manifest signed
// with 008's JsonSigner, and the installer zip (holding the installer stand-in), each with Content-Length; other
// paths get 404. POSTs (telemetry) are recorded to telemetry.jsonl. The signing chain (a root added to the
// CurrentUser Root store, a leaf with the subject the shipped validator requires) is made once and kept in the feed
// folder, beside bin/codesign, the codesign stand-in.
using System.IO.Compression;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Microsoft.IdentityModel.Tokens;
using Newtonsoft.Json.Linq;
using UiPath.Connected.Package.Api.JsonSigning;
using UiPath.Connected.Package.Api.JsonSigning.Extensions;
using UiPath.Connected.Package.Api.JsonSigning.Validation;

namespace FeedServer;

public sealed class FeedServer : IDisposable
{
    public const string Channel = "Stable";
    private const string LeafSubject = "CN=\"UiPath, Inc.\", O=\"UiPath, Inc.\", L=New York, S=New York, C=US";
    private readonly HttpListener _listener = new();
    private readonly string _dir;

    public string BaseUrl { get; }
    public string ChannelsUrl => BaseUrl + "channels.json";
    public string FeedFolder => Path.Combine(_dir, "feed");
    public string BinFolder => Path.Combine(_dir, "bin");
    public string TelemetryLog => Path.Combine(_dir, "telemetry.jsonl");

    /// <param name="versions">The platform versions, oldest first: the last is current, the one before it previous.</param>
    public FeedServer(string dir, int port, IReadOnlyList<string> versions)
    {
        _dir = Path.GetFullPath(dir);
        BaseUrl = $"http://127.0.0.1:{port}/";
        Directory.CreateDirectory(FeedFolder);
        Directory.CreateDirectory(BinFolder);
        var (key, leaf) = SigningChain();
        foreach (var version in versions)
        {
            Publish(version, key, leaf);
        }

        Write("channels.json", new JObject
        {
            ["Channels"] = new JArray(new JObject
            {
                ["Name"] = Channel,
                ["PlatformDefinitionUrl"] = "stable/definition.json",
                ["ArtifactDownloadRoot"] = BaseUrl + "artifacts",
            }),
            ["PlatformDefinitionDownloadRoot"] = BaseUrl + "definitions",
            ["PlatformManifestDownloadRoot"] = BaseUrl + "manifests",
        }.ToString());
        var definition = new JObject
        {
            ["Format"] = "v2",
            ["RolloutPercentage"] = 100,
            ["CurrentPlatform"] = Segment(versions[^1]),
            ["Platforms"] = new JArray(versions.Reverse().Select(v => new JObject { ["Version"] = v })),
        };
        if (versions.Count > 1)
        {
            definition["PreviousPlatform"] = Segment(versions[^2]);
        }
        Write("definitions/stable/definition.json", definition.ToString());

        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    private static JObject Segment(string version) => new()
    {
        ["Version"] = version,
        ["InstallerManifest"] = $"installer-manifest.{version}.json",
        ["UpdaterManifest"] = $"updater-manifest.{version}.json",
    };

    private void Publish(string version, RSA key, X509Certificate2 leaf)
    {
        var installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "installer-cli.sh"));
        using var zip = new MemoryStream();
        using (var archive = new ZipArchive(zip, ZipArchiveMode.Create, leaveOpen: true))
        {
            var entry = archive.CreateEntry("Files/UiPath.Connected.Installer.Cli");
            entry.ExternalAttributes = Convert.ToInt32("100755", 8) << 16;
            // A fixed time keeps the zip, and so its hash in the manifests, the same on every start.
            entry.LastWriteTime = new DateTimeOffset(2026, 1, 1, 0, 0, 0, TimeSpan.Zero);
            using var stream = entry.Open();
            stream.Write(installer);
        }
        var zipName = $"artifacts/UiPath.Connected.Installer.{version}.zip";
        Write(zipName, zip.ToArray());
        var signedList = Path.Combine(_dir, "signed-files.txt");
        File.AppendAllLines(signedList, [Convert.ToHexStringLower(SHA256.HashData(installer))]);
        File.WriteAllText(Path.Combine(BinFolder, "codesign"), File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "codesign.sh")).Replace("SIGNED_LIST", signedList));
        File.SetUnixFileMode(Path.Combine(BinFolder, "codesign"), (UnixFileMode)Convert.ToInt32("755", 8));

        Write($"manifests/installer-manifest.{version}.json", Sign(new JObject
        {
            ["Date"] = "20260101",
            ["Packages"] = new JArray(new JObject { ["Name"] = "Robot", ["Version"] = version, ["CompressionFormat"] = "Zip" }),
            ["Products"] = new JArray(new JObject { ["Name"] = "Robot", ["Version"] = version }),
        }, key, leaf));
        Write($"manifests/updater-manifest.{version}.json", Sign(new JObject
        {
            ["Date"] = "20260101",
            ["Version"] = version,
            ["InstallerMetadata"] = Metadata("Installer", version, zip.ToArray()),
            // The updater version is not newer than the running one's, so no updater package is asked for.
            ["UpdaterMetadata"] = Metadata("Updater", "1.0.0", []),
        }, key, leaf));
    }

    private static JObject Metadata(string name, string version, byte[] package) => new()
    {
        ["Name"] = name,
        ["Version"] = version,
        ["UncompressedSize"] = "0",
        ["CompressedSize"] = package.Length.ToString(),
        ["CompressedHash"] = Convert.ToHexString(SHA256.HashData(package)),
    };

    private static string Sign(JObject document, RSA key, X509Certificate2 leaf)
    {
        var signer = new JsonSigner(new CertificateValidator(new CertificateChainProvider()));
        document.AddSignature(signer.Sign(document.ToString(), new RsaSecurityKey(key), leaf));
        return document.ToString();
    }

    /// <summary>The root and leaf of the feed folder, made (and the root trusted) on the first start.</summary>
    private (RSA, X509Certificate2) SigningChain()
    {
        var rootFile = Path.Combine(_dir, "root.pfx");
        var leafFile = Path.Combine(_dir, "leaf.pfx");
        if (!File.Exists(leafFile))
        {
            using var rootKey = RSA.Create(2048);
            var rootRequest = new CertificateRequest($"CN=Feed Stand-in Root {Guid.NewGuid():N}", rootKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            rootRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(true, false, 0, true));
            rootRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.KeyCertSign | X509KeyUsageFlags.CrlSign, true));
            using var root = rootRequest.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-2), DateTimeOffset.UtcNow.AddYears(5));
            using var leafKey = RSA.Create(2048);
            var leafRequest = new CertificateRequest(LeafSubject, leafKey, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            leafRequest.CertificateExtensions.Add(new X509BasicConstraintsExtension(false, false, 0, true));
            leafRequest.CertificateExtensions.Add(new X509KeyUsageExtension(X509KeyUsageFlags.DigitalSignature, true));
            using var issued = leafRequest.Create(root, DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddYears(4), RandomNumberGenerator.GetBytes(16));
            File.WriteAllBytes(rootFile, root.Export(X509ContentType.Cert));
            File.WriteAllBytes(leafFile, issued.CopyWithPrivateKey(leafKey).Export(X509ContentType.Pfx));
        }

        using var store = new X509Store(StoreName.Root, StoreLocation.CurrentUser);
        store.Open(OpenFlags.ReadWrite);
        store.Add(X509CertificateLoader.LoadCertificateFromFile(rootFile));
        var leaf = X509CertificateLoader.LoadPkcs12FromFile(leafFile, null, X509KeyStorageFlags.Exportable);
        return (leaf.GetRSAPrivateKey()!, leaf);
    }

    private void Write(string path, string text) => Write(path, Encoding.UTF8.GetBytes(text));

    private void Write(string path, byte[] data)
    {
        var file = Path.Combine(FeedFolder, path);
        Directory.CreateDirectory(Path.GetDirectoryName(file)!);
        File.WriteAllBytes(file, data);
    }

    private async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext context;
            try { context = await _listener.GetContextAsync(); } catch { return; }
            try
            {
                // Any POST, whatever its path, is taken as a telemetry batch, and the reply
                // reports every non-empty line as both received and accepted without parsing any
                // of them, unlike the Application Insights ingestion endpoint, which accepts posts
                // only on its track path, checks each item and lists any items it rejects under
                // errors.
                if (context.Request.HttpMethod == "POST")
                {
                    Stream body = context.Request.InputStream;
                    if (context.Request.Headers["Content-Encoding"] == "gzip") body = new GZipStream(body, CompressionMode.Decompress);
                    var lines = new StreamReader(body).ReadToEnd().Split('\n', StringSplitOptions.RemoveEmptyEntries);
                    lock (_listener) File.AppendAllLines(TelemetryLog, lines);
                    Reply(context, 200, $"{{\"itemsReceived\":{lines.Length},\"itemsAccepted\":{lines.Length},\"errors\":[]}}");
                    continue;
                }

                var file = Path.GetFullPath(Path.Combine(FeedFolder, context.Request.Url!.AbsolutePath.TrimStart('/')));
                if (file.StartsWith(FeedFolder + Path.DirectorySeparatorChar) && File.Exists(file))
                {
                    Reply(context, 200, File.ReadAllBytes(file));
                }
                else
                {
                    Reply(context, 404, "not found");
                }
            }
            catch (Exception e)
            {
                Console.Error.WriteLine(e);
            }
            finally
            {
                context.Response.Close();
            }
        }
    }

    private static void Reply(HttpListenerContext context, int status, string text) => Reply(context, status, Encoding.UTF8.GetBytes(text));

    private static void Reply(HttpListenerContext context, int status, byte[] body)
    {
        context.Response.StatusCode = status;
        context.Response.ContentType = "application/json; charset=utf-8";
        context.Response.ContentLength64 = body.Length;
        context.Response.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();
}
