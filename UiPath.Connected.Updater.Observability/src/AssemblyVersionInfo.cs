using System.Reflection;
using System.Text;

namespace UiPath.Connected.Updater.Observability;

/// <summary>
/// Resolves the human-readable version of a loaded CLR assembly (the SemVer-2 string a
/// CLI utility's -v/--version flag prints).
/// </summary>
public static class AssemblyVersionInfo
{
    /// <summary>
    /// Returns the assembly's <see cref="AssemblyInformationalVersionAttribute"/>
    /// (e.g. "2.0.1+abc1234"), falling back to <c>Version.ToString()</c> for an assembly
    /// without one. Returns "unknown" for a null assembly or one with neither.
    /// </summary>
    public static string GetInformationalVersion(Assembly? assembly)
    {
        // The informational version wins over the assembly version; a null assembly and one with
        // neither both give "unknown".
        return assembly?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
            ?? assembly?.GetName().Version?.ToString()
            ?? "unknown";
    }

    /// <summary>
    /// Extracts the commit-pinned revision (<c>+&lt;sha&gt;</c> on the informational version),
    /// or null when the informational version carries none.
    /// A <c>.dirty</c> suffix is stripped so the result is the pinned commit hash.
    /// </summary>
    public static string? GetCommitHash(Assembly? assembly)
    {
        var value = assembly
            ?.GetCustomAttribute<AssemblyInformationalVersionAttribute>()
            ?.InformationalVersion;
        if (value is null)
        {
            return null;
        }

        var plusIndex = value.IndexOf('+');
        if (plusIndex < 0)
        {
            return null;
        }

        // Everything after the first '+' is the revision, e.g. "2.0.1+abc1234.dirty" gives
        // "abc1234.dirty" here and "abc1234" after the cut below.
        var revision = value[(plusIndex + 1)..];
        // Ordinal, so ".DIRTY" is kept; anything after ".dirty" is cut along with it.
        var dirtyIndex = revision.IndexOf(".dirty", StringComparison.Ordinal);
        if (dirtyIndex >= 0)
        {
            revision = revision[..dirtyIndex];
        }

        return revision;
    }

    /// <summary>
    /// Every loaded UiPath.* assembly with a resolved version, sorted by assembly name.
    /// </summary>
    public static IEnumerable<KeyValuePair<string, string>> GetUiPathAssemblyVersions()
        => AppDomain.CurrentDomain.GetAssemblies()
            .Where(a => a.GetName().Name?.StartsWith("UiPath.", StringComparison.OrdinalIgnoreCase) == true)
            .OrderBy(a => a.GetName().Name, StringComparer.OrdinalIgnoreCase)
            .Select(a => new KeyValuePair<string, string>(
                a.GetName().Name!,
                GetInformationalVersion(a)));

    /// <summary>
    /// One "  {name}: {version}" line per loaded UiPath.* assembly, sorted by name, under a
    /// single "Loaded component versions:" header; returns an empty string when no UiPath.*
    /// assembly has loaded, so a utility can append it to its version line unconditionally.
    /// </summary>
    public static string FormatAssemblyVersions()
    {
        var versions = GetUiPathAssemblyVersions().ToList();
        if (versions.Count == 0)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        builder.AppendLine("Loaded component versions:");
        foreach (var version in versions)
        {
            builder.AppendLine($"  {version.Key}: {version.Value}");
        }

        // TrimEnd drops the newline the last AppendLine added, so a caller appending this gets no
        // trailing blank line.
        return builder.ToString().TrimEnd();
    }
}
