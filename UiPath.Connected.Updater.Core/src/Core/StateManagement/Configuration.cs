/*
 * Holds the update channel settings as a record, so two instances are equal when all their values
 * match. IsConfigured relies on this: it clears AutoUpdateDisabled and compares the result with
 * the all-null instance. ToString puts each value on its own line and writes "empty" or "not set"
 * where a value is missing.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public record Configuration(string ChannelName, string ConfigFilePath, string ChannelsDownloadURL)
{
    public bool? AutoUpdateDisabled
    {
        get; init;
    } = null;

    /// <summary>
    /// Builds a new all-null instance on each access. Value equality still lets it serve as the
    /// comparison target in IsConfigured.
    /// </summary>
    public static Configuration NullConfiguration => new(null, null, null);

    /// <summary>
    /// True when a channel has actually been configured. A configuration carrying
    /// nothing but <see cref="AutoUpdateDisabled"/> is still null.
    /// </summary>
    public bool IsConfigured => this with { AutoUpdateDisabled = null } != NullConfiguration;

    public override string ToString()
    {
        return
            "\n" +
            nameof(ChannelName) + (string.IsNullOrEmpty(ChannelName) ? " empty" : " " + ChannelName) + "\n" +
            nameof(ConfigFilePath) + (string.IsNullOrEmpty(ConfigFilePath) ? " empty" : " " + ConfigFilePath) + "\n" +
            nameof(ChannelsDownloadURL) + (string.IsNullOrEmpty(ChannelsDownloadURL) ? " empty" : " " + ChannelsDownloadURL) + "\n" +
            nameof(AutoUpdateDisabled) + (AutoUpdateDisabled.HasValue ? $" {AutoUpdateDisabled.Value}" : " not set");
    }
}
