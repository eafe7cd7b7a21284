using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace UiPath.Connected.Updater.Core.StateManagement
{
    /// <summary>
    /// Read-modify-write over an <see cref="IConfigurationProvider"/> that another thread can write to.
    /// </summary>
    internal static class ConfigurationCommit
    {
        // The loop ends when a commit lands, when the caller refuses to rebuild a pass (returns
        // null), or after this many attempts.
        internal const int MaxAttempts = 3;

        /// <summary>
        /// Rebuilds and compare-and-swaps until the commit lands or something refuses it.
        /// </summary>
        /// <returns>
        /// The configuration this call wrote, or null when <paramref name="change"/> refused the
        /// pass it was last shown or all attempts were exhausted.
        /// </returns>
        internal static async Task<Configuration> TryCommitAsync(
            IConfigurationProvider configurationProvider,
            Func<Configuration, Task<Configuration>> change)
        {
            for (var attempt = 0; attempt < MaxAttempts; attempt++)
            {
                // Re-read on every pass so that change sees what the conflicting writer stored,
                // not the stale value.
                var current = configurationProvider.GetConfiguration();
                // change can run up to three times, so it must be safe to repeat.
                var next = await change(current).ConfigureAwait(false);
                if (next == null)
                {
                    return null;
                }

                // A persistence failure throws out of the loop and is not retried.
                if (configurationProvider.TrySetConfiguration(current, next))
                {
                    return next;
                }

                // No retry follows the last attempt, so no warning is written for it.
                if (attempt < MaxAttempts - 1)
                {
                    Trace.TraceWarning("Configuration not committed: it changed concurrently; retrying.");
                }
            }

            return null;
        }
    }
}
