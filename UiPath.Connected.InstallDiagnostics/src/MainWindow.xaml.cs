using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Defaults to the user's %TEMP% and restarts itself elevated when required.
    /// </summary>
    public partial class MainWindow : Window
    {
        private readonly SystemInfoService _systemInfoService = new SystemInfoService();
        private CollectorService _collectorService;
        private const string AppName = "UiPath Platform Diagnostics";

        private const string EnvironmentLogFileName = "collector.environment.log";

        private bool _commandLineMode;
        private bool _isSilent;
        private string _collectorFilePath;

        /// <summary>
        /// Three modes: silent, with no window, collecting and exiting; command-line, with a window
        /// that starts collecting once loaded; and interactive, which waits for the button.
        /// </summary>
        public MainWindow()
        {
            _collectorService = new CollectorService();
            ParseCommandLineArgs();
            if (_isSilent)
            {
                if (string.IsNullOrEmpty(_collectorFilePath))
                {
                    // /silent without /outputFile has nowhere to write the archive.
                    Application.Current.Shutdown();
                    return;
                }

                // InitializeComponent never runs on this path, so nothing here may touch the
                // window's controls.
                RunElevatedCollectionAndExit();
                return;
            }

            InitializeComponent();
            Title = AppName;
            headerTextBlock.Text = AppName;

            if (_commandLineMode)
            {
                // Delay the start of collection until the window is loaded to ensure the UI is fully initialized.
                Loaded += async (s, e) => await CollectLogsAsync();
            }
        }

        private void ParseCommandLineArgs()
        {
            var parser = new CommandLineParser();
            _commandLineMode = parser.CommandLineMode;
            _isSilent = parser.IsSilent;
            _collectorFilePath = parser.CollectorFilePath;
        }

        private void RunElevatedCollectionAndExit()
        {
            try
            {
                PerformDiagnosticCollection();
            }
            catch (Exception exc)
            {
                MessageBox.Show("Error creating diagnostic folder: " + exc.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Shutdown sits in finally so the silent process exits even after an error, which
                // ends the parent's WaitForExit.
                Application.Current.Shutdown();
            }
        }

        private async void CollectLogsButton_Click(object sender, RoutedEventArgs e)
        {
            await CollectLogsAsync();
        }

        private async Task CollectLogsAsync()
        {
            // Captured before the text changes to "Waiting..." so that finally can restore it.
            var originalButtonText = CollectLogsButton.Content.ToString();
            DisableCollectButton();

            try
            {
                // Runs on a worker thread, so UI work inside it has to go through
                // Dispatcher.Invoke.
                await Task.Run(() => StartDiagnosticCollection());
            }
            catch (Exception ex)
            {
                // Report collection errors to the user
                Dispatcher.Invoke(() => MessageBox.Show("Error creating diagnostic folder: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error));
            }
            finally
            {
                CollectLogsButton.IsEnabled = true;
                CollectLogsButton.Content = originalButtonText;
            }
        }

        private void DisableCollectButton()
        {
            CollectLogsButton.IsEnabled = false;
            CollectLogsButton.Content = "Waiting...";
        }

        /// <summary>
        /// This is mainly called when the app is opened in normal mode; it needs to invoke the applicaiton in elevated manner
        /// if it is needed to collect the reports.
        /// </summary>
        private void StartDiagnosticCollection()
        {
            // Auto mode (Connected) uses random path (as it does not specify the /outputFile argument)
            if (string.IsNullOrEmpty(_collectorFilePath))
            {
                // Eight hex digits of a new GUID, e.g. UiPathPlatformDiag-3f2a9c1d, used both for
                // a folder under %TEMP% and for the zip inside it.
                string guid = Guid.NewGuid().ToString("N").Substring(0, 8);
                string fileName = $"UiPathPlatformDiag-{guid}";
                string tempDirectoryPath = Path.GetTempPath();
                // Stored in the field, so later clicks in the same session reuse this path, and
                // the existing archive is deleted before the new one is written.
                _collectorFilePath =  Path.Combine(tempDirectoryPath, fileName, fileName + ".zip");
            }

            var collectorFolderPath = Path.GetDirectoryName(_collectorFilePath);
            // Ensure the output folder exists before invoking the elevated collector.
            Directory.CreateDirectory(collectorFolderPath);

            // Only an unelevated member of the Administrators group is prompted for elevation;
            // anyone else collects in this process with their current rights. The quoted path
            // reaches the child as a single argument even if it contains spaces.
            if (_systemInfoService.IsUserInAdministratorsGroup && !_systemInfoService.IsCurrentProcessRunningWithAdminRights)
            {
                // The easiest way to gather the archive path is to pass it through the argument list.
                var startInfo = new ProcessStartInfo
                {
                    // Assumes the current process does not have admin privileges
                    FileName = Process.GetCurrentProcess().MainModule.FileName,
                    Arguments = "/silent /outputFile \"" + _collectorFilePath + "\"",
                    Verb = "runas", // run with admin privileges
                    UseShellExecute = true
                };

                try
                {
                    // UseShellExecute is required for the "runas" verb. WaitForExit keeps the
                    // success message and folder below from appearing before the child has
                    // finished.
                    Process.Start(startInfo)?.WaitForExit();
                }
                catch (Exception)
                {
                    // Silently ignore UAC popup canceling, and meanwhile start the collector again with the same user.
                    PerformDiagnosticCollection();
                }
            }
            else
            {
                PerformDiagnosticCollection();
            }

            Dispatcher.Invoke(() =>
            {
                MessageBox.Show(
                    "Diagnostic file created successfully!" +
                    "\n\n" +
                    "Click OK to go to the folder.",
                    AppName,
                    MessageBoxButton.OK,
                    MessageBoxImage.Information);

                // Only open the log folder for manual usage of the tool. The Connected triggers this as a silent command-line argument.
                Process.Start("explorer.exe", collectorFolderPath);
                Application.Current.Shutdown();
            });
        }

        private void PerformDiagnosticCollection()
        {
            // The archive is built inside CollectInto, so it is complete before the staging object
            // is disposed.
            using (var staging = CollectorStaging.CreateFresh(null,
                _systemInfoService.IsCurrentProcessRunningWithAdminRights))
            {
                CollectInto(staging);
            }
        }

        private void CollectInto(CollectorStaging staging)
        {
            var userFolder = staging.UserFolder;
            var machineFolder = staging.MachineFolder;

            // A failure writing this status file is swallowed, so it never stops the log
            // collection below.
            try
            {
                File.WriteAllText(
                    Path.Combine(userFolder, EnvironmentLogFileName),
                    ProcessMitigations.RedirectionGuardStatus + Environment.NewLine);
            }
            catch (Exception)
            {
                // A status that could not be written is no reason the run must fail.
            }

            // Collect logs
            _collectorService.CollectUserTempLogs(userFolder);
            _collectorService.CollectMachineTempLogs(machineFolder);

            // Upgrade Service logs
            _collectorService.CollectUpgradeServiceLogs(userFolder, collectFromUserProfile: true);
            _collectorService.CollectUpgradeServiceLogs(machineFolder, collectFromUserProfile: false);

            _collectorService.CollectMsiLogs(userFolder, Environment.GetEnvironmentVariable("TEMP"));
            _collectorService.CollectMsiLogs(machineFolder, Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "SystemTemp"));

            _collectorService.CollectRobotLogs(userFolder, collectFromUserProfile: true);
            _collectorService.CollectRobotLogs(machineFolder, collectFromUserProfile: false);

            // Create empty folders we want to always include in the output
            Directory.CreateDirectory(Path.Combine(userFolder, "UiPathConnected"));
            Directory.CreateDirectory(Path.Combine(userFolder, "Installation"));
            Directory.CreateDirectory(Path.Combine(machineFolder, "UiPathConnected"));
            Directory.CreateDirectory(Path.Combine(machineFolder, "Installation"));

            // Create additional information files
            _collectorService.CreateInstallationFiles(userFolder, machineFolder);

            // Ensure the output directory exists before creating the archive
            var collectorFolderPath = Path.GetDirectoryName(_collectorFilePath);
            // GetDirectoryName gives null for a root path, and CreateDirectory would throw on
            // that.
            if (!string.IsNullOrEmpty(collectorFolderPath))
            {
                Directory.CreateDirectory(collectorFolderPath);
            }

            // Delete existing archive if present to avoid System.IO.IOException when overwriting an existing zip file: 
            // "Stream was too long" or similar mutation errors.
            if (File.Exists(_collectorFilePath))
            {
                File.Delete(_collectorFilePath);
            }

            // Create the output archive
            using (ZipArchive archive = ZipFile.Open(_collectorFilePath, ZipArchiveMode.Create))
            {
                // Separate "User" and "Machine" roots keep files with the same name from the two
                // scopes apart in the archive.
                FileSystemHelpers.AddDirectoryToZip(archive, userFolder, "User");
                FileSystemHelpers.AddDirectoryToZip(archive, machineFolder, "Machine");
            }
        }

    }
}
