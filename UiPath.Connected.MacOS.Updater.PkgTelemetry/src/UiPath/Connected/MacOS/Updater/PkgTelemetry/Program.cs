using System;
using System.Diagnostics;

namespace UiPath.Connected.MacOS.Updater.PkgTelemetry;

internal static class Program
{
    private static int Main(string[] args)
    {

        // Force W3C ids so the trace and span ids printed by "begin" can be parsed back by "end".
        Activity.DefaultIdFormat = ActivityIdFormat.W3C;
        // This also overrides a parent's format, so every activity gets W3C ids.
        Activity.ForceDefaultIdFormat = true;

        return PkgTelemetryApp.Run(args, Console.Out, Console.Error, Environment.GetEnvironmentVariable);
    }
}
