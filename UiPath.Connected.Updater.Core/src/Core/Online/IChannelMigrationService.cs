/*
 * Declares a single asynchronous channel migration with no inputs and no result.
 */
namespace UiPath.Connected.Updater.Core.Online;

internal interface IChannelMigrationService
{
    Task MigrateAsync();
}
