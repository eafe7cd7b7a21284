using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace UiPath.Connected.Updater.Observability.Telemetry;

/// <summary>
/// Masks user names, machine names, emails and SIDs in telemetry text before it leaves the machine.
///
/// Names are masked only when they appear as whole words or after a <c>Users</c> profile
/// folder; the userinfo of a URL is stripped. A word merely built from the name is left alone.
/// </summary>
public static class TelemetryRedactor
{
    public static string CurrentUserName => Environment.UserName;

    /// <summary>
    /// One digit after "S-", then 2 to 15 numeric parts, e.g. "S-1-5-21-7-8-9-1001"; the shortest
    /// match is three-part, like "S-1-5-18".
    /// </summary>
    private static readonly Regex SidRegex = new(
        @"S-\d-(?:\d+-){1,14}\d+",
        RegexOptions.Compiled);

    private static readonly string[] UrlSchemes = ["https", "http", "ftp", "file"];

    // Each ends a URL's authority; the query or fragment is copied as is.
    private static readonly char[] UrlQueryStarts = ['?', '#'];

    // Service accounts name no person and are left unmasked.
    private static readonly string[] ServiceAccountNames = ["SYSTEM", "LOCAL SERVICE", "NETWORK SERVICE", "root"];

    // OS-provided profile folders ("c:\Users\Public") name no account.
    private static readonly string[] SharedProfileFolders = ["Public", "Default", "Default User", "All Users", "Shared"];

    // Punctuation that may follow the closing quote of a single-quoted URL without being part of it.
    private const string ClosingQuoteDelimiters = @",;:.)]}";

    /// <summary>
    /// An exact ordinal match of this SID is kept; every other SID becomes "&lt;sid&gt;".
    /// </summary>
    private const string WellKnownLocalSystemSid = "S-1-5-18";

    // Boundary assertions used by MaskName.
    private const string EscapeBefore = @"(?<=%[0-9A-Fa-f]{2}|\\u[0-9A-Fa-f]{4}|\\[nrt])"; // JSON/percent escapes
    private const string SeparatorBefore = @"(?<=[\\/]|%(?:2[Ff]|5[Cc])|\\u00(?:2[Ff]|5[Cc]))"; // single-letter name at a path segment start
    /// <summary>
    /// The one-letter name must end before a separator, quote, whitespace, '.', '_', '-', an
    /// encoded separator, space or quote, or the end of text.
    /// </summary>
    private const string SegmentEndAfter = @"(?=[\\/""'\s._-]|%(?:2[Ff]|5[Cc]|2[02-7])|\\u00(?:2[Ff]|5[Cc]|2[02-7])|$)"; // word boundary / segment end (incl. quote, encoded)

    private const string ProfileRoot = "Users";

    private const string ProfileMask = "<user>";

    // No '.' or '-': a dotted account name is masked as one segment.
    private const string SegmentTerminators = @"\/""<>|?*:";

    /// <summary>
    /// Masks <paramref name="value"/>. Use this at every PII boundary.
    /// </summary>
    public static string? RedactedValue(this string? value)
        => Redact(value, Mask);

    // Redaction must never throw: every caller is a log serialization or an exception
    // flattening path, where a throw would turn "telemetry failed" into "agent crashed".
    // When masking fails, emit a placeholder so the datum still shows that masking was
    // attempted; nothing is salvaged, because a partially masked string cannot be trusted.
    internal static string? Redact(string? value, Func<string, string> mask)
    {
        // Null and empty are returned as is and the mask is never called.
        if (string.IsNullOrEmpty(value)) return value;

        try
        {
            return mask(value);
        }
        catch (Exception ex)
        {
            var type = ex.GetType().Name;
            // Thread-static, so only a redaction started from inside this thread's own failure
            // report skips reporting.
            if (!_reportingFailure)
            {
                _reportingFailure = true;
                try
                {
                    System.Diagnostics.Trace.TraceWarning("Telemetry redaction failed: " + type);
                }
                catch
                {
                    // Reporting must not mask the original redaction failure.
                }
                finally
                {
                    _reportingFailure = false;
                }
            }

            // Only the exception type name is returned; none of the input text is.
            return "<redaction failed: " + type + ">";
        }
    }

    // Keeps a trace listener that redacts again from recursing into the failure report.
    [ThreadStatic]
    private static bool _reportingFailure;

    private static string Mask(string value)
    {
        var masked = MaskUrls(value);
        masked = MaskProfileFolders(masked);
        masked = MaskEmails(masked);
        masked = MaskNames(masked, Environment.MachineName, CurrentUserName);

        return SidRegex.Replace(masked,
            static m => string.Equals(m.Value, WellKnownLocalSystemSid, StringComparison.Ordinal)
                ? m.Value
                : "<sid>");
    }

