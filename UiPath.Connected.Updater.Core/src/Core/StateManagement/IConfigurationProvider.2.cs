/*
 * Declares get, set and conditional set of Configuration, plus a configured check.
 */
namespace UiPath.Connected.Updater.Core.StateManagement;

public interface IConfigurationProvider
{
    void SetConfiguration(Configuration configuration);

    bool TrySetConfiguration(Configuration expected, Configuration next);

    Configuration GetConfiguration();

    bool IsConfigured();
}
