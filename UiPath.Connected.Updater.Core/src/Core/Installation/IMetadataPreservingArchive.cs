/*
 * Declares archive extraction and directory-tree moves, plus a lookup that returns an entry not
 * owned by the current user, or null.
 */
namespace UiPath.Connected.Updater.Core.Installation;

public interface IMetadataPreservingArchive
{
    void Extract(string zipPath, string destinationDir);
    void MoveTree(string sourceDir, string destinationDir);
    string? FindEntryNotOwnedByCurrentUser(string directory);
}
