/*
 * Represents one pipe message and its text form. ToString writes four tagged fields, id, sender
 * id, command and arguments, and ends each with '#'. FromPipeString splits on '#' and assigns each
 * piece to the first still-unset field whose tag it carries. A sender id of -1 marks a request. A
 * reply carries the id of the request it answers, which is how PipeConnection pairs replies with
 * requests.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace UiPath.Connected.Updater.Communication;

public class Message
{
    private const string COMMAND_FORMAT = "C:{0}";
    private const string ID_FORMAT = "I:{0}";
    private const string SENDER_ID_FORMAT = "S:{0}";
    private const string ARGUMENTS_FORMAT = "A:{0}";
    private const string SEPARATOR = "#";

    public string Command { get; }
    public string Arguments { get; }
    public int Id { get; }
    /// <summary>
    /// Settable so that a reply can be stamped with the request's Id just before it is sent.
    /// </summary>
    public int SenderId { get; set; }

    internal Message(string command, string arguments, int id, int senderId)
    {
        Command = command;
        Arguments = arguments;
        Id = id;
        SenderId = senderId;
    }

    /// <summary>
    /// For example, Id 5, SenderId -1, Command "Ping" and Arguments "x" give
    /// "I:5#S:-1#C:Ping#A:x#".
    /// </summary>
    public override string ToString()
    {
        var sb = new StringBuilder();
        sb.Append(string.Format(ID_FORMAT, Id));
        sb.Append(SEPARATOR);
        sb.Append(string.Format(SENDER_ID_FORMAT, SenderId));
        sb.Append(SEPARATOR);
        sb.Append(string.Format(COMMAND_FORMAT, Command));
        sb.Append(SEPARATOR);
        sb.Append(string.Format(ARGUMENTS_FORMAT, Arguments));
        sb.Append(SEPARATOR);
        return sb.ToString();
    }

    public static Message FromPipeString(string messageString)
    {
        if (string.IsNullOrEmpty(messageString))
        {
            throw new ArgumentNullException(nameof(messageString));
        }

        // The trailing separator leaves an empty last piece, which is skipped below. A command or
        // argument containing '#' would be cut into extra pieces, so values must not contain it.
        var queue = new Queue<string>(messageString.Split(SEPARATOR.ToCharArray()));
        var value = string.Empty;
        var command = string.Empty;
        var id = string.Empty;
        var sid = string.Empty;
        while (queue.Count > 0)
        {
            var next = queue.Dequeue();
            if (string.IsNullOrEmpty(next))
            {
                continue;
            }

            var match = string.Empty;
            // Each field is taken once. A second piece with the same tag falls through to the
            // other checks, and if none of them match it throws.
            if (string.IsNullOrEmpty(command) && TryMatch(COMMAND_FORMAT, next, out match))
            {
                command = match;
                continue;
            }

            if (string.IsNullOrEmpty(id) && TryMatch(ID_FORMAT, next, out match))
            {
                id = match;
                continue;
            }

            if (string.IsNullOrEmpty(sid) && TryMatch(SENDER_ID_FORMAT, next, out match))
            {
                sid = match;
                continue;
            }

            // allowEmpty lets a bare "A:" be accepted, which gives empty arguments. A bare "C:",
            // "I:" or "S:" is rejected.
            if (string.IsNullOrEmpty(value) && TryMatch(ARGUMENTS_FORMAT, next, out match, allowEmpty: true))
            {
                value = match;
                continue;
            }

            throw new ArgumentException($"Parsing error. Unexpected value {next}");
        }

        // A missing id leaves an empty string, so int.Parse throws. A missing sender id becomes
        // -1, and a missing command stays empty.
        return new Message(command, value ?? string.Empty, int.Parse(id), string.IsNullOrEmpty(sid) ? -1 : int.Parse(sid));
    }

    /// <summary>
    /// Builds an outgoing request. Sender id -1 shows that it answers no earlier message.
    /// </summary>
    public static Message FromCommand(string command, string arguments, int id) => new Message(command, arguments, id, -1);

    /// <summary>
    /// Check if the query matches the format
    /// </summary>
    /// <param name="format">the format that should match the query</param>
    /// <param name="query">the query that should be validate against the format</param>
    /// <param name="inputString">the matching string after the query is matched against the format, string.Empty if allow empty and there's no match</param>
    /// <returns></returns>
    private static bool TryMatch(string format, string query, out string inputString, bool allowEmpty = false)
    {
        // Compares the format and the query character by character. At the first difference, if
        // the format has '{' there, the rest of the query is the value. For "I:{0}" and "I:42",
        // index 2 compares '{' with '4', so "42" is returned. "Ix" fails at index 1 because ':' is
        // not '{'.
        inputString = string.Empty;
        for (var i = 0; i < query.Length; i++)
        {
            if (format[i] != query[i])
            {
                if (i + 1 < format.Length && format[i] == '{')
                {
                    inputString = query.Substring(i);
                    return true;
                }

                return false;
            }
        }

        // The query ran out without reaching the placeholder, for example "A:". Only allowEmpty
        // turns that into a match.
        inputString = string.Empty;
        return allowEmpty;
    }

}
