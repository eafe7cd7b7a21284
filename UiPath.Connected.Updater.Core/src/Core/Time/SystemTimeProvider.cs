/*
 * Supplies the ITimeProvider clock by reading DateTime.UtcNow on every access.
 */
using System;

namespace UiPath.Connected.Updater.Core.Time
{
    internal sealed class SystemTimeProvider : ITimeProvider
    {
        public DateTime UtcNow => DateTime.UtcNow;
    }
}
