using System;
using System.Resources;

namespace UiPath.Connected.Updater.Core
{
    internal static class ChannelsUrlRedaction
    {
        // Shown in place of a channels URL we cannot safely describe. A channels URL can carry a
        // query or fragment that grants access, so neither the raw string nor the query text is
        // written anywhere.
        internal const string Placeholder = "<redacted>";

        internal static string Redact(string url)
        {
            if (string.IsNullOrEmpty(url))
            {
                return url;
            }

            if (Uri.TryCreate(url, UriKind.Absolute, out var parsed))
            {
                return $"{parsed.Scheme}://{parsed.Host}{(parsed.IsDefaultPort ? "" : ":" + parsed.Port)}{parsed.AbsolutePath}";
            }

            // A malformed value is echoed as is, unless it still carries query, credential or
            // fragment material.
            return url.IndexOfAny(new[] { '?', '@', '#' }) < 0 ? url : Placeholder;
        }
    }
}
