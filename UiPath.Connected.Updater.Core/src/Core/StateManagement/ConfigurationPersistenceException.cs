using System;

namespace UiPath.Connected.Updater.Core.StateManagement
{
    /// <summary>
    /// The configuration could not be written to disk.
    /// </summary>
    /// <remarks>
    /// Thrown instead of returning a bool so that a caller which is about to act on a new
    /// configuration learns that the old configuration is still on disk and aborts.
    /// </remarks>
    public class ConfigurationPersistenceException : Exception
    {
        /// <summary>
        /// Carries only a message. The caller decides whether to abort.
        /// </summary>
        public ConfigurationPersistenceException(string message)
            : base(message)
        {
        }
    }
}