    // userinfo is stripped only after a host ("file:///" has none).
    internal static string MaskUrls(string value)
    {
        // The builder is made on the first URL only; text without one is returned as the same
        // instance.
        StringBuilder? sb = null;
        var copied = 0;

        var start = NextUrlStart(value, 0, value.Length);
        while (start >= 0)
        {
            var end = start;
            while (end < value.Length && !IsUrlTerminator(value[end])) end++;

            sb ??= new StringBuilder(value.Length);
            sb.Append(value, copied, start - copied);

            // A URL in single quotes surfaces with its closing quote attached (".../File.cs'").
            AppendStrippedRun(sb, value, start, end, singleQuoted: start > 0 && value[start - 1] == '\'');

            copied = end;
            start = NextUrlStart(value, end, value.Length);
        }

        return sb is null ? value : sb.Append(value, copied, value.Length - copied).ToString();
    }

    private static bool IsUrlTerminator(char c)
        => char.IsWhiteSpace(c) || c == '"' || c == '<' || c == '>';

    private static int NextUrlStart(string value, int from, int limit)
    {
        // The scheme is matched backwards from "://", case-insensitively; start >= from keeps it
        // from reaching into text already copied.
        var colon = value.IndexOf("://", from, limit - from, StringComparison.Ordinal);
        while (colon >= 0)
        {
            foreach (var scheme in UrlSchemes)
            {
                var start = colon - scheme.Length;
                if (start >= from
                    && string.Compare(value, start, scheme, 0, scheme.Length, StringComparison.OrdinalIgnoreCase) == 0)
                {
                    return start;
                }
            }

            // Guards the count, which would go negative when "://" sits at the end of the range.
            colon = colon + 3 < limit ? value.IndexOf("://", colon + 3, limit - colon - 3, StringComparison.Ordinal) : -1;
        }

        return -1;
    }

    // A run may hold several URLs back to back; the userinfo before each host (through its
    // last '@') is dropped, and the text after the closing quote and the query are copied intact.
    private static void AppendStrippedRun(StringBuilder result, string value, int start, int end, bool singleQuoted)
    {
        var copyEnd = end;
        if (singleQuoted)
        {
            // Looks for the quote only inside this run.
            var closingQuote = value.LastIndexOf('\'', end - 1, end - start);
            // With no quote in the run, closingQuote is -1 and nothing is split off.
            var tight = closingQuote >= 0;
            for (var i = closingQuote + 1; tight && i < end; i++)
            {
                tight = ClosingQuoteDelimiters.IndexOf(value[i]) >= 0;
            }

            if (tight) copyEnd = closingQuote;
        }

        // The authority ends at the first '?' or '#', so an '@' in the query or fragment is never
        // read as userinfo.
        var query = value.IndexOfAny(UrlQueryStarts, start, copyEnd - start);
        var authorityEnd = query < 0 ? copyEnd : query;

        var copyFrom = start;
        while (true)
        {
            // copyFrom is always a URL start, so "://" is found and hostStart points just past it.
            var hostStart = value.IndexOf("://", copyFrom, authorityEnd - copyFrom, StringComparison.Ordinal) + 3;
            var next = hostStart < authorityEnd ? NextUrlStart(value, hostStart, authorityEnd) : -1;
            var segmentEnd = next >= 0 ? next : authorityEnd;

            var firstSlash = hostStart < segmentEnd ? value.IndexOf('/', hostStart, segmentEnd - hostStart) : -1;
            var hostEnd = firstSlash < 0 ? segmentEnd : firstSlash;
            var at = hostEnd > hostStart ? value.LastIndexOf('@', hostEnd - 1, hostEnd - hostStart) : -1;

            result.Append(value, copyFrom, hostStart - copyFrom);
            var copyStart = at < 0 ? hostStart : at + 1;
            result.Append(value, copyStart, segmentEnd - copyStart);

            if (next < 0) break;
            copyFrom = next;
        }

        result.Append(value, copyEnd, end - copyEnd);
    }

    internal static string MaskNames(string value, string machineName, string userName)
    {
        // Service accounts skip user masking only; the machine name is still masked.
        var maskableUser = !Array.Exists(ServiceAccountNames, n => string.Equals(n, userName, StringComparison.OrdinalIgnoreCase));
        // The longer name goes first: with machine "BOB" and user "BOB-PC", masking "BOB" first
        // would turn "BOB-PC" into "<machine>-PC" and the user name would never match.
        if (maskableUser && userName.Length > machineName.Length)
        {
            return MaskName(MaskName(value, userName, ProfileMask), machineName, "<machine>");
        }

        var result = MaskName(value, machineName, "<machine>");
        return maskableUser ? MaskName(result, userName, ProfileMask) : result;
    }

