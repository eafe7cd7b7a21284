/*
 * Starts file logging for the updater by adding one file listener to the process-wide Trace
 * listeners, so later Trace calls anywhere in the process reach it. The log folder comes from
 * MacOsLogPaths on macOS and the temp folder elsewhere, and the file name comes from the injected
 * host constants. The updater version for the log prefix is probed first. If the probe throws,
 * "N/A" is used instead and the reason is traced once the listener is in place. Entries traced
 * before Start are not seen by this listener.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using UiPath.Connected.Updater.Client.Logging;
using UiPath.Connected.Updater.Core.ApplicationConstants;
using UiPath.Connected.Updater.Observability;
using UiPath.Connected.Updater.Observability.Logging;

namespace UiPath.Connected.Updater.Core
{
    internal class FileLogging : IFileLogging
    {
        private const string UnknownVersion = "N/A";

        private readonly ICoreHostConstants _coreHostConstants;
        private FileLoggingListener? _fileLoggingListener;
        
        public FileLogging(ICoreHostConstants logName)
        {
            _coreHostConstants = logName;
        }

        public void Start(bool? perUser)
        {
            var logFolder = RuntimeInformation.IsOSPlatform(OSPlatform.OSX)
                ? MacOsLogPaths.Resolve(perUser)
                : Path.GetTempPath();
            var logPath = Path.Combine(logFolder, _coreHostConstants.LogFileName);

            // Tolerant: a missing file prefix and an un-queryable process are the same class of degradation, and a
            // platform thrown exception here costs the entire file trail for the session.
            string appConstantsVersion; string? versionProbeError = null;
            try { appConstantsVersion = _coreHostConstants.GetUpdaterVersion(); }
            catch (Exception e) { appConstantsVersion = UnknownVersion; versionProbeError = e.Message; }
            
            // Inject dependencies
            var fileSystem = new System.IO.Abstractions.FileSystem();
            var rotationHelper = new LogRotationHelper(fileSystem);
            _fileLoggingListener = new UpdaterFileLoggingListener(logPath, appConstantsVersion, fileSystem, rotationHelper);
            // AutoFlush flushes the listeners after every Trace write, so the file keeps each
            // entry even if the process ends abruptly.
            Trace.AutoFlush = true;
            Trace.Listeners.Add(_fileLoggingListener);
            // The warning is traced only after the listener is added, so it lands in the very log
            // file whose prefix it concerns.
            if (versionProbeError != null)
                Trace.TraceWarning("Updater version unavailable for the log prefix: " + versionProbeError);
        }
    }
}
