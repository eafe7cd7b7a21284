/*
 * Turns a command line or an already parsed request into an executable command. TryCreate hands
 * the text to CommandLineParser and, if parsing succeeds, passes the request to Create. Create
 * looks up the request's runtime type in the Handlers table and calls the matching constructor
 * lambda. The table is built once with the static class and is never modified afterwards, so every
 * lookup reads the same fixed mapping from request types to command types.
 */
using System;
using System.Collections.Generic;
using UiPath.Connected.Updater.Client.Commands;
using UiPath.Connected.Updater.Communication;

namespace UiPath.Connected.Updater.Core.Command
{
    public static class CommandFactory
    {
        /// <summary>
        /// Returns false with a null command only when parsing fails. Once a request has been
        /// parsed, any exception from Create reaches the caller instead of becoming false.
        /// </summary>
        public static bool TryCreate(string commandLine, out ICommand command)
        {
            if (CommandLineParser.TryParse(commandLine, out var request) == false)
            {
                command = null;
                return false;
            }
            command = Create(request);
            return true;
        }

        /// <summary>
        /// The lookup uses the exact runtime type. A request whose type derives from a mapped type,
        /// but is not itself a key, makes the dictionary indexer throw KeyNotFoundException, and a
        /// null request throws on GetType. Each call builds a new command instance.
        /// </summary>
        public static ICommand Create(CommandRequest request) => Handlers[request.GetType()](request);

        /// <summary>
        /// A new request type needs an entry here. Each lambda casts back to its key's type, and
        /// that cast cannot fail because the entry is only reached for that exact type.
        /// </summary>
        internal static IReadOnlyDictionary<Type, Func<CommandRequest, ICommand>> Handlers { get; } = new Dictionary<Type, Func<CommandRequest, ICommand>>
        {
            [typeof(HelpRequest)] = r => new HelpCommand((HelpRequest)r),
            [typeof(StartRequest)] = r => new StartCommand((StartRequest)r),
            [typeof(StopRequest)] = r => new StopCommand((StopRequest)r),
            [typeof(UninstallRequest)] = r => new UninstallCommand((UninstallRequest)r),
            [typeof(ConfigureRequest)] = r => new ConfigureCommand((ConfigureRequest)r),
            [typeof(ChangeRequest)] = r => new ChangeCommand((ChangeRequest)r),
            [typeof(InstallRequest)] = r => new InstallCommand((InstallRequest)r),
            [typeof(SkipDelayRequest)] = r => new SkipDelayCommand((SkipDelayRequest)r),
            [typeof(CheckNowRequest)] = r => new CheckNowCommand((CheckNowRequest)r),
            [typeof(UpdateReadyOrRunningRequest)] = r => new UpdateReadyOrRunningCommand((UpdateReadyOrRunningRequest)r),
            [typeof(StartUpdateRequest)] = r => new StartUpdateCommand((StartUpdateRequest)r),
            [typeof(GetChannelRequest)] = r => new GetChannelCommand((GetChannelRequest)r),
            [typeof(SetChannelRequest)] = r => new SetChannelCommand((SetChannelRequest)r),
            [typeof(GetChannelsRequest)] = r => new GetChannelsCommand((GetChannelsRequest)r),
            [typeof(GetChannelsUriRequest)] = r => new GetChannelsUriCommand((GetChannelsUriRequest)r),
            [typeof(IsAutoUpdateDisabledRequest)] = r => new IsAutoUpdateDisabledCommand((IsAutoUpdateDisabledRequest)r),
            [typeof(SetAutoUpdateDisabledRequest)] = r => new SetAutoUpdateDisabledCommand((SetAutoUpdateDisabledRequest)r),
            [typeof(QueryInfoRequest)] = r => new QueryInfoCommand((QueryInfoRequest)r),
            [typeof(FirstInstallPendingRequest)] = r => new FirstInstallPendingCommand((FirstInstallPendingRequest)r),
            [typeof(EngineBusyRequest)] = r => new EngineBusyCommand((EngineBusyRequest)r),
            [typeof(GetPlatformStatusRequest)] = r => new GetPlatformStatusCommand((GetPlatformStatusRequest)r),
            [typeof(GetInstalledProductsRequest)] = r => new GetInstalledProductsCommand((GetInstalledProductsRequest)r),
            [typeof(GetMaxAllowedVersionRequest)] = r => new GetMaxAllowedVersionCommand((GetMaxAllowedVersionRequest)r),
            [typeof(CheckForUpdateRequest)] = r => new CheckForUpdateCommand((CheckForUpdateRequest)r),
            [typeof(TriggerUpdateRequest)] = r => new TriggerUpdateCommand((TriggerUpdateRequest)r),
            [typeof(UpgradeSyncRequest)] = r => new UpgradeSyncCommand((UpgradeSyncRequest)r),
            [typeof(DescribeChannelRequest)] = r => new DescribeChannelCommand((DescribeChannelRequest)r),
        };
    }
}
