/*
 * Declares one asynchronous channel migration step with no inputs or result.
 */
namespace UiPath.Connected.Updater.Core.Online;

using System.Threading.Tasks;

internal interface IChannelMigrationService
{
    Task MigrateAsync();
}
