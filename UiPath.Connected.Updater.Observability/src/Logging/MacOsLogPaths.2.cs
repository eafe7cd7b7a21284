using System.Runtime.InteropServices;

namespace UiPath.Connected.Updater.Observability.Logging;

/// <summary>
/// Resolves the filesystem directory that UiPath.Connected logs should be written into on macOS:
///
/// <list type="bullet">
///   <item>If <c>$UIPATH_CP_LOG_ROOT</c> is set, it wins unconditionally.</item>
///   <item>Otherwise, when per-machine mode is requested, or no mode is given and the
///         process runs as root, use <c>/Library/Logs/UiPathConnected</c>.</item>
///   <item>Otherwise, per-user mode uses <c>~/Library/Logs/UiPathConnected</c>.</item>
/// </list>
/// </summary>
public static class MacOsLogPaths
{
    /// <summary>Environment variable that pins the log root.</summary>
    public const string LogRootEnvVar = "UIPATH_CP_LOG_ROOT";

    private const string PerMachineLogDirectory = "/Library/Logs/UiPathConnected";

    [DllImport("libc")]
    private static extern uint geteuid();

    /// <summary>
    /// Returns the directory that should hold observability logs on macOS based on the given
    /// resolution inputs.
    /// </summary>
    public static string GetLogDirectory(bool? perUser)
    {
        // A non-blank override is returned as is, without checking that it is absolute or
        // writable.
        var overridePath = Environment.GetEnvironmentVariable(LogRootEnvVar);
        if (!string.IsNullOrWhiteSpace(overridePath))
        {
            return overridePath;
        }

        // An explicit mode wins; only when no mode is given does effective root select the
        // per-machine folder.
        if (perUser.HasValue ? !perUser.Value : IsRoot())
        {
            return PerMachineLogDirectory;
        }

        var home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
        if (string.IsNullOrEmpty(home))
        {
            // Thrown here and caught by Resolve, which then falls back to the temp directory.
            throw new InvalidOperationException("Cannot resolve the user home directory for per-user logs.");
        }

        return Path.Combine(home, "Library", "Logs", "UiPathConnected");
    }

    /// <summary>
    /// Returns the resolved directory, creating it on disk if it does not exist.
    /// Falls back to the system temp directory if resolution or creation fails.
    /// </summary>
    public static string Resolve(bool? perUser)
    {
        try
        {
            var directory = GetLogDirectory(perUser);
            // CreateDirectory is a no-op when the folder exists; permission errors fall through to
            // the temp fallback.
            Directory.CreateDirectory(directory);
            return directory;
        }
        catch
        {
            return Path.GetTempPath();
        }
    }

    private static bool IsRoot()
    {
        // The OS check comes first so geteuid is not called off macOS; there the process is never
        // treated as root.
        return RuntimeInformation.IsOSPlatform(OSPlatform.OSX) && geteuid() == 0;
    }
}
