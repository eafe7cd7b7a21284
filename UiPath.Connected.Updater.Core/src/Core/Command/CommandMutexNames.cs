/*
 * Holds mutex names. GetServerMutexName wraps the machine server name in braces under the Global\
 * prefix, giving Global\{MACHINE_SERVER_SINGLE_INSTANCE}, which on Windows makes the mutex visible
 * across sessions.
 */
namespace UiPath.Connected.Updater.Core.Command;

public static class CommandMutexNames
{
    public const string LOCAL_SERVER_SINGLE_INSTANCE = "LOCAL_SERVER_SINGLE_INSTANCE";
    private const string MACHINE_SERVER_SINGLE_INSTANCE = "MACHINE_SERVER_SINGLE_INSTANCE";
    public const string MACHINE_SERVER_LOCAL_NAME = "MACHINE_SERVER_LOCAL_NAME";

    public static string GetServerMutexName()
    {
        return $"Global\\{{{MACHINE_SERVER_SINGLE_INSTANCE}}}";
    }
}
