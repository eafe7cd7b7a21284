/*
 * Keeps the updater's channel configuration in memory and persists it as a key/value state file
 * through the serializer. GetConfiguration loads the file lazily on first use and caches the
 * result. When nothing was stored it falls back to Configuration.NullConfiguration.
 * SetConfiguration replaces the cache, writes the file and then records the channel name through
 * the registry writer. TrySetConfiguration wraps that in a compare-and-set under the shared lock.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Registry;

namespace UiPath.Connected.Updater.Core.StateManagement;

internal class ConfigurationProvider : IConfigurationProvider
{
    /// <summary>
    /// Keys in the persisted dictionary; a key is present only when its value was non-empty at save
    /// time.
    /// </summary>
    private const string CHANNEL_LIST_KEY = "CHANNEL_LIST_KEY";
    private const string CHANNEL_KEY = "CHANNEL_KEY";
    private const string CONFIG_PATH_KEY = "CONFIG_PATH_KEY";

    private readonly IApplicationConstants _applicationConstants;
    private readonly IKeyValueSerializer _keyValueSerializer;
    private readonly IChannelRegistryWriter _channelRegistryWriter;
    /// <summary>
    /// Null means not loaded yet; once a load finds nothing it holds NullConfiguration, so the file
    /// is not read again until SetConfiguration replaces it.
    /// </summary>
    private Configuration? _currentConfiguration = null;
    private readonly object _lock = new();

    public ConfigurationProvider(IApplicationConstants applicationConstants, IKeyValueSerializer keyValueSerializer, IChannelRegistryWriter channelRegistryWriter)
    {
        _applicationConstants = applicationConstants;
        _keyValueSerializer = keyValueSerializer;
        _channelRegistryWriter = channelRegistryWriter;
    }

    public bool IsConfigured() => GetConfiguration() != Configuration.NullConfiguration;

    public Configuration GetConfiguration()
    {
        if (_currentConfiguration == null)
        {
            LoadConfiguration();

            // The config json file doesn't exist
            if (_currentConfiguration == null)
            {
                return _currentConfiguration = Configuration.NullConfiguration;
            }
        }

        return _currentConfiguration;
    }

    public void SetConfiguration(Configuration configuration)
    {
        if (configuration == null)
        {
            throw new ArgumentNullException(nameof(configuration));
        }

        lock (_lock)
        {
            // A new instance is built from the three properties, so the cached object is never the
            // caller's own reference.
            _currentConfiguration = new Configuration(
                configuration.ChannelName,
                configuration.ConfigFilePath,
                configuration.ChannelsDownloadURL
            );

            // The file is written before the registry. A null or empty channel name reaches the
            // registry writer as an empty string.
            SaveConfiguration();
            _channelRegistryWriter.WriteChannel(_currentConfiguration.ChannelName ?? string.Empty);
        }
    }

    public bool TrySetConfiguration(Configuration expected, Configuration next)
    {
        if (expected == null)
        {
            throw new ArgumentNullException(nameof(expected));
        }
        if (next == null)
        {
            throw new ArgumentNullException(nameof(next));
        }

        lock (_lock)
        {
            // GetConfiguration may load the file first. Monitor locks are re-entrant, so the
            // nested locks in LoadConfiguration and SetConfiguration do not block this thread.
            if (GetConfiguration() != expected)
            {
                return false;
            }

            SetConfiguration(next);
            return true;
        }
    }

    private void SaveConfiguration()
    {
        if (_currentConfiguration == null)
        {
            return;
        }

        lock (_lock)
        {
            var configExtractedKeyValues = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(_currentConfiguration.ChannelsDownloadURL))
            {
                configExtractedKeyValues.Add(CHANNEL_LIST_KEY, _currentConfiguration.ChannelsDownloadURL);
            }

            if (!string.IsNullOrEmpty(_currentConfiguration.ConfigFilePath))
            {
                configExtractedKeyValues.Add(CONFIG_PATH_KEY, _currentConfiguration.ConfigFilePath);
            }

            if (!string.IsNullOrEmpty(_currentConfiguration.ChannelName))
            {
                configExtractedKeyValues.Add(CHANNEL_KEY, _currentConfiguration.ChannelName);
            }

            // An all-empty configuration is still written, so it replaces the previous file.
            _keyValueSerializer.SaveState(configExtractedKeyValues, _applicationConstants.ConfigurationFileName);
        }
    }

    /// <summary>
    /// Loads the configuration settings from the specified JSON file into the current configuration.
    /// </summary>
    private void LoadConfiguration()
    {
        lock (_lock)
        {
            var configExtractedKeyValues = _keyValueSerializer.LoadState(_applicationConstants.ConfigurationFileName);

            // A missing file and an empty dictionary are treated alike: the cache stays null and
            // GetConfiguration then caches NullConfiguration. An all-empty saved configuration
            // therefore reads back as not configured.
            if (configExtractedKeyValues == null || configExtractedKeyValues.Count < 1)
            {
                return;
            }

            // Absent keys leave the out value null, so a value saved empty reads back as null; for
            // example, a channel of "Stable" saved with an empty URL reloads with
            // ChannelsDownloadURL null.
            configExtractedKeyValues.TryGetValue(CHANNEL_KEY, out var channelName);
            configExtractedKeyValues.TryGetValue(CHANNEL_LIST_KEY, out var channelsUrl);
            configExtractedKeyValues.TryGetValue(CONFIG_PATH_KEY, out var configFilePath);

            _currentConfiguration = new Configuration(channelName, configFilePath, channelsUrl);
        }
    }
}
