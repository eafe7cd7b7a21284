/*
 * Holds three updater settings as an immutable record and renders them as multi-line text with one
 * labelled line per setting.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

/// <summary>
/// Snapshot of updater-related settings.
/// </summary>
public record Configuration(string ChannelName, string ConfigFilePath, string ChannelsDownloadURL)
{
    /// <summary>
    /// Each access builds a new instance with every value null, but record value equality still
    /// makes two of them compare equal.
    /// </summary>
    public static Configuration NullConfiguration => new(null, null, null);

    /// <summary>
    /// Begins with a newline, and writes "empty" for null or empty values, so ChannelName "beta"
    /// gives "ChannelName beta" and a null one gives "ChannelName empty".
    /// </summary>
    public override string ToString()
        => $"\n" +
           $"{nameof(ChannelName)}{(string.IsNullOrEmpty(ChannelName) ? " empty" : " " + ChannelName)}\n" +
           $"{nameof(ConfigFilePath)}{(string.IsNullOrEmpty(ConfigFilePath) ? " empty" : " " + ConfigFilePath)}\n" +
           $"{nameof(ChannelsDownloadURL)}{(string.IsNullOrEmpty(ChannelsDownloadURL) ? " empty" : " " + ChannelsDownloadURL)}";
}
