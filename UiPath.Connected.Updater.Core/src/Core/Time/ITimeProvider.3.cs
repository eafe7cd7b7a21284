namespace UiPath.Connected.Updater.Core.Time;

using System;

/// <summary>
/// Provides an injectable source of the current UTC time, so that time-dependent components
/// can be tested deterministically.
/// </summary>
public interface ITimeProvider
{
    /// <summary>Gets the current time on the UTC clock.</summary>
    DateTime UtcNow { get; }
}

/// <summary>
/// Production implementation of <see cref="ITimeProvider"/> that delegates to <see cref="DateTime.UtcNow"/>.
/// </summary>
internal sealed class SystemTimeProvider : ITimeProvider
{
    /// <inheritdoc />
    public DateTime UtcNow => DateTime.UtcNow;
}
