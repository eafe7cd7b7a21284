/*
 * Collects installation diagnostic logs into a zip archive. It runs from the window's button,
 * automatically once the window loads in command-line mode, or as a silent relaunched copy that
 * shows no window and shuts down when done. If the user belongs to Administrators but this process
 * is not elevated, StartDiagnosticCollection relaunches the executable with runas and the same
 * output path, then waits for it. Otherwise it calls PerformDiagnosticCollection in-process. That
 * method fills User and Machine staging folders through CollectorService, zips them and deletes
 * them. _collectorFilePath is the state that links these steps.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;

namespace UiPath.Connected.InstallDiagnostics
{
    public partial class MainWindow : Window
    {
        private readonly SystemInfoService _systemInfoService = new SystemInfoService();
        private CollectorService _collectorService;
        private const string AppName = "UiPath Platform Diagnostics";

        // Command line flags
        private bool _commandLineMode = false;
        private bool _isSilent = false;
        /// <summary>
        /// Null until the command line supplies it or StartDiagnosticCollection generates it; once
        /// set it is kept, so a later run reuses the same path.
        /// </summary>
        private string? _collectorFilePath = null;

        public MainWindow()
        {
            _collectorService = new CollectorService();
            ParseCommandLineArgs();

            // The silent branch returns before InitializeComponent, so the XAML control fields
            // stay unset and nothing on this path may touch them.
            if (_isSilent)
            {
                // Non-interactive elevated process: do work then exit completely
                if (string.IsNullOrEmpty(_collectorFilePath))
                {
                    // Should not happen; if it does just exit
                    return;
                }

                RunElevatedCollectionAndExit();
                return;
            }

            InitializeComponent();
            this.Title = AppName;
            headerTextBlock.Text = AppName;
            if (_commandLineMode)
            {
                // Waiting for Loaded ensures CollectLogsButton exists before CollectLogsAsync
                // reads and disables it.
                this.Loaded += async (s, e) => await CollectLogsAsync();
            }
        }

        private void ParseCommandLineArgs()
        {
            CommandLineParser commandLineParser = new CommandLineParser();
            _commandLineMode = commandLineParser.CommandLineMode;
            _isSilent = commandLineParser.IsSilent;
            _collectorFilePath = commandLineParser.CollectorFilePath;
        }

        private void RunElevatedCollectionAndExit()
        {
            try
            {
                PerformDiagnosticCollection();
            }
            catch (Exception ex)
            {
                MessageBox.Show("Error creating diagnostic folder: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
            }
            finally
            {
                // Shutdown sits in finally so the silent process exits even after a failure, which
                // also ends the parent's WaitForExit.
                Application.Current.Shutdown();
            }
        }

        private async void CollectLogsButton_Click(object sender, RoutedEventArgs e)
        {
            await CollectLogsAsync();
        }

        private async Task CollectLogsAsync()
        {
            // Store original button text
            string originalButtonText = CollectLogsButton.Content.ToString();            
            DisableCollectButton();

            try
            {
                // Collection runs on a thread-pool thread; any exception it throws resurfaces at
                // this await and is caught below.
                await Task.Run(() => StartDiagnosticCollection());
            }
            catch (Exception ex)
            {
                this.Dispatcher.Invoke(() =>
                {
                    MessageBox.Show("Error creating diagnostic folder: " + ex.Message, AppName, MessageBoxButton.OK, MessageBoxImage.Error);
                });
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

        private void StartDiagnosticCollection()
        {
            if (string.IsNullOrEmpty(_collectorFilePath))
            {
                // "N" formats the Guid as 32 hex digits and the first 8 are kept, e.g. suffix
                // 3f2a9c1b gives
                // %TEMP%\UiPathPlatformDiag-3f2a9c1b\UiPathPlatformDiag-3f2a9c1b.zip.
                string randomSuffix = Guid.NewGuid().ToString("N").Substring(0, 8);
                string folderName = $"UiPathPlatformDiag-{randomSuffix}";
                string tempPath = Path.GetTempPath();
                _collectorFilePath = Path.Combine(tempPath, folderName, folderName + ".zip");
            }

            // The zip's parent folder is also the staging root in which
            // PerformDiagnosticCollection creates User and Machine.
            string collectorFolderPath = Path.GetDirectoryName(_collectorFilePath)!;
            Directory.CreateDirectory(collectorFolderPath);

            // Elevation is tried only for an Administrators member whose token is not elevated;
            // anyone else collects in this process with its current rights.
            if (_systemInfoService.IsUserInAdministratorsGroup && !_systemInfoService.IsCurrentProcessRunningWithAdminRights)
            {
                // The child receives the same output path, so its zip lands in the folder this
                // process later opens; Verb "runas" takes effect only with UseShellExecute set.
                ProcessStartInfo startInfo = new ProcessStartInfo
                {
                    FileName = Process.GetCurrentProcess().MainModule!.FileName!,
                    Arguments = $"/silent /outputFile \"{_collectorFilePath}\"",
                    Verb = "runas",
                    UseShellExecute = true
                };

                try
                {
                    // Launch elevated process and wait for it to finish
                    Process? elevated = Process.Start(startInfo);
                    elevated?.WaitForExit();
                }
                catch (Exception)
                {
                    // If starting the elevated copy throws, for example because the elevation
                    // prompt was declined, collection falls back to running unelevated here.
                    PerformDiagnosticCollection();
                }
            }
            else
            {
                PerformDiagnosticCollection();
            }

            // The dialog, Explorer launch and Shutdown must run on the UI thread because this
            // method runs on a worker thread.
            this.Dispatcher.Invoke(() =>
            {
                MessageBox.Show("Diagnostic file created successfully!" + "\n\nClick OK to go to the folder.", AppName, MessageBoxButton.OK, MessageBoxImage.Information);
                Process.Start("explorer.exe", collectorFolderPath);
                Application.Current.Shutdown();
            });
        }

        private void PerformDiagnosticCollection()
        {
            // Relies on _collectorFilePath being set already, by the command line in silent mode
            // or by StartDiagnosticCollection otherwise.
            string collectorFolderPath = Path.GetDirectoryName(_collectorFilePath!)!;
            string userTempFolderPath = Path.Combine(collectorFolderPath, "User");
            string machineTempFolderPath = Path.Combine(collectorFolderPath, "Machine");

            Directory.CreateDirectory(userTempFolderPath);
            Directory.CreateDirectory(machineTempFolderPath);

            _collectorService.CollectUserTempLogs(userTempFolderPath);
            _collectorService.CollectMachineTempLogs(machineTempFolderPath);
            // In the upgrade-service and robot calls, true is paired with the User folder and
            // false with the Machine folder.
            _collectorService.CollectUpgradeServiceLogs(userTempFolderPath, true);
            _collectorService.CollectUpgradeServiceLogs(machineTempFolderPath, false);
            // MSI logs come from the user's TEMP for User and from %SystemRoot%\SystemTemp for
            // Machine.
            _collectorService.CollectMsiLogs(userTempFolderPath, Environment.GetEnvironmentVariable("TEMP"));
            _collectorService.CollectMsiLogs(machineTempFolderPath, Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), "SystemTemp"));
            _collectorService.CollectRobotLogs(userTempFolderPath, true);
            _collectorService.CollectRobotLogs(machineTempFolderPath, false);
            // These subfolders are created before CreateInstallationFiles, which receives both
            // staging roots.
            Directory.CreateDirectory(Path.Combine(userTempFolderPath, "UiPathConnected"));
            Directory.CreateDirectory(Path.Combine(userTempFolderPath, "Installation"));
            Directory.CreateDirectory(Path.Combine(machineTempFolderPath, "UiPathConnected"));
            Directory.CreateDirectory(Path.Combine(machineTempFolderPath, "Installation"));
            _collectorService.CreateInstallationFiles(userTempFolderPath, machineTempFolderPath);

            // ZipArchiveMode.Create needs a file that does not exist yet, so a leftover archive
            // from an earlier run is removed first.
            if (File.Exists(_collectorFilePath))
            {
                File.Delete(_collectorFilePath);
            }
            using (var archive = System.IO.Compression.ZipFile.Open(_collectorFilePath!, System.IO.Compression.ZipArchiveMode.Create))
            {
                // Entry prefixes User and Machine keep the two scopes apart inside the archive.
                FileSystemHelpers.AddDirectoryToZip(archive, userTempFolderPath, "User");
                FileSystemHelpers.AddDirectoryToZip(archive, machineTempFolderPath, "Machine");
            }

            // Only the staging subfolders are removed; the zip and its folder stay for Explorer to
            // show.
            Directory.Delete(userTempFolderPath, true);
            Directory.Delete(machineTempFolderPath, true);
        }
    }
}
