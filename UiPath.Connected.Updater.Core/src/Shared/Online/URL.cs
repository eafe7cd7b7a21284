/*
 * Joins URL segments with single forward slashes, trimming slashes and backslashes at each joint.
 * If the last segment is already an absolute URL, it is returned alone.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UiPath.Connected.Updater.Shared.Extensions;

namespace UiPath.Connected.Updater.Shared.Online
{
    internal static class URL
    {
        public static string Combine(params string[] parts)
        {
            // At least one part is required; an empty array fails on this index.
            var lastPart = parts[parts.Length - 1];
            // If last part is an url, use it as is.
            if (Uri.IsWellFormedUriString(lastPart, UriKind.Absolute))
            {
                return lastPart;
            }
            var sb = new StringBuilder();
            Queue<string> partQueue = new Queue<string>(parts);
            do
            {
                string part = partQueue.Dequeue();
                // The first part loses only trailing slashes, so its leading text and any scheme
                // stay intact. Later parts lose slashes and backslashes on both ends, so "root/",
                // "/a/", "b.json" gives "root/a/b.json".
                part = sb.Length == 0
                    ? part.TrimTrailSlash()
                    : part.Trim('/', '\\');
                sb.Append(part);
                if (partQueue.Count == 0)
                {
                    break;
                }
                sb.Append('/');
            } while (partQueue.Count > 0);
            return sb.ToString();
        }
    }
}
