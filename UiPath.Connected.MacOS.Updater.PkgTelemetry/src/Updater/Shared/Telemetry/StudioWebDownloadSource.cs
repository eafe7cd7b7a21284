using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Updater.Shared.Telemetry;

/// <summary>
/// Outcome of reading the <c>swDownloadId</c> correlation parameter out of a StudioWeb
/// download URL's query string.
/// </summary>
internal sealed class DownloadSourceResult
{
    internal DownloadSourceResult(string status, string downloadId = null, string error = null)
    {
        Status = status;
        DownloadId = downloadId;
        Error = error;
    }

    /// <summary>One of: ok | noParam | invalid | noAttribute | noPackagePath | readError</summary>
    internal string Status { get; }

    /// <summary>Set only when Status == "ok"</summary>
    internal string DownloadId { get; }

    /// <summary>Set only when Status == "readError"</summary>
    internal string Error { get; }
}

internal static class StudioWebDownloadSource
{
    internal const string DownloadIdParameter = "swDownloadId";
    internal const int MaxSourceBytes = 65536;

    internal const string StatusTag = "DownloadSourceStatus";
    internal const string DownloadIdTag = "StudioWebDownloadId";
    internal const string ErrorTag = "DownloadSourceError";

    /// <summary>
    /// The pattern is anchored with \z rather than $, so a trailing newline cannot pass. It allows
    /// 1 to 64 ASCII letters, digits or hyphens.
    /// </summary>
    private static readonly Regex DownloadIdPattern =
        new("^[A-Za-z0-9-]{1,64}\\z", RegexOptions.CultureInvariant);

    /// <summary>
    /// Maps a download URL to its correlation result. The regex bounds the value that flows
    /// into telemetry.
    /// </summary>
    internal static DownloadSourceResult FromDownloadUrl(string url)
    {
        // A null or empty URL gets the same noAttribute status as a package with no recorded
        // origin.
        if (string.IsNullOrEmpty(url))
        {
            return new DownloadSourceResult("noAttribute");
        }

        var downloadId = TryGetQueryParameter(url, DownloadIdParameter);
        if (downloadId is null)
        {
            return new DownloadSourceResult("noParam");
        }

        // A bare "swDownloadId" or "swDownloadId=" yields an empty string. That fails the pattern,
        // so it reports invalid rather than noParam.
        if (!DownloadIdPattern.IsMatch(downloadId))
        {
            return new DownloadSourceResult("invalid");
        }

        return new DownloadSourceResult("ok", downloadId);
    }

    /// <summary>
    /// The attributes recorded for a download source result; the ID and the error are only
    /// included when set.
    /// </summary>
    internal static IEnumerable<KeyValuePair<string, string>> Tags(DownloadSourceResult source)
    {
        // Status is always emitted, so every trace carries an outcome even when no ID was found.
        yield return new KeyValuePair<string, string>(StatusTag, source.Status);

        if (source.DownloadId is not null)
        {
            yield return new KeyValuePair<string, string>(DownloadIdTag, source.DownloadId);
        }

        if (source.Error is not null)
        {
            yield return new KeyValuePair<string, string>(ErrorTag, source.Error);
        }
    }

    /// <summary>
    /// Reads the first value of a query parameter from an absolute URL, or null when the URL
    /// is not absolute or the parameter is absent.
    /// </summary>
    internal static string? TryGetQueryParameter(string url, string name)
    {
        // Uri is used only to reject relative or unparseable URLs. The parsed result is discarded
        // and the raw text is scanned below.
        if (!Uri.TryCreate(url, UriKind.Absolute, out _))
        {
            return null;
        }

        // The query ends at the fragment, and a fragment may itself contain '?', so the raw
        // text is split here.
        var fragmentStart = url.IndexOf('#');
        if (fragmentStart < 0)
        {
            fragmentStart = url.Length;
        }

        var queryStart = url.IndexOf('?', 0, fragmentStart);
        if (queryStart < 0)
        {
            return null;
        }

        var query = url.Substring(queryStart + 1, fragmentStart - queryStart - 1);
        if (query.Length == 0)
        {
            return null;
        }

        // The first matching key wins, so "?swDownloadId=a&swDownloadId=b" gives "a".
        foreach (var pair in query.Split('&'))
        {
            // Only the first '=' splits the pair, so a value may itself contain '='.
            var separator = pair.IndexOf('=');
            var key = separator < 0 ? pair : pair.Substring(0, separator);

            // Uri does not decode "+" (only %20), so it is normalised here, and the comparison
            // is exact ordinal so "SWDOWNLOADID" cannot stand in for "swDownloadId".
            if (!string.Equals(Unescape(key), name, StringComparison.Ordinal))
            {
                continue;
            }

            return separator < 0 ? string.Empty : Unescape(pair.Substring(separator + 1));
        }

        return null;
    }

    /// <summary>
    /// '+' becomes a space before percent-decoding, so "a+b" gives "a b" while "%2B" still gives a
    /// literal '+'.
    /// </summary>
    private static string Unescape(string s) => Uri.UnescapeDataString(s.Replace('+', ' '));
}
