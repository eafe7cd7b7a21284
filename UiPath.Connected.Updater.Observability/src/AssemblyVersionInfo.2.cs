using System.Reflection;
using System.Text;

namespace UiPath.Connected.Updater.Observability;

/// <summary>
/// Utilities for reading version metadata embedded in assemblies — specifically the
/// commit hash and dirty status carried in the <c>InformationalVersion</c> attribute.
/// </summary>
public static class AssemblyVersionInfo
{
    /// <summary>
    /// Returns the informational version string from the given assembly, or the
    /// assembly's version if the attribute is absent, or <c>"unknown"</c>.
    /// </summary>
    public static string GetInformationalVersion(Assembly assembly)
    {
        // A null assembly skips both lookups and yields "unknown", so callers never get null from
        // this method.
        return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
               ?? assembly?.GetName().Version?.ToString()
               ?? "unknown";
    }

    /// <summary>
    /// Parses the commit hash out of an <c>InformationalVersion</c> string.
    /// Example input: <c>"26.10.0.0+a1b2c3d.dirty"</c> → returns <c>"a1b2c3d"</c>.
    /// Returns <c>null</c> when the string contains no commit segment.
    /// </summary>
    public static string? GetCommitHash(Assembly assembly)
    {
        string? info = assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion;
        if (info is null)
        {
            return null;
        }

        // Everything after the first '+' is treated as the commit segment; a version without '+'
        // carries no hash.
        int plusIndex = info.IndexOf('+');
        if (plusIndex < 0)
        {
            return null;
        }

        // "1.0+" yields an empty string here, not null.
        string after = info.Substring(plusIndex + 1);

        // Strip the optional ".dirty" qualifier.
        int dirtyIndex = after.IndexOf(".dirty", StringComparison.Ordinal);
        // Only the part before the first ".dirty" is kept, so "abc.dirty.x" returns "abc".
        return dirtyIndex >= 0 ? after.Substring(0, dirtyIndex) : after;
    }

    /// <summary>
    /// Returns a projection of all <c>UiPath.*</c> assemblies that are currently loaded
    /// into the AppDomain, along with the informational version stamped on each.
    /// The result is ordered by assembly name (case-insensitive).
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> GetUiPathAssemblyVersions()
    {
        // Reflects only assemblies loaded at call time; ones loaded later are missed, so the
        // result depends on when this runs.
        return AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name?.StartsWith("UiPath.", StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(a => a.GetName().Name, StringComparer.OrdinalIgnoreCase)
            .Select(a => new KeyValuePair<string, string>(
                a.GetName().Name!,
                GetInformationalVersion(a)));
    }

    /// <summary>
    /// Formats all loaded <c>UiPath.*</c> assembly versions as a multi-line string
    /// suitable for logging at startup, e.g.:
    /// <code>
    /// Loaded component versions:
    ///   UiPath.Connected.CodedAgents.Interruptions: 26.10.0.0+a1b2c3d
    ///   UiPath.Connected.CoreLib: 26.10.0.0+d4e5f6a
    /// </code>
    /// Returns an empty string when no matching assemblies are loaded.
    /// </summary>
    public static string FormatAssemblyVersions()
    {
        // Materialized once so the emptiness check and the loop share one enumeration of the
        // AppDomain.
        var versions = GetUiPathAssemblyVersions().ToList();
        if (versions.Count == 0)
        {
            return string.Empty;
        }

        var sb = new StringBuilder();
        sb.AppendLine("Loaded component versions:");

        foreach (var entry in versions)
        {
            sb.AppendLine($"  {entry.Key}: {entry.Value}");
        }

        // Removes the final newline from AppendLine so the caller controls line endings.
        return sb.ToString().TrimEnd();
    }
}
