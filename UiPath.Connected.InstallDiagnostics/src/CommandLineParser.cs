/*
 * Turns the command-line arguments into three settings: whether /collect or /silent appear
 * anywhere (matched case-insensitively), and the output file path that follows /outputFile.
 */
using System;
using System.Linq;

namespace UiPath.Connected.InstallDiagnostics
{
    public class CommandLineParser
    {
        public bool CommandLineMode { get; private set; }
        public bool IsSilent { get; private set; }
        public string CollectorFilePath { get; private set; }

        public CommandLineParser()
        {
            ParseArgs(Environment.GetCommandLineArgs());
        }

        public CommandLineParser(string[] args)
        {
            ParseArgs(args);
        }

        private void ParseArgs(string[] args)
        {
            CommandLineMode = args.Any(a => string.Equals(a, "/collect", StringComparison.OrdinalIgnoreCase));
            IsSilent = args.Any(a => string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));

            var idx = Array.FindIndex(args, a => string.Equals(a, "/outputFile", StringComparison.OrdinalIgnoreCase));
            // Only the first /outputFile counts; if it is the last argument, or the next value
            // fails FileSystemHelpers.IsValidFilePath, CollectorFilePath stays null.
            if (idx >= 0 && idx + 1 < args.Length)
            {
                var path = args[idx + 1];
                if (FileSystemHelpers.IsValidFilePath(path))
                {
                    CollectorFilePath = path;
                }
            }
        }
    }
}
