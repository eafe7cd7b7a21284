/*
 * Turns an exception and its inner exceptions into one line of text, used for job error messages
 * and retry logs.
 */
using System;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace UiPath.Connected.Updater.Download;

public static class DownloadErrorFormatter
{
    /// <summary>
    /// Inner exceptions deeper than this are left out of the text.
    /// </summary>
    private const int MaxChainDepth = 5;

    public static string Format(Exception exception)
    {
        if (exception is null)
        {
            return string.Empty;
        }

        var builder = new StringBuilder();
        var current = exception;
        for (var depth = 0; current is not null && depth < MaxChainDepth; current = current.InnerException, depth++)
        {
            if (depth > 0)
            {
                builder.Append(" ---> ");
            }

            // Each link reads as "type (code): message", joined by " ---> ". For example, an
            // HttpRequestException wrapping a SocketException ends with
            // "System.Net.Sockets.SocketException (ConnectionRefused): ...".
            builder.Append(current.GetType().FullName)
                .Append(" (")
                .Append(GetErrorCode(current))
                .Append("): ")
                .Append(current.Message);
        }
        return builder.ToString();
    }

    /// <summary>
    /// Socket errors and WebExceptions give their enum name; any other exception gives its HResult
    /// as eight hex digits.
    /// </summary>
    private static string GetErrorCode(Exception exception)
        => exception switch
        {
            SocketException socketException => socketException.SocketErrorCode.ToString(),
            WebException webException => webException.Status.ToString(),
            _ => $"0x{exception.HResult:X8}"
        };
}
