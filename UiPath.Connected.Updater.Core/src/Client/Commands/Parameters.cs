using UiPath.Connected.Updater.Shared;

namespace UiPath.Connected.Updater.Client.Commands;

/// <summary>
/// Option names shared by a request and the command that reports on it.
/// </summary>
public static class Parameters
{
    public const string Flags = UpdaterConstants.QueryInfoFlagsOption;
    public const string Value = "-value";
}
