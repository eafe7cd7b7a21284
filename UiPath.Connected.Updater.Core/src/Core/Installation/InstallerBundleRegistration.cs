using Microsoft.Extensions.Logging;

namespace UiPath.Connected.Updater.Core.Installation;

/// <summary>
/// Does nothing for every call. Constructors that are given no registration use it.
/// </summary>
internal sealed class NoOpInstallerBundleRegistration : IInstallerBundleRegistration
{
    public void HideVersionFolder(string versionDir)
    {
    }

    public void UnregisterVersion(string versionDir)
    {
    }

    public void UnregisterBundle(string bundlePath)
    {
    }
}

/// <summary>
/// Every member throws PlatformNotSupportedException, so staging a zip with AppleDouble entries
/// fails with this archive.
/// </summary>
internal sealed class UnavailableMetadataPreservingArchive : IMetadataPreservingArchive
{
    public void Extract(string zipPath, string destinationDir) => throw Unavailable();

    public void MoveTree(string sourceDir, string destinationDir) => throw Unavailable();

    public string? FindEntryNotOwnedByCurrentUser(string directory) => throw Unavailable();

    private static PlatformNotSupportedException Unavailable() =>
        new("This Installer zip carries macOS signature metadata; staging it needs /usr/bin/ditto.");
}
