/*
 * Character-level path comparisons: finding separators, checking that two paths start with the
 * same root, and measuring how many leading characters two paths share up to a segment boundary.
 */
using System;
using System.IO;

namespace UiPath.Connected.Package.Api.Patching.Utils
{
    /// <summary>
    /// Path helpers behind <see cref="PathNetCore"/>: both '\' and '/' count as separators on every platform.
    /// </summary>
    internal static class PathInternalNetCore
    {
        internal static bool IsDirectorySeparator(char c) => c == PathNetCore.DirectorySeparatorChar || c == PathNetCore.AltDirectorySeparatorChar;

        internal static bool EndsInDirectorySeparator(string path) => path.Length > 0 && IsDirectorySeparator(path[path.Length - 1]);

        internal static bool AreRootsEqual(string first, string second, StringComparison comparisonType)
        {
            var firstRoot = Path.GetPathRoot(first) ?? string.Empty;
            var secondRoot = Path.GetPathRoot(second) ?? string.Empty;
            // Roots must match in both length and text under comparisonType. For example, "C:\a"
            // and "c:\b" count as equal only with a case-ignoring comparison.
            return firstRoot.Length == secondRoot.Length && string.Compare(first, 0, second, 0, firstRoot.Length, comparisonType) == 0;
        }

        /// <summary>Length of the leading part that both paths share, ending on a whole segment.</summary>
        internal static int GetCommonPathLength(string first, string second, bool ignoreCase)
        {
            var common = 0;
            var limit = Math.Min(first.Length, second.Length);
            // '\\' and '/' match each other here, and letters also match up to case when
            // ignoreCase is set.
            while (common < limit && (first[common] == second[common]
                || (ignoreCase && char.ToUpperInvariant(first[common]) == char.ToUpperInvariant(second[common]))
                || (IsDirectorySeparator(first[common]) && IsDirectorySeparator(second[common]))))
            {
                common++;
            }

            if (common == 0)
                return 0;
            // A full match of the shorter path counts only where the other path also ends or
            // continues with a separator: "a/b" against "a/b/c" gives 3.
            if (common == first.Length && (common == second.Length || IsDirectorySeparator(second[common])))
                return common;
            // This is the same rule with the roles swapped, for when the second path is the
            // shorter one.
            if (common == second.Length && IsDirectorySeparator(first[common]))
                return common;

            // The match stopped inside a segment, so it backs up to just after the last separator.
            // "a/bc" against "a/bd" first matches 3 characters and returns 2, the length of "a/";
            // "ab" against "abc" returns 0.
            while (common > 0 && !IsDirectorySeparator(first[common - 1]))
                common--;
            return common;
        }
    }
}
