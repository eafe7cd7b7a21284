using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Updater.Shared.Telemetry;

/// <summary>
/// Classification of where a studio-upgrade download was initiated.
/// </summary>
internal sealed class DownloadSourceResult
{
    internal DownloadSourceResult(string status, string downloadId = null, string error = null)
    {
        Status = status;
        DownloadId = downloadId;
        Error = error;
    }

    internal string Status { get; }

    /// <summary>The Studio Web download correlation id (null unless classified).</summary>
    internal string DownloadId { get; }

    internal string Error { get; }
}

/// <summary>
/// Initiation source for a studio up/downgrade download, read from the download URL's query string.
/// </summary>
internal static class StudioWebDownloadSource
{
    /// <summary>
    /// Matched ordinally after URL-unescaping, so "swdownloadid" is not found but "sw%44ownloadId"
    /// is.
    /// </summary>
    internal const string DownloadIdParameter = "swDownloadId";

    internal const int MaxSourceBytes = 64 * 1024;

    internal const string StatusTag = "DownloadSourceStatus";
    internal const string DownloadIdTag = "StudioWebDownloadId";
    internal const string ErrorTag = "DownloadSourceError";

    /// <summary>
    /// Accepts 1 to 64 ASCII letters, digits or hyphens. \z is used instead of $ because $ would
    /// also accept a trailing newline.
    /// </summary>
    static readonly Regex DownloadIdPattern = new("^[A-Za-z0-9-]{1,64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Status is "noAttribute" for a null or empty URL. It is "noParam" when the URL is not
    /// absolute, has no query or lacks the key. It is "invalid" for a value the pattern rejects,
    /// including the empty value of a bare key. Only "ok" carries an id.
    /// </summary>
    internal static DownloadSourceResult FromDownloadUrl(string url)
    {
        if (string.IsNullOrEmpty(url))
            return new DownloadSourceResult("noAttribute");

        var value = TryGetQueryParameter(url, DownloadIdParameter);
        if (value == null)
            return new DownloadSourceResult("noParam");
        if (!DownloadIdPattern.IsMatch(value))
            return new DownloadSourceResult("invalid");
        return new DownloadSourceResult("ok", downloadId: value);
    }

    /// <summary>
    /// The status tag is always emitted. The id and error tags appear only when set.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> Tags(DownloadSourceResult source)
    {
        yield return new KeyValuePair<string, string>(StatusTag, source.Status);
        if (source.DownloadId != null)
            yield return new KeyValuePair<string, string>(DownloadIdTag, source.DownloadId);

        if (source.Error != null)
            yield return new KeyValuePair<string, string>(ErrorTag, source.Error);
    }

    /// <summary>
    /// Value of the first <c>name</c> occurrence in the URL's query string, or null when the URL
    /// is not absolute, has no query component or has no such occurrence. Value-less keys yield an
    /// empty string.
    /// </summary>
    internal static string TryGetQueryParameter(string url, string name)
    {
        // Uri is only used to check that the URL is absolute. Parsing below works on the raw
        // string.
        if (Uri.TryCreate(url, UriKind.Absolute, out _) is false)
            return null;

        // Query = everything between the first '?' before any '#' and the '#' that starts the
        // fragment.
        var fragment = url.IndexOf('#');
        var limit = fragment >= 0 ? fragment : url.Length;
        // Searching only before the fragment means a '?' inside the fragment never starts a query.
        var question = url.IndexOf('?', 0, limit);
        if (question < 0)
            return null;

        var query = url.Substring(question + 1, limit - question - 1);
        if (query.Length == 0)
            return null;

        // Empty segments from "&&" are kept but have key "", so they only match an empty name.
        foreach (var pair in query.Split('&', System.StringSplitOptions.None))
        {
            var eq = pair.IndexOf('=');
            if (!string.Equals(Unescape(eq < 0 ? pair : pair.Substring(0, eq)), name, System.StringComparison.Ordinal))
                continue;

            // The first matching occurrence wins, and later duplicates are ignored.
            return eq < 0 ? string.Empty : Unescape(pair.Substring(eq + 1));
        }

        return null;
    }

    /// <summary>
    /// '+' is replaced before percent-decoding, so "%2B" still decodes to a literal '+'.
    /// </summary>
    static string Unescape(string s)
    {
        // WWW-form: '+' decodes to ' ' before percent-decoding.
        return Uri.UnescapeDataString(s.Replace('+', ' '));
    }
}