    internal static string MaskName(string value, string name, string replacement)
    {
        // An empty or null name masks nothing.
        if (string.IsNullOrEmpty(name)) return value;

        // Escaped, so '.' or '$' in a name match only themselves.
        var escaped = Regex.Escape(name);

        // Masked only at computer or account boundaries.
        // A one-letter name is removed only as a segment of a path (e.g. /e/git.exe),
        // not anywhere in the text.
        var pattern = name.Length == 1
            ? SeparatorBefore + escaped + SegmentEndAfter
            : $@"(?:(?<![\p{{L}}\p{{N}}])|{EscapeBefore}){escaped}(?![\p{{L}}\p{{N}}])";

        // IgnoreCase with CultureInvariant: "BOB" in the text is masked for the name "bob"
        // whatever the current culture.
        return Regex.Replace(value, pattern, replacement, RegexOptions.IgnoreCase | RegexOptions.CultureInvariant, Regex.InfiniteMatchTimeout);
    }

    // An email address names the account holder.
    internal static string MaskEmails(string value)
    {
        StringBuilder? sb = null;
        var copied = 0;

        var at = value.IndexOf('@');
        while (at >= 0)
        {
            var localStart = LocalPartStart(value, at, copied);
            // An address needs a word character on both sides of '@' and a dot in the domain.
            var domainEnd = localStart < 0 ? -1 : DomainEnd(value, at);
            if (domainEnd < 0)
            {
                // A non-address '@' (decorators, "@Fody") is not a local-part anchor.
                at = value.IndexOf('@', at + 1);
                continue;
            }

            sb ??= new StringBuilder(value.Length);
            sb.Append(value, copied, localStart - copied).Append("<email>");

            copied = domainEnd;
            // The search resumes after the masked domain, so one address is never matched twice.
            at = domainEnd < value.Length ? value.IndexOf('@', domainEnd) : -1;
        }

        return sb is null ? value : sb.Append(value, copied, value.Length - copied).ToString();
    }

    private static int LocalPartStart(string s, int at, int floor)
    {
        var start = at - 1;
        // The character just before '@' must be a word character, or this '@' anchors no address.
        if (start < floor || !IsWordChar(s[start])) return -1;

        while (true)
        {
            if (start > floor && IsWordChar(s[start - 1]))
            {
                start--;
                continue;
            }

            if (start - 2 < floor
                || (s[start - 1] != '.' && s[start - 1] != '-' && s[start - 1] != '+')
                || !IsWordChar(s[start - 2]))
            {
                break;
            }

            start -= 2;
        }

        return start;
    }

    private static int DomainEnd(string s, int at)
    {
        var i = at + 1;
        if (i >= s.Length || !IsWordChar(s[i])) return -1;

        var dotted = false;
        while (true)
        {
            if (i < s.Length && IsWordChar(s[i]))
            {
                i++;
                continue;
            }

            if (i + 1 >= s.Length || (s[i] != '.' && s[i] != '-') || !IsWordChar(s[i + 1]))
            {
                break;
            }

            dotted |= s[i] == '.';
            i++;
        }

        // An undotted domain such as "user@localhost" or "@Fody" is not an address.
        return dotted ? i : -1;
    }

    // Letters, non-spacing marks, decimal digits and connector punctuation such as '_'.
    internal static bool IsWordChar(char c)
    {
        var category = CharUnicodeInfo.GetUnicodeCategory(c);
        return category is UnicodeCategory.UppercaseLetter
            or UnicodeCategory.LowercaseLetter
            or UnicodeCategory.TitlecaseLetter
            or UnicodeCategory.ModifierLetter
            or UnicodeCategory.OtherLetter
            or UnicodeCategory.NonSpacingMark
            or UnicodeCategory.DecimalDigitNumber
            or UnicodeCategory.ConnectorPunctuation;
    }

