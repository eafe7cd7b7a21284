/*
 * Reads command-line switches case-insensitively. /collect and /silent set their flags wherever
 * they appear, and /outputFile takes the next argument as the collector file path.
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

			// Only the first /outputFile counts. If it is the last argument, or its value fails
			// FileSystemHelpers.IsValidFilePath, CollectorFilePath stays null.
			var outputFileIndex = Array.FindIndex(args, a => string.Equals(a, "/outputFile", StringComparison.OrdinalIgnoreCase));

			if (outputFileIndex >= 0 && outputFileIndex + 1 < args.Length)
			{
				var collectorFilePath = args[outputFileIndex + 1];
				if(FileSystemHelpers.IsValidFilePath(collectorFilePath))
				{
					this.CollectorFilePath = collectorFilePath;
				}
			}
		}
	}
}
