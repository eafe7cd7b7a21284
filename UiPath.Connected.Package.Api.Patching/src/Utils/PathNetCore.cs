using System;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.Versioning;
using System.Text;

namespace UiPath.Connected.Package.Api.Patching.Utils
{
    /// <summary>
    /// Always builds results with a backslash, whatever the platform, and always ignores case.
    /// </summary>
    public static class PathNetCore
    {
        public static readonly char DirectorySeparatorChar = '\\';
        public static readonly char AltDirectorySeparatorChar = '/';

        public static readonly char VolumeSeparatorChar = ':';
        public static readonly char PathSeparator = ';';

        /// <summary>
        /// Create a relative path from one path to another. Paths will be resolved before calculating the difference.
        /// Paths are compared with <see cref="StringComparison.OrdinalIgnoreCase"/>.
        /// </summary>
        /// <param name="relativeTo">The source path the output should be relative to. This path is always considered to be a directory.</param>
        /// <param name="path">The destination path.</param>
        /// <returns>The relative path.</returns>
        /// <exception cref="System.ArgumentNullException">Thrown when relativeTo or path is null or empty</exception>

        public static string GetRelativePath(string relativeTo, string path)
        {
            return GetRelativePath(relativeTo, path, StringComparison);
        }

        internal static StringComparison StringComparison => StringComparison.OrdinalIgnoreCase;

        private static string GetRelativePath(string relativeTo, string path, StringComparison comparisonType)
        {
            if (String.IsNullOrEmpty(relativeTo)) throw new ArgumentNullException(nameof(relativeTo));
            if (String.IsNullOrEmpty(path)) throw new ArgumentNullException(nameof(path));

            // Relative inputs resolve against the current directory, so both paths share the same
            // base before they are compared.
            relativeTo = Path.GetFullPath(relativeTo);
            path = Path.GetFullPath(path);

            // Need to check if the roots are different- if they are we need to return the "to" path.
            if (!PathInternalNetCore.AreRootsEqual(relativeTo, path, comparisonType))
                return path;

            // commonLength ends where the paths diverge. For C:\Foo against C:\Bar it is 3, just
            // past "C:\".
            var commonLength = PathInternalNetCore.GetCommonPathLength(relativeTo, path, ignoreCase: comparisonType == StringComparison.OrdinalIgnoreCase);

            // If there is nothing in common they can't share the same root, return the "to" path as is.
            if (commonLength == 0)
                return path;

            // Trailing separators aren't significant for comparison
            int relativeToLength = relativeTo.Length;
            if (PathInternalNetCore.EndsInDirectorySeparator(relativeTo))
                relativeToLength--;

            bool pathEndsInSeparator = PathInternalNetCore.EndsInDirectorySeparator(path);
            int pathLength = path.Length;
            if (pathEndsInSeparator)
                pathLength--;

            // If we have effectively the same path, return "."
            if (relativeToLength == pathLength && commonLength >= relativeToLength) return ".";

            // We have the same root, we need to calculate the difference now using the
            // common Length and Segment count past the length.
            //
            // Some examples:
            //
            //  C:\Foo C:\Bar L3, S1 -> ..\Bar
            //  C:\Foo C:\Foo\Bar L6, S0 -> Bar
            //  C:\Foo\Bar C:\Bar\Bar L3, S2 -> ..\..\Bar\Bar
            //  C:\Foo\Foo C:\Foo\Bar L7, S1 -> ..\Bar

            var sb = new StringBuilder();

            // Add parent segments for each segment past the common path in len
            if (commonLength < relativeToLength)
            {
                // The first ".." covers the segment that contains the divergence point.
                sb.Append("..");
                // The scan starts one past commonLength, so the separator at the divergence point
                // is not counted twice. For C:\Foo\Bar against C:\Bar\Bar, only index 6 adds a
                // second "..".
                for (int i = commonLength + 1; i < relativeToLength; i++)
                {
                    if (PathInternalNetCore.IsDirectorySeparator(relativeTo[i]))
                    {
                        sb.Append(DirectorySeparatorChar);
                        sb.Append("..");
                    }
                }
            }
            else if (PathInternalNetCore.IsDirectorySeparator(path[commonLength]))
            {
                // No parent segments and we need to eat the initial separator
                //  (C:\Foo C:\Foo\Bar case)
                commonLength++;
            }

            // Now add the rest of the "to" path, adding back the trailing separator
            var differenceLength = pathLength - commonLength;
            // Puts back the trailing separator that was excluded from pathLength.
            if (pathEndsInSeparator)
                differenceLength++;

            if (differenceLength > 0)
            {
                // A separator is needed only between the ".." parts and the remaining path.
                if (sb.Length > 0)
                {
                    sb.Append(DirectorySeparatorChar);
                }

                sb.Append(path, commonLength, differenceLength);
            }

            return sb.ToString();
        }
    }
}
