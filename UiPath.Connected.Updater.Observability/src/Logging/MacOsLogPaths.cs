using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Resolves log/trace directories on macOS: an environment override, a per-machine
/// location, or one under the user's home.
/// </summary>
public static class MacOsLogPaths
{
    public const string LogRootEnvVar = "UIPATH_CP_LOG_ROOT";

    // Symmetric with the per-user ~/Library/Logs/<product>.
    private const string PerMachineLogDirectory = "/Library/Logs/UiPathConnected";

    [DllImport("libc", EntryPoint = "geteuid")]
    private static extern uint geteuid();

    /// <summary>
    /// Log/trace directory (directories are not created). The override wins as-is;
    /// an explicit <paramref name="perUser"/> decides between per-user and per-machine;
    /// when it is null, root gets the per-machine location and everyone else the per-user one.
    /// </summary>
    public static string GetLogDirectory(bool? perUser)
    {
        var root = Environment.GetEnvironmentVariable(LogRootEnvVar);
        // An empty or whitespace-only override is ignored.
        if (!string.IsNullOrWhiteSpace(root))
        {
            // The override is returned as is, not combined with any product folder.
            return root;
        }

        // perUser false means per-machine and true means per-user; null asks whether the process
        // runs as root.
        if (perUser.HasValue ? !perUser.Value : IsRoot())
        {
            return PerMachineLogDirectory;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(home))
        {
            // Resolve catches this and falls back to the temp directory.
            throw new InvalidOperationException("Cannot resolve the user home directory for per-user logs.");
        }

        return Path.Combine(home, "Library", "Logs", "UiPathConnected");
    }

    /// <summary>
    /// The log/trace path callers write to: <see cref="GetLogDirectory"/> created on demand,
    /// or the OS temp directory when it cannot be resolved or created.
    /// </summary>
    public static string Resolve(bool? perUser)
    {
        try
        {
            var directory = GetLogDirectory(perUser);
            // A no-op if the directory already exists; any failure, such as missing permission,
            // falls back to the temp directory.
            Directory.CreateDirectory(directory);
            return directory;
        }
        catch
        {
            return Path.GetTempPath();
        }
    }

    /// <summary>
    /// The platform check comes first, so geteuid is called only on macOS; elsewhere a null perUser
    /// gives the per-user path.
    /// </summary>
    private static bool IsRoot() => RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && geteuid() == 0;
}
