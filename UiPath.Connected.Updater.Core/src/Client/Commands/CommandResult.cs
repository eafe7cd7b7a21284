/*
 * Packs a result's code and message into one string as code<<>>message and parses such strings
 * back into a result, giving null for input it cannot read.
 */
using System;

namespace UiPath.Connected.Updater.Client.Commands
{
    public record CommandResult(string Message, int Code)
    {
        private static string SPLIT_FORMAT = "{0}<<>>{1}";
        private const string SPLIT_TOKEN = "<<>>";
        public override string ToString()
        {
            return string.Format(SPLIT_FORMAT, this.Code, this.Message);
        }

        public static CommandResult FromString(string resultString)
        {
            if (resultString == null || string.IsNullOrEmpty(resultString))
            {
                return null;
            }

            var parts = resultString.Split(new[] { SPLIT_TOKEN }, StringSplitOptions.None);
            // A message that itself contains <<>> splits into more than two parts, so it does not
            // round-trip and gives null.
            if (parts.Length != 2)
            {
                return null;
            }

            if (!int.TryParse(parts[0], out var code))
            {
                return null;
            }

            return new CommandResult(parts[1], code);
        }
    }
}
