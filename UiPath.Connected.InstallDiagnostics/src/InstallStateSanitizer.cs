/*
 * Turns install state JSON into an indented copy with every member named Parameters removed, in
 * any letter case and at any depth. Sanitize checks the input length and parses the text with
 * JavaScriptSerializer. Redact then rebuilds the tree, turning objects into lists of key-value
 * pairs and arrays into object lists, so that WriteValue can tell the two apart by type.
 * WriteValue hands each value to WriteObject, WriteArray or WriteScalar, which call back into it
 * for nested values, all appending to one StringBuilder whose length is checked against the output
 * limit. Null input raises ArgumentNullException; size and parse failures raise FormatException.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using System.Web.Script.Serialization;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Drops every "Parameters" property from an install state JSON document and writes
    /// the rest back out as indented JSON.
    /// </summary>
    public static class InstallStateSanitizer
    {
        /// <summary>
        /// Matched with OrdinalIgnoreCase in Redact, so "parameters" or "PARAMETERS" are dropped
        /// too, together with their whole value.
        /// </summary>
        public const string RedactedPropertyName = "Parameters";
        /// <summary>
        /// 4 * 1024 * 1024 = 4,194,304 characters, also given to the parser as its MaxJsonLength so
        /// both checks use the same limit.
        /// </summary>
        public const int MaxInputLength = 4 * 1024 * 1024;
        /// <summary>
        /// 8,388,608 characters, twice the input cap; indentation and escapes can make the output
        /// longer than the input.
        /// </summary>
        public const int MaxOutputLength = 8 * 1024 * 1024;

        /// <summary>
        /// Deeper nesting is still written, but its indentation stops growing, so a line has at
        /// most 32 * 2 = 64 leading spaces.
        /// </summary>
        private const int MaxIndentLevel = 32;
        private const int IndentWidth = 2;

        public static string Sanitize(string json)
        {
            if (json == null)
                throw new ArgumentNullException("json");
            // Checked before parsing, so an oversized document is rejected without building any
            // tree.
            if (json.Length > MaxInputLength)
            {
                throw new FormatException(string.Format(
                    "The install state is {0} characters, over the {1} character limit.",
                    json.Length, MaxInputLength));
            }

            // RecursionLimit bounds how deeply nested the input may be; deeper documents fail to
            // parse and become the FormatException below.
            var serializer = new JavaScriptSerializer
            {
                MaxJsonLength = MaxInputLength,
                RecursionLimit = 512
            };
            object parsed;
            try
            {
                // DeserializeObject yields dictionaries for JSON objects, object arrays for JSON
                // arrays, and primitives or null for everything else, which is the shape Redact
                // walks.
                parsed = serializer.DeserializeObject(json);
            }
            catch (Exception exc)
            {
                // Never rethrow the parser's own message: it quotes the input.
                throw new FormatException(
                    "The install state is not valid JSON (" + exc.GetType().Name + ").");
            }

            var builder = new StringBuilder();
            // Redact must run first, because WriteValue recognizes objects and arrays only in the
            // list forms that Redact produces.
            WriteValue(builder, Redact(parsed), 0);
            // WriteValue checks the length only before each value, so the last value written can
            // push past the limit; this final check catches that.
            if (builder.Length > MaxOutputLength)
            {
                throw new FormatException(string.Format(
                    "The sanitized install state passed the {0} character output limit.",
                    MaxOutputLength));
            }

            return builder.ToString();
        }

        /// <summary>
        /// Builds a new tree and leaves the parsed one untouched. For example,
        /// {"a":1,"Parameters":{"x":2}} becomes a one-pair list holding a = 1.
        /// </summary>
        private static object Redact(object value)
        {
            var dictionary = value as IDictionary<string, object>;
            if (dictionary != null)
            {
                // A list rather than a dictionary, so WriteValue can select object output by the
                // IList<KeyValuePair<string, object>> type; the capacity is an upper bound because
                // skipped keys are never added.
                var members = new List<KeyValuePair<string, object>>(dictionary.Count);
                foreach (var pair in dictionary)
                {
                    if (string.Equals(pair.Key, RedactedPropertyName, StringComparison.OrdinalIgnoreCase))
                        continue;
                    members.Add(new KeyValuePair<string, object>(pair.Key, Redact(pair.Value)));
                }

                return members;
            }

            var enumerable = value as IEnumerable;
            // Strings are enumerable as chars, so they are excluded here; otherwise each string
            // would become an array of characters.
            if (enumerable != null && !(value is string))
            {
                var items = new List<object>();
                foreach (var item in enumerable)
                    items.Add(Redact(item));
                return items;
            }

            return value;
        }

        private static void WriteValue(StringBuilder builder, object value, int indentLevel)
        {
            // Checked on entry to every value, so output that grows too large stops as soon as the
            // builder passes the limit rather than after the whole tree is written.
            if (builder.Length > MaxOutputLength)
            {
                throw new FormatException(string.Format(
                    "The sanitized install state passed the {0} character output limit.",
                    MaxOutputLength));
            }

            // Tested before the array case; a List<object> from Redact never matches this type,
            // and a pair list never matches IList<object>.
            var members = value as IList<KeyValuePair<string, object>>;
            if (members != null)
            {
                WriteObject(builder, members, indentLevel);
                return;
            }

            var items = value as IList<object>;
            if (items != null)
            {
                WriteArray(builder, items, indentLevel);
                return;
            }

            WriteScalar(builder, value);
        }

        private static void WriteObject(StringBuilder builder, IList<KeyValuePair<string, object>> members, int indentLevel)
        {
            // Empty objects are written inline as {} with no line break.
            if (members.Count == 0)
            {
                builder.Append("{}");
                return;
            }

            builder.Append('{');
            var first = true;
            foreach (var pair in members)
            {
                // The comma is written before the line break, so every member except the last ends
                // its line with a comma.
                if (!first)
                    builder.Append(',');
                first = false;

                // AppendLine uses Environment.NewLine, so the output has CRLF line breaks on
                // Windows.
                builder.AppendLine();
                AppendIndent(builder, indentLevel + 1);
                WriteString(builder, pair.Key);
                builder.Append(": ");
                WriteValue(builder, pair.Value, indentLevel + 1);
            }

            builder.AppendLine();
            AppendIndent(builder, indentLevel);
            builder.Append('}');
        }

        private static void WriteArray(StringBuilder builder, IList<object> items, int indentLevel)
        {
            // Empty arrays are written inline as [].
            if (items.Count == 0)
            {
                builder.Append("[]");
                return;
            }

            builder.Append('[');
            for (var i = 0; i < items.Count; i++)
            {
                if (i > 0)
                    builder.Append(',');

                builder.AppendLine();
                AppendIndent(builder, indentLevel + 1);
                WriteValue(builder, items[i], indentLevel + 1);
            }

            builder.AppendLine();
            AppendIndent(builder, indentLevel);
            builder.Append(']');
        }

        private static void WriteScalar(StringBuilder builder, object value)
        {
            if (value == null)
            {
                builder.Append("null");
                return;
            }

            // Handled explicitly so booleans become JSON true and false rather than reaching the
            // quoted ToString fallback at the end.
            if (value is bool)
            {
                builder.Append((bool)value ? "true" : "false");
                return;
            }

            var text = value as string;
            if (text != null)
            {
                WriteString(builder, text);
                return;
            }

            // Tested before IFormattable, since DateTime is formattable and would otherwise be
            // written without quotes; the "o" format gives invariant ISO 8601 round-trip text.
            if (value is DateTime)
            {
                WriteString(builder, ((DateTime)value).ToString("o", CultureInfo.InvariantCulture));
                return;
            }

            // Numbers arrive here; the invariant culture keeps "." as the decimal separator
            // whatever the user's locale.
            var formattable = value as IFormattable;
            if (formattable != null)
            {
                builder.Append(formattable.ToString(null, CultureInfo.InvariantCulture));
                return;
            }

            // Any other type is written as its ToString text, in quotes.
            WriteString(builder, value.ToString());
        }

        private static void WriteString(StringBuilder builder, string value)
        {
            builder.Append('"');
            foreach (var c in value)
            {
                switch (c)
                {
                    case '"': builder.Append("\\\""); break;
                    case '\\': builder.Append("\\\\"); break;
                    case '\b': builder.Append("\\b"); break;
                    case '\f': builder.Append("\\f"); break;
                    case '\n': builder.Append("\\n"); break;
                    case '\r': builder.Append("\\r"); break;
                    case '\t': builder.Append("\\t"); break;
                    case '\v': builder.Append("\\u000b"); break;
                    default:
                        if (c < 0x20)
                            builder.Append("\\u").Append(((int)c).ToString("x4", CultureInfo.InvariantCulture));
                        else
                            builder.Append(c);
                        break;
                }
            }
            builder.Append('"');
        }

        private static void AppendIndent(StringBuilder builder, int indentLevel)
        {
            // For example, level 3 gives 6 spaces, and level 40 is capped at 32 and gives 64.
            builder.Append(' ', Math.Min(indentLevel, MaxIndentLevel) * IndentWidth);
        }
    }
}
