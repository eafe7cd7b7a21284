/*
 * Declares configuration storage with a plain set, compare-and-set through TrySetConfiguration, an
 * Update that takes a change function, and an is-configured check.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IConfigurationProvider
{
    void SetConfiguration(Configuration configuration);
    bool TrySetConfiguration(Configuration expected, Configuration next);
    Configuration Update(Func<Configuration, Configuration> change);
    Configuration GetConfiguration();
    bool IsConfigured();
}
