/*
 * Exercises packaging end to end on real temporary folders. It builds a compressed package with
 * its metadata file, validates the unpacked content against its manifest, creates and applies a
 * patch between two versions, and round-trips a payload through each compression format. The file
 * system, compression service and folder patcher come from the container that AddPatcher fills.
 * The generator, serializer and validator are built directly, so the builders and the assertions
 * share the same instances.
 */
using System.IO.Abstractions;
using Microsoft.Extensions.DependencyInjection;
using UiPath.Connected.Package.Api.Packaging;
using UiPath.Connected.Package.Api.Packaging.Manifest;
using UiPath.Connected.Package.Api.Patching;
using UiPath.Connected.Package.Api.Patching.Compression;
using UiPath.Connected.Package.Api.Patching.IoC;
using UiPath.Connected.Package.Api.Patching.Patchers;
using Xunit;

namespace Updater.Tests.Packaging;

public class PackagingTests
{
    /// <summary>
    /// Kept so the patch test can resolve IFolderPatcher and PatchingOptions from the same
    /// registrations as the shared services.
    /// </summary>
    private readonly ServiceProvider _services;
    private readonly IFileSystem _fileSystem;
    private readonly ICompressionService _compression;
    private readonly ManifestGenerator _generator;
    private readonly ManifestSerializer _serializer;
    private readonly PackageValidator _validator;

    public PackagingTests()
    {
        var services = new ServiceCollection();
        services.AddPatcher();
        _services = services.BuildServiceProvider();
        _fileSystem = _services.GetRequiredService<IFileSystem>();
        _compression = _services.GetRequiredService<ICompressionService>();
        _generator = new ManifestGenerator(_fileSystem, new FileHash());
        _serializer = new ManifestSerializer(_fileSystem);
        _validator = new PackageValidator(_fileSystem, new FileHash());
    }

    /// <summary>
    /// A new builder on each call, wired only to the shared fields.
    /// </summary>
    private PackageBuilder Builder() => new(_fileSystem, _generator, _serializer, _validator, _compression);

