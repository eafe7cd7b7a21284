/*
 * Holds a shared constant naming the full-signature staging marker.
 */
namespace UiPath.Connected.Updater.Core.Installation;

public static class InstallerStagingMarkers
{
    public const string FullSignature = ".uipath-full-signature";
}
