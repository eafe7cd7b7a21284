namespace UiPath.Connected.Updater.Core.Time;

public interface ITimeProvider
{
    /// <summary>
    /// The instant of the current time expressed as Coordinated Universal Time.
    /// </summary>
    public DateTime UtcNow { get; }
}