    /// <summary>
    /// Writes each relative path with its bytes under root. Parent folders are created first, so
    /// nested keys such as sub/b.bin work. Root is returned so the call can be passed straight in
    /// as the payload folder.
    /// </summary>
    private static string Payload(string root, Dictionary<string, byte[]> files)
    {
        foreach (var (path, data) in files)
        {
            Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(root, path))!);
            File.WriteAllBytes(Path.Combine(root, path), data);
        }
        return root;
    }

    [Fact]
    public void BuiltPackageValidatesUntilAFileIsAltered()
    {
        var work = TestEnvironment.NewFolder("package");
        var payload = Payload(Path.Combine(work, "payload"), new() { ["a.txt"] = "alpha"u8.ToArray(), ["sub/b.bin"] = new byte[] { 1, 2, 3 } });
        var output = _fileSystem.DirectoryInfo.New(Path.Combine(work, "out"));

        // The archive goes into the output folder and the metadata JSON to the given path; success
        // is reported as a boolean.
        Assert.True(Builder().BuildPackage("Robot", "1.0.0", payload, output, Path.Combine(work, "out", "robot.json"), new() { ["Channel"] = "Stable" }, CompressionFormat.Zip));

        var archive = Path.Combine(output.FullName, "UiPath.Connected.Robot.1.0.0.zip");
        var metadata = _serializer.FromFile<UiPath.Connected.Package.Api.Packaging.Manifest.Data.PackageMetadata>(Path.Combine(work, "out", "robot.json"));
        Assert.Equal(new FileInfo(archive).Length, metadata.CompressedSize);
        // The uncompressed size is the sum of the payload bytes: "alpha" is 5 and b.bin is 3,
        // giving 8.
        Assert.Equal(8, metadata.UncompressedSize);

        var unpacked = Path.Combine(work, "unpacked");
        // The unpacked package holds the payload under a Files folder, which is what the validator
        // checks against the manifest.
        _compression.UncompressPackage(archive, unpacked);
        Assert.True(_validator.ValidateUncompressedPackage(unpacked));

        // Changing a listed file's content must fail validation.
        File.WriteAllText(Path.Combine(unpacked, "Files", "a.txt"), "altered");
        Assert.False(_validator.ValidateUncompressedPackage(unpacked));
        File.WriteAllText(Path.Combine(unpacked, "Files", "a.txt"), "alpha");
        // With the content restored, an unlisted extra file alone must still fail, so the check
        // covers the file set as well as contents.
        File.WriteAllText(Path.Combine(unpacked, "Files", "extra.txt"), "not in the manifest");
        Assert.False(_validator.ValidateUncompressedPackage(unpacked));
    }

    [Fact]
    public void PatchTurnsVersionOneIntoVersionTwo()
    {
        var work = TestEnvironment.NewFolder("patch");
        // A fixed seed keeps the 40000 random bytes the same on every run.
        var random = new Random(7);
        var big = new byte[40000];
        random.NextBytes(big);
        var bigV2 = (byte[])big.Clone();
        // Only two bytes far apart differ, so big.dll is a modified file and is expected to appear
        // in the patch as big.dll.patch.
        bigV2[100] ^= 0xFF;
        bigV2[30000] ^= 0x55;
        var v1 = Payload(Path.Combine(work, "v1"), new() { ["a.txt"] = "one"u8.ToArray(), ["gone.txt"] = "bye"u8.ToArray(), ["lib/big.dll"] = big });
        // Between versions a.txt changes, gone.txt is removed, new.txt is added and big.dll is
        // modified, covering each kind of change.
        var v2 = Payload(Path.Combine(work, "v2"), new() { ["a.txt"] = "two"u8.ToArray(), ["new.txt"] = "hi"u8.ToArray(), ["lib/big.dll"] = bigV2 });
        var packages = _fileSystem.DirectoryInfo.New(Path.Combine(work, "packages"));
        Assert.True(Builder().BuildPackage("Robot", "1.0.0", v1, packages, Path.Combine(work, "m1.json"), new(), CompressionFormat.Zip));
        Assert.True(Builder().BuildPackage("Robot", "2.0.0", v2, packages, Path.Combine(work, "m2.json"), new(), CompressionFormat.Zip));

        var patches = new PatchBuilder(_compression, _fileSystem, _services.GetRequiredService<IFolderPatcher>(), _serializer, _generator, _services.GetRequiredService<PatchingOptions>());
        var v1Package = Path.Combine(packages.FullName, "UiPath.Connected.Robot.1.0.0.zip");
        patches.CreatePackagePatch(v1Package, Path.Combine(packages.FullName, "UiPath.Connected.Robot.2.0.0.zip"), Path.Combine(work, "patches"), Path.Combine(work, "tmp1"), CompressionFormat.Zip);
        // The patch archive and its JSON file name the new version before the old one.
        var patch = Path.Combine(work, "patches", "UiPath.Connected.Robot.Patch.2.0.0_1.0.0.zip");
        Assert.True(File.Exists(Path.Combine(work, "patches", "UiPath.Connected.Robot.Patch.2.0.0_1.0.0.json")));

        var patchContents = Path.Combine(work, "patch-contents");
        _compression.UncompressPackage(patch, patchContents);
        Assert.True(File.Exists(Path.Combine(patchContents, "Content", "Files", "lib", "big.dll.patch")));

        var rebuilt = Path.Combine(work, "rebuilt.zip");
        // Applying the patch to the v1 archive must rebuild a package that validates and holds
        // exactly the v2 files, with gone.txt absent and big.dll byte-identical to bigV2.
        patches.ApplyPackagePatch(v1Package, rebuilt, patch, Path.Combine(work, "tmp2"), CompressionFormat.Zip);
        var unpacked = Path.Combine(work, "rebuilt");
        _compression.UncompressPackage(rebuilt, unpacked);
        Assert.True(_validator.ValidateUncompressedPackage(unpacked));
        Assert.Equal(new[] { "a.txt", "lib/big.dll", "new.txt" },
            Directory.GetFiles(Path.Combine(unpacked, "Files"), "*", SearchOption.AllDirectories).Select(f => Path.GetRelativePath(Path.Combine(unpacked, "Files"), f)).Order().ToArray());
        Assert.Equal(bigV2, File.ReadAllBytes(Path.Combine(unpacked, "Files", "lib", "big.dll")));
        Assert.Equal("two", File.ReadAllText(Path.Combine(unpacked, "Files", "a.txt")));
    }

    [Theory]
    [InlineData(CompressionFormat.Zip)]
    [InlineData(CompressionFormat.TarLZip)]
    public void PayloadRoundTripsThroughEachFormat(CompressionFormat format)
    {
        var work = TestEnvironment.NewFolder("compress");
        // The nested 5000-byte file cycles through byte values 0 to 255 and checks that deep
        // folders and binary content survive each format.
        var payload = Payload(Path.Combine(work, "in"), new() { ["x.txt"] = "x"u8.ToArray(), ["deep/er/y.bin"] = Enumerable.Range(0, 5000).Select(i => (byte)i).ToArray() });
        var archive = Path.Combine(work, "payload.archive");
        _compression.CompressPackagePayload(payload, archive, format);
        // Unlike a built package, a payload compressed directly comes back at the output root,
        // without a Files folder.
        _compression.UncompressPackage(archive, Path.Combine(work, "out"));
        Assert.Equal(File.ReadAllBytes(Path.Combine(payload, "deep/er/y.bin")), File.ReadAllBytes(Path.Combine(work, "out", "deep/er/y.bin")));
        Assert.Equal("x", File.ReadAllText(Path.Combine(work, "out", "x.txt")));
    }
}
