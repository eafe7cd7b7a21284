using System;

namespace UiPath.Connected.Updater.Shared
{
    // Pure validation rules for the deployment feed URL (channels url).
    // No filesystem access.
    public static class ChannelFeedRules
    {
        /// <summary>
        /// Upper bound applied before any parsing; an over-long URL is
        /// reported as "not a well-formed URI" like any other bad input.
        /// </summary>
        public const int MaxUrlLength = 512;

        /// <summary>
        /// Structural check: absolute URI with an http(s) or file scheme,
        /// non-empty, within the length bound and free of whitespace,
        /// control characters, quote characters and <c>#</c>.
        /// Existence/validity of the resource itself is never checked.
        /// </summary>
        public static bool IsWellFormedChannelsUrl(string url)
        {
            // Null, empty and over-long input fail before any scan or parsing; 512 characters pass
            // and 513 fail.
            if (string.IsNullOrEmpty(url) || url.Length > MaxUrlLength)
                return false;

            foreach (char c in url)
            {
                // These characters are rejected up front, even where Uri.TryCreate would accept
                // them, for example as a fragment.
                if (char.IsWhiteSpace(c) || char.IsControl(c) || c == '"' || c == '\'' || c == '#')
                    return false;
            }

            return Uri.TryCreate(url, UriKind.Absolute, out var uri)
                   && (uri.Scheme == Uri.UriSchemeHttps
                       || uri.Scheme == Uri.UriSchemeHttp
                       || uri.Scheme == Uri.UriSchemeFile);
        }
    }
}
