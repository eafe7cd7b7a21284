/*
 * Three-way answer to whether the updater itself needs an update, including Unknown.
 */
namespace UiPath.Connected.Updater.Core.Platform;

public enum UpdaterUpdateCheck
{
    NotNeeded,
    Needed,
    Unknown
}