    internal static string MaskProfileFolders(string value)
    {
        StringBuilder? sb = null;
        var copied = 0;
        int hit, after = 0, floor = 0;
        var singleQuoted = false;
        while (after < value.Length
               && (hit = value.IndexOf(ProfileRoot, after, StringComparison.OrdinalIgnoreCase)) >= 0)
        {
            var profileEnd = hit + ProfileRoot.Length;
            after = profileEnd;
            // "Users" counts only between separators: "MyUsers\" and a trailing "C:\Users" are
            // skipped.
            if (hit == 0
                || !IsSeparator(value[hit - 1])
                || profileEnd >= value.Length
                || !IsSeparator(value[profileEnd]))
            {
                continue;
            }

            var nameStart = profileEnd;
            while (nameStart < value.Length && IsSeparator(value[nameStart])) nameStart++;

            var quotedHere = IsSingleQuoted(value, hit, floor, singleQuoted);

            var nameEnd = nameStart;
            while (nameEnd < value.Length && !IsSegmentTerminator(value[nameEnd])) nameEnd++;

            // A name not followed by a separator or a double quote ends at whitespace, at its
            // closing single quote, or after a shared folder.
            var quoteAfter = false;
            // && binds tighter than ||: either the text ends, or the next character is neither a
            // separator nor '"'.
            if (nameEnd == value.Length || !IsSeparator(value[nameEnd]) && value[nameEnd] != '"')
            {
                var sharedEnd = quotedHere ? -1 : SharedFolderEnd(value, nameStart, nameEnd);
                if (sharedEnd >= 0)
                {
                    // The shared folder is the last entry; resume after it, not after "Users".
                    nameEnd = sharedEnd;
                }
                else
                {
                    var closingQuote = quotedHere ? ClosingSingleQuote(value, nameStart, nameEnd) : -1;
                    var lastWord = FirstWhiteSpace(value, nameStart, nameEnd);
                    // E.g. "'C:\Users\bob' x": the quote sits right before the space, so only
                    // "bob" is masked and the quote is kept.
                    quoteAfter = closingQuote >= lastWord - 1;
                    nameEnd = quoteAfter ? closingQuote : lastWord;
                }
            }

            // E.g. "/Users/Users/bob" rescans from the second "Users" so that "bob" is masked.
            if (nameEnd - nameStart == ProfileRoot.Length
                && string.Compare(value, nameStart, ProfileRoot, 0, ProfileRoot.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                // A nested "Users" segment: rescan from it.
                after = floor = nameStart;
                singleQuoted = quotedHere;
                continue;
            }

            var resume = Math.Max(nameEnd, nameStart);
            after = resume;
            // Past a closing quote, so the next match does not take that quote for an opening one.
            floor = quoteAfter ? nameEnd + 1 : resume;
            singleQuoted = quotedHere && !quoteAfter;

            // An empty name or a shared folder such as "Public" is left as is, but the scan still
            // moves past it.
            if (nameEnd == nameStart || IsSharedProfileFolder(value, nameStart, nameEnd)) continue;

            sb ??= new StringBuilder(value.Length);
            sb.Append(value, copied, nameStart - copied).Append(ProfileMask);
            copied = nameEnd;
        }

        return sb is null ? value : sb.Append(value, copied, value.Length - copied).ToString();
    }

    private static bool IsSeparator(char c) => c == '\\' || c == '/';

    /// <summary>
    /// Control characters also end a segment.
    /// </summary>
    private static bool IsSegmentTerminator(char c)
        => c < ' ' || SegmentTerminators.IndexOf(c) >= 0;

    private static bool IsSingleQuoted(string value, int hit, int floor, bool inherited)
    {
        // Scans back to where the previous match ended; the nearest quote decides.
        for (var i = hit - 1; i >= floor; i--)
        {
            var c = value[i];
            if (c == '\'') return true;

            if (c == '"') return false;
        }

        return inherited;
    }

    // The last quote closing a token, not its first, so a quote inside the name is kept.
    private static int ClosingSingleQuote(string value, int start, int end)
    {
        for (var i = end - 1; i >= start; i--)
        {
            if (value[i] != '\'') continue;

            // A quote followed by a letter or digit is part of the name, e.g. "O'Brien".
            if (i + 1 == value.Length || !char.IsLetterOrDigit(value[i + 1])) return i;
        }

        return -1;
    }

    private static int FirstWhiteSpace(string value, int start, int end)
    {
        var i = start;
        while (i < end && !char.IsWhiteSpace(value[i])) i++;

        return i;
    }

    // Shared OS-provided folders ("c:\Users\Public" alone) name no account: returns the end of
    // one followed by whitespace or the end of the run, or -1 to mask the run as an account name.
    private static int SharedFolderEnd(string value, int start, int end)
    {
        foreach (var folder in SharedProfileFolders)
        {
            var folderEnd = start + folder.Length;
            if (folderEnd <= end
                && string.Compare(value, start, folder, 0, folder.Length, StringComparison.OrdinalIgnoreCase) == 0
                && (folderEnd == end || char.IsWhiteSpace(value[folderEnd])))
            {
                return folderEnd;
            }
        }

        return -1;
    }

    private static bool IsSharedProfileFolder(string value, int start, int end)
    {
        foreach (var folder in SharedProfileFolders)
        {
            if (folder.Length == end - start
                && string.Compare(value, start, folder, 0, folder.Length, StringComparison.OrdinalIgnoreCase) == 0)
            {
                return true;
            }
        }

        return false;
    }

}
