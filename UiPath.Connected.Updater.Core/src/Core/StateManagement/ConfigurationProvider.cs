using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Core.Registry;

namespace UiPath.Connected.Updater.Core.StateManagement
{
    /// <summary>
    /// The configuration is loaded from disk once and cached. Every write goes through
    /// SetConfiguration under _lock.
    /// </summary>
    internal class ConfigurationProvider : IConfigurationProvider
    {
        private readonly IApplicationConstants _applicationConstants;
        private readonly IKeyValueSerializer _keyValueSerializer;
        private readonly IChannelRegistryWriter _channelRegistryWriter;
        /// <summary>
        /// Null only until the first load. After that it is never null again.
        /// </summary>
        private Configuration _currentConfiguration;

        // Guards the load from disk and keeps the setter's disk write and registry mirror
        // atomic per caller.
        private readonly object _lock = new object();

        public ConfigurationProvider(
            IApplicationConstants applicationConstants,
            IKeyValueSerializer keyValueSerializer,
            IChannelRegistryWriter channelRegistryWriter)
        {
            _applicationConstants = applicationConstants;
            _keyValueSerializer = keyValueSerializer;
            _channelRegistryWriter = channelRegistryWriter;
        }

        public bool IsConfigured()
        {
            return GetConfiguration().IsConfigured;
        }

        public Configuration GetConfiguration()
        {
            // The check runs outside the lock. LoadConfiguration takes it, and because the lock is
            // reentrant, calls from TrySetConfiguration and Update do not deadlock.
            if (_currentConfiguration == null)
            {
                LoadConfiguration();
                if (_currentConfiguration == null)
                {
                    // Caching the null object means a missing or empty file is not read again
                    // until a SetConfiguration replaces it.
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

            // Re-entered from TrySetConfiguration and Update while they already hold it.
            lock (_lock)
            {
                // A fresh instance so the caller's Configuration can never be mutated
                // later and change what this provider considers persisted.
                var persisted = new Configuration(configuration.ChannelName, configuration.ConfigFilePath, configuration.ChannelsDownloadURL)
                {
                    AutoUpdateDisabled = configuration.AutoUpdateDisabled,
                };

                // Surface a disk failure instead of installing the new configuration on
                // top of a file that still holds the old one.
                if (!SaveConfiguration(persisted))
                {
                    throw new ConfigurationPersistenceException(
                        $"The configuration could not be written to '{_applicationConstants.ConfigurationFileName}'; the previous configuration is kept.");
                }

                // The cache changes only after the save succeeds, so a throw above leaves the
                // previous configuration in place.
                _currentConfiguration = persisted;

                // Mirror the channel to the registry for other readers.
                _channelRegistryWriter.WriteChannel(persisted.ChannelName ?? string.Empty);
            }
        }

        /// <summary>
        /// expected must be the instance GetConfiguration returned. A copy never matches.
        /// </summary>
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
                // Reference identity, not field equality. Two configurations with the same channel
                // are still two writes: one of them decided its value from what the other one stored
                // a moment ago, and that is the lost update this refuses.
                if (GetConfiguration() != expected)
                {
                    return false;
                }

                // On a persistence failure this throws instead of returning, and the cache keeps
                // expected.
                SetConfiguration(next);
                return true;
            }
        }

        /// <summary>
        /// change runs under the lock and gets NullConfiguration, never null, when nothing is
        /// saved. Returning null writes nothing and returns null.
        /// </summary>
        public Configuration Update(Func<Configuration, Configuration> change)
        {
            if (change == null)
            {
                throw new ArgumentNullException(nameof(change));
            }

            lock (_lock)
            {
                var next = change(GetConfiguration());

                if (next != null)
                {
                    SetConfiguration(next);
                }

                return next;
            }
        }

        private bool SaveConfiguration(Configuration configuration)
        {
            // Empty fields are left out. For example, a configuration holding only the channel
            // "stable" writes the single entry CHANNEL_KEY=stable.
            var data = new Dictionary<string, string>();

            if (!string.IsNullOrEmpty(configuration.ChannelsDownloadURL))
            {
                data.Add(CHANNEL_LIST_KEY, configuration.ChannelsDownloadURL);
            }

            if (!string.IsNullOrEmpty(configuration.ConfigFilePath))
            {
                data.Add(CONFIG_PATH_KEY, configuration.ConfigFilePath);
            }

            if (!string.IsNullOrEmpty(configuration.ChannelName))
            {
                data.Add(CHANNEL_KEY, configuration.ChannelName);
            }

            // A tri-state boolean: persist it only when set, so an absent key keeps its
            // "not set" meaning on the next load.
            if (configuration.AutoUpdateDisabled.HasValue)
            {
                // Written as "True" or "False". bool.TryParse on load accepts either case.
                data.Add(AUTO_UPDATE_DISABLED_KEY, configuration.AutoUpdateDisabled.Value.ToString());
            }

            // A configuration with every field empty is still written, so it replaces the previous file.
            return _keyValueSerializer.SaveState(data, _applicationConstants.ConfigurationFileName);
        }

        private void LoadConfiguration()
        {
            // Held across the disk read and the cache assignment.
            lock (_lock)
            {
                var configuration = _keyValueSerializer.LoadState(_applicationConstants.ConfigurationFileName);
                // A missing or empty file leaves the cache null, and GetConfiguration then falls
                // back to NullConfiguration.
                if (configuration == null || configuration.Count < 1)
                {
                    return;
                }

                // An absent key leaves its field null.
                configuration.TryGetValue(CHANNEL_KEY, out string channel);
                configuration.TryGetValue(CHANNEL_LIST_KEY, out string channelList);
                configuration.TryGetValue(CONFIG_PATH_KEY, out string configPath);
                configuration.TryGetValue(AUTO_UPDATE_DISABLED_KEY, out var autoUpdateDisabled);

                _currentConfiguration = new Configuration(channel, configPath, channelList)
                {
                    AutoUpdateDisabled = bool.TryParse(autoUpdateDisabled, out var parsed) ? parsed : (bool?)null,
                };
            }
        }

        /// <summary>
        /// These are the key names on disk. Renaming one orphans values that were already saved.
        /// </summary>
        private const string CHANNEL_LIST_KEY = "CHANNEL_LIST_KEY";
        private const string CHANNEL_KEY = "CHANNEL_KEY";
        private const string CONFIG_PATH_KEY = "CONFIG_PATH_KEY";
        private const string AUTO_UPDATE_DISABLED_KEY = "AUTO_UPDATE_DISABLED_KEY";
    }
}
