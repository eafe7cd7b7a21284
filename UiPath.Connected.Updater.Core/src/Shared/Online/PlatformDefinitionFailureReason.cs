/*
 * Lists why a platform definition lookup may fail, or None.
 */
namespace UiPath.Connected.Updater.Shared.Online;

internal enum PlatformDefinitionFailureReason
{
    None,
    Unavailable,
    PolicyCappedAllVersions
}
