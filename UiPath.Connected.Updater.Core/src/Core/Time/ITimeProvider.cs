/*
 * Declares a UTC clock behind an interface instead of a direct DateTime.UtcNow read.
 */
namespace UiPath.Connected.Updater.Core.Time
{
    public interface ITimeProvider
    {
        DateTime UtcNow { get; }
    }
}
