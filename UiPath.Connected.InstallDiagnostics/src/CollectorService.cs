using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;
using System.ServiceProcess;
using System.Text;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Gathers installation diagnostics into caller-given user and machine folders. Most steps
    /// catch their own errors and leave a note file where a gap needs explaining, so one failed
    /// source does not stop the rest.
    /// </summary>
    public class CollectorService
    {
        private const string PlatformInstallFolderName = "UiPathPlatform";
        private const string ConnectedFolderName = "UiPathConnected";
        private const string InstallerFolderName = "Installer";
        private const string UpdaterFolderName = "Updater";
        private const string CacheFolderName = "Cache";
        private const string ProfilesFolderName = "Profiles";
        private const string InstallStateFileName = "platformInstallState.cache.json";
        private const string InstallerConfigFileName = "installer.config.json";
        private const string InstallStateMissingFileName = "installState.not_found.txt";
        private const string InstallStateErrorFileName = "installState.collection_error.txt";
        private const string UnsafeSourceFileName = "source_not_collected.txt";
        private const string FilesLogFileName = "files.log";
        private const string ProfilesScanFileName = "profiles.scan.log";
        private const string ProfilesScanErrorFileName = "profiles.scan_error.txt";

        // Room reserved for a sanitized copy, relative to the size of its source file.
        private const long SanitizedGrowthFactor = 2L;

        /// <summary>
        /// Only these two subfolders of a Connected folder are copied, and each gets its own
        /// files.log.
        /// </summary>
        private static readonly string[] ConnectedSubFolders = { InstallerFolderName, UpdaterFolderName };
        private static readonly string[] ExcludedConnectedSubFolders = { "Downloads", "Temp" };

        /// <summary>
        /// The bulk copy skips these because CollectInstallState and CollectInstallerConfig write
        /// sanitized copies of them instead. This list and those two methods must name the same
        /// files.
        /// </summary>
        private static readonly string[] ExcludedConnectedFiles = { InstallStateFileName, InstallerConfigFileName };
        private static string[] MachineLogFiles = new string[]
        {
            "UiPath.Connected.Updater.Service.log",
            "UiPath.Connected.Updater.App.log",
            "UiPath.Connected.Installer.Cli.log",
            "UiPath.Connected.Installer.Ui.log",
            "UiPath.Connected.Updater.OfflineStub.log"
        };

        /// <summary>
        /// The user-side Installation files are written first, then the machine-side ones. The
        /// Connected copy runs last and shares one budget across the current user, the machine and
        /// the other profiles. The program-folder listings pass no budget and no root.
        /// </summary>
        public void CreateInstallationFiles(string userFolderPath, string machineFolderPath)
        {
            // User-specific installation files, under the caller-provided destination folder
            string userInstallFolder = Path.Combine(userFolderPath, "Installation");

            // Create user-specific processes log
            CreateProcessesLog(Path.Combine(userInstallFolder, "processes.log"));

            // Create user-specific files log
            string machineDefaultPlatformInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", PlatformInstallFolderName);
            FileSystemHelpers.CreateFilesLog(Path.Combine(userInstallFolder, FilesLogFileName), machineDefaultPlatformInstallPath, null, null);

            // Machine installation files, under the caller-provided destination folder
            string machineInstallFolder = Path.Combine(machineFolderPath, "Installation");

            // Create machine processes log
            CreateProcessesLog(Path.Combine(machineInstallFolder, "processes.log"));

            // Create services log
            CreateServicesLog(Path.Combine(machineInstallFolder, "services.log"));

            // Write the Windows Installer registration report for our installers
            CreateMsiRegistrationLog(
                Path.Combine(machineInstallFolder, "msi-registration.log"),
                new WindowsMsiRegistrationProbe());

            // Create machine files log
            string machineDefaultInstallPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PlatformInstallFolderName);
            FileSystemHelpers.CreateFilesLog(Path.Combine(machineInstallFolder,FilesLogFileName), machineDefaultInstallPath, null, null);

            // Copy UiPathConnected contents from user-specific and machine AppData folders
            CopyUiPathConnectedContents(userFolderPath, machineFolderPath);
        }

        public void CollectRobotLogs(string collectorFolder, bool collectFromUserProfile)
        {
            string sourceFolder = Environment.GetFolderPath(collectFromUserProfile ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
            string robotLogsPath = Path.Combine(sourceFolder, "UiPath", "Logs", "internal");
            string collectorRobotDir = Path.Combine(collectorFolder, "UiPath", "Logs", "internal");

            // CollectLogFilesWithRotation never creates its destination, so it is created here
            // first.
            Directory.CreateDirectory(collectorRobotDir);
            this.CollectLogFilesWithRotation(robotLogsPath, collectorRobotDir, "Robot.log");
        }
        public void CollectUpgradeServiceLogs(string collectorFolder, bool collectFromUserProfile)
        {
            this.CollectUpgradeServiceLogs(collectorFolder, collectFromUserProfile, new CopyBudget(16777216L, 134217728L, 200000));
        }
        public void CollectUpgradeServiceLogs(string collectorFolder, bool collectFromUserProfile, CopyBudget budget)
        {
            // Only Logs\UpdateLogs\<machine name> is copied, with no excluded subfolders. The
            // trusted root is the resolved AppData or ProgramData root, not the UpdateService
            // folder.
            string[] upgradeLogsPath = { Path.Combine("Logs", "UpdateLogs", Environment.MachineName) };
            // Source: C:\ProgramData\UiPath\UpdateService\Logs\UpdateLogs; or
            // C:\Users\User>\AppData\Local\UiPath\UpdateService\Logs\UpdateLogs
            string sourceFolderPath = Environment.GetFolderPath(collectFromUserProfile ? Environment.SpecialFolder.LocalApplicationData : Environment.SpecialFolder.CommonApplicationData);
            string sourceUpdaterPath = Path.Combine(sourceFolderPath, "UiPath", "UpdateService");
            // Destination: <collectorFolder>\UiPath\UpdateService\
            string collectorUpdaterFolder = Path.Combine(Path.Combine(collectorFolder, "UiPath"), "UpdateService");
            // Copying "Logs\Updatelogs\<machine>" from current user AppData or ProgramData
            FileSystemHelpers.CopySpecificSubFolders(sourceUpdaterPath, collectorUpdaterFolder, upgradeLogsPath, new string[0], null,
                FileSystemHelpers.TryResolveFinalPath(sourceFolderPath), budget);
        }
        /// <summary>
        /// Never throws. Each stage that finds nothing writes its own note into MsiLogs and
        /// returns, and any other exception leaves collection_error.txt.
        /// </summary>
        public void CollectMsiLogs(string collectorFolder, string sourceDirectory)
        {
            try
            {
                string msiLogsFolder = Path.Combine(collectorFolder, "MsiLogs");
                Directory.CreateDirectory(msiLogsFolder);

                if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
                {
                    File.WriteAllText(Path.Combine(msiLogsFolder, "collection_error.txt"),
                        $"Could not access source directory: {sourceDirectory}\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Search for MSI*.log files created in the last 3 days
                var threeDaysAgo = DateTime.Now.AddDays(-3);
                var msiFiles = Directory.GetFiles(sourceDirectory, "MSI*.log")
                    .Where(file => File.GetLastWriteTime(file) >= threeDaysAgo)
                    .ToList();

                if (!msiFiles.Any())
                {
                    File.WriteAllText(Path.Combine(msiLogsFolder, "no_msi_logs_found.txt"),
                        $"No MSI*.log files found in {sourceDirectory} from the last 3 days.\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Filter MSI log files that contain the UpgradeCode
                var matchingMsiFiles = new List<FileInfo>();
                foreach (var file in msiFiles)
                {
                    try
                    {
                        string content = File.ReadAllText(file);
                        // First pass: keep the logs that mention the UpgradeCode. Unreadable files
                        // are skipped without a note.
                        if (content.IndexOf("{BF77B981-530C-4984-87AC-FBFDBBA4F8AB}", StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matchingMsiFiles.Add(new FileInfo(file));
                        }
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be read
                    }
                }

                if (!matchingMsiFiles.Any())
                {
                    File.WriteAllText(Path.Combine(msiLogsFolder, "no_matching_msi_logs.txt"),
                        $"No MSI log files found containing the UpgradeCode pattern.\nSearched {msiFiles.Count} files.\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Get the latest log file by modification time
                var latestLogFile = matchingMsiFiles.OrderByDescending(f => f.LastWriteTime).First();

                // Read the latest log file and find the INSTALLATION_ID
                string latestLogContent = File.ReadAllText(latestLogFile.FullName);
                string installationId = UiPath.Connected.InstallDiagnostics.MsiLogParser.ExtractInstallationId(latestLogContent);

                if (string.IsNullOrEmpty(installationId))
                {
                    File.WriteAllText(Path.Combine(msiLogsFolder, "no_installation_id_found.txt"),
                        $"Could not find INSTALLATION_ID in the latest MSI log file: {latestLogFile.FullName}\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Search the recent log files for the specific INSTALLATION_ID (case-insensitive)
                var finalMatchingFiles = new List<string>();
                // The second pass searches every recent MSI log, not only those containing the
                // UpgradeCode, so logs of the same installation that lack that code are copied
                // too. Each file is read again in full.
                foreach (var file in msiFiles)
                {
                    try
                    {
                        string content = File.ReadAllText(file);
                        if (content.IndexOf(installationId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            finalMatchingFiles.Add(file);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be read
                    }
                }

                // Copy only the files containing the INSTALLATION_ID
                foreach (var file in finalMatchingFiles)
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);
                        // Copied flat by file name, overwriting. Names cannot collide because all
                        // files come from one directory.
                        string destFilePath = Path.Combine(msiLogsFolder, fileName);
                        File.Copy(file, destFilePath, true);
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be copied
                    }
                }

                // Create a summary file
                File.WriteAllText(Path.Combine(msiLogsFolder, "msi_logs_summary.txt"),
                    $"MSI Logs Collection Summary\n" +
                    $"Generated on: {DateTime.Now}\n" +
                    $"Source directory: {sourceDirectory}\n" +
                    $"Search criteria: MSI*.log files from last 3 days\n" +
                    $"UpgradeCode filter: {{BF77B981-530C-4984-87AC-FBFDBBA4F8AB}} (case-insensitive)\n" +
                    $"Latest file used for INSTALLATION_ID: {latestLogFile.Name} ({latestLogFile.LastWriteTime})\n" +
                    $"INSTALLATION_ID: {installationId} (case-insensitive search)\n" +
                    $"Total files found with UpgradeCode: {matchingMsiFiles.Count}\n" +
                    $"Total files copied: {finalMatchingFiles.Count}\n" +
                    $"Files copied:\n{string.Join("\n", finalMatchingFiles.Select(f => "- " + Path.GetFileName(f)))}");
            }
            catch (Exception ex)
            {
                // Create error file if MSI collection fails
                try
                {
                    // The folder is created again here because the failure may have happened
                    // before or during its first creation.
                    string msiLogsFolder = Path.Combine(collectorFolder, "MsiLogs");
                    Directory.CreateDirectory(msiLogsFolder);
                    File.WriteAllText(Path.Combine(msiLogsFolder, "collection_error.txt"),
                        $"Error collecting MSI logs: {ex.Message}\nGenerated on: {DateTime.Now}");
                }
                catch { }
            }
        }

        public void CollectMachineTempLogs(string machineCollectorFolder)
        {
            string collectorLogsDir = Path.Combine(machineCollectorFolder, "Logs");
            Directory.CreateDirectory(collectorLogsDir);

            // Collect logs from Windows and System32 Temp folders
            CollectWindowsTempLogs(collectorLogsDir, "Temp");
            CollectWindowsTempLogs(collectorLogsDir, "SystemTemp");
        }

        public void CollectUserTempLogs(string userCollectorFolder)
        {
            // If TEMP is unset the path is null, Directory.Exists returns false for it, and
            // nothing is collected.
            string userTempPath = Environment.GetEnvironmentVariable("TEMP");
            string collectorLogsDir = Path.Combine(userCollectorFolder, "Logs");
            Directory.CreateDirectory(collectorLogsDir);

            string[] userTempLogFiles = new string[]
            {
                "UiPath.Connected.Updater.UserHost.log",
                "UiPath.Connected.Updater.App.log",
                "UiPath.Connected.Installer.Cli.log",
                "UiPath.Connected.Installer.Ui.log",
                "UiPath.Connected.Updater.OfflineStub.log"
            };

            foreach (string logFile in userTempLogFiles)
            {
                CollectLogFilesWithRotation(userTempPath, collectorLogsDir, logFile);
            }
        }
        
        private void CreateProcessesLog(string logFilePath)
        {
            // Build a map of PID -> ParentPID using WMI (single fast query)
            Dictionary<int, int> GetParentPids()
            {
                Dictionary<int, int> parents = new Dictionary<int, int>();
                try
                {
                    using (ManagementObjectSearcher searcher = new ManagementObjectSearcher(
                        "SELECT ProcessId, ParentProcessId FROM Win32_Process"))
                    {
                        foreach (ManagementObject obj in searcher.Get())
                        {
                            // A repeated ProcessId overwrites the earlier entry instead of
                            // throwing, as Add would.
                            parents[Convert.ToInt32(obj["ProcessId"])] = Convert.ToInt32(obj["ParentProcessId"]);
                        }
                    }
                }
                catch (Exception) { /* WMI unavailable - PPID left blank */ }
                return parents;
            }

            try
            {
                Process[] processes = Process.GetProcesses();
                Dictionary<int, int> parentPids = GetParentPids();
                using (StreamWriter writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Running Processes - Generated on {0}", DateTime.Now);
                    writer.WriteLine("=".PadRight(89, '='));
                    writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}", "PID", "PPID", "Process Name", "Memory (MB)", "Start Time");
                    writer.WriteLine("-".PadRight(89, '-'));

                    foreach (Process process in processes.OrderBy(p => p.ProcessName))
                    {
                        string ppid;
                        int parentPid;
                        // PPID reads N/A when WMI failed or when the process was not in the WMI
                        // snapshot taken just after this list.
                        ppid = parentPids.TryGetValue(process.Id, out parentPid) ? parentPid.ToString() : "N/A";

                        try
                        {
                            // Whole megabytes, truncated: 1572864 bytes shows as 1.
                            long memoryMB = process.WorkingSet64 / 1024 / 1024;
                            string startTime = "N/A"; // can't get start time without elevated privileges (prefer losing this information rather than losing the whole log entry)
                            try
                            {
                                startTime = process.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            catch { /* Access denied or other error */ }

                            // Names are cut to 29 characters so the 30-wide column always keeps a
                            // separating space.
                            writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}",
                                process.Id,
                                ppid,
                                process.ProcessName.Length > 29 ? process.ProcessName.Substring(0, 29) : process.ProcessName,
                                memoryMB,
                                startTime);
                        }
                        catch (Exception ex)
                        {
                            // If we can't get details, just log the minimum
                            writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}",
                                process.Id,
                                ppid,
                                process.ProcessName.Length > 29 ? process.ProcessName.Substring(0, 29) : process.ProcessName,
                                "Access Denied",
                                $"Error: {ex.Message}");
                        }
                    }
                }
            }
            catch (Exception)
            {
                // If we can't get processes, silently fail
            }
        }

        // Hard bound so a wedged MSI service can't hang the whole collection.
        internal static readonly System.TimeSpan MsiRegistrationTimeout = System.TimeSpan.FromSeconds(60);

        /// <summary>
        /// Creates msi-registration.log with the Windows Installer registrations of our installers.
        /// Never throws; on any exception the file is still written with an error note so the
        /// artifact is always present.
        /// </summary>
        internal static void CreateMsiRegistrationLog(string logFilePath, IMsiRegistrationProbe probe)
        { CreateMsiRegistrationLog(logFilePath, probe, MsiRegistrationTimeout); }

        /// <summary>
        /// Never throws. A failed build writes the exception text, including its stack trace, as
        /// the report, so the file exists either way.
        /// </summary>
        internal static void CreateMsiRegistrationLog(string logFilePath, IMsiRegistrationProbe probe, System.TimeSpan timeout)
        {
            string report;
            try
            {
                // Bounded: hard wall-clock cap so a wedged MSI service can't hang collection.
                report = MsiRegistrationReport.BuildBounded(probe, MsiRegistrationReport.DefaultUpgradeCodes, timeout);
            }
            catch (Exception exception)
            {
                report = string.Format("Failed to read the Windows Installer registrations: {0}", exception);
            }

            try
            {
                // Creates the folder itself, so the write works even when nothing else has written
                // into it yet.
                System.IO.Directory.CreateDirectory(Path.GetDirectoryName(logFilePath));
                File.WriteAllText(logFilePath, report);
            }
            catch (Exception)
            {
                // Silently fail if we can't write the log
            }
        }

        private void CreateServicesLog(string logFilePath)
        {
            try
            {
                using (StreamWriter writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Windows Services - Generated on {0}", DateTime.Now);
                    writer.WriteLine("=".PadRight(80, '='));
                    writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}", "Service Name", "Status", "Start Type", "Display Name");
                    writer.WriteLine("-".PadRight(80, '-'));

                    // Use PowerShell to get accurate start type information directly
                    ProcessStartInfo psi = new ProcessStartInfo();
                    psi.FileName = "powershell.exe";
                    psi.Arguments = "-Command \"Get-Service | Sort-Object Name | ForEach-Object { Write-Output ($_.Name + '|' + $_.Status + '|' + $_.StartType + '|' + $_.DisplayName) }\"";
                    psi.UseShellExecute = false;
                    psi.RedirectStandardOutput = true;
                    psi.CreateNoWindow = true;

                    using (Process process = Process.Start(psi))
                    {
                        // Read all output before WaitForExit. Waiting first can block both
                        // processes once the output pipe fills.
                        string output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();

                        // A non-zero exit switches to ServiceController, which gives no start type
                        // here, so that column reads Unknown.
                        if (process.ExitCode == 0)
                        {
                            // Splitting on both CR and LF with empty entries removed handles CRLF
                            // output without blank rows.
                            string[] lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (string line in lines)
                            {
                                string[] parts = line.Split('|');
                                // Lines with fewer than four fields are dropped silently.
                                if (parts.Length >= 4)
                                {
                                    // Service names are cut to 39 characters to fit the 40-wide
                                    // column.
                                    string serviceName = parts[0].Length > 39 ? parts[0].Substring(0, 39) : parts[0];
                                    string status = parts[1];
                                    string startType = parts[2];
                                    string displayName = parts[3];

                                    writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}",
                                        serviceName,
                                        status,
                                        startType,
                                        displayName);
                                }
                            }
                        }
                        else
                        {
                            // Fallback to ServiceController if PowerShell fails
                            writer.WriteLine("Failed to retrieve services information via PowerShell");
                            
                            // Get all services with proper status and display names
                            try
                            {
                                ServiceController[] services = ServiceController.GetServices();
                                var sortedServices = services.OrderBy(s => s.ServiceName);
                                
                                foreach (ServiceController service in sortedServices)
                                {
                                    try
                                    {
                                        // Try to get more detailed information
                                        string serviceName = service.ServiceName.Length > 39 ? service.ServiceName.Substring(0, 39) : service.ServiceName;
                                        string status = service.Status.ToString();
                                        string displayName = service.DisplayName ?? "N/A";

                                        // ServiceController does not report the start type here
                                        string startType = "Unknown";

                                        writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}",
                                            serviceName,
                                            status,
                                            startType,
                                            displayName);
                                    }
                                    catch (Exception ex)
                                    {
                                        // If we can't get details, log what we can
                                        writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}",
                                            service.ServiceName,
                                            "Error",
                                            "Unknown",
                                            ex.Message);
                                    }
                                    finally
                                    {
                                        // Release the service handle.
                                        service.Dispose();
                                    }
                                }
                            }
                            catch (Exception ex)
                            {
                                // Last resort fallback
                                writer.WriteLine("Failed to retrieve services: {0}", ex.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception)
            {
                // Silently fail if we can't create the log
            }
        }

        private void CopyUiPathConnectedContents(string userFolderPath, string machineFolderPath)
        {
            // The UiPathConnected app state lives under the current user's Local AppData and under ProgramData.

            // This is the bound on the whole export, handed to each copy invocation below (Connected
            // plus every user profile).
            CopyBudget budget = new CopyBudget(16777216L, 134217728L, 200000);

            string machineAppDataPath = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);  // Local AppData for the current user: "C:\Users\user\AppData\Local\UiPathConnected".
            string machineConnectedAppDataPath = Path.Combine(machineAppDataPath, ConnectedFolderName);
            // Destination: "<<userFolderPath>>\UiPathConnected"
            string destinationMachineFolder = Path.Combine(userFolderPath, ConnectedFolderName);
            // The current user's folder is validated against LocalApplicationData itself, so a
            // Connected folder whose real location leaves that root is refused.
            CollectConnectedFolder(machineConnectedAppDataPath, destinationMachineFolder, machineAppDataPath, budget);
            
            string serviceAppData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);   // "C:\ProgramData\UiPathConnected".
            string serviceConnectedAppDataPath = Path.Combine(serviceAppData, ConnectedFolderName);
            // Destination: "<<machineFolderPath>>\UiPathConnected".  
            string destinationFolder = Path.Combine(machineFolderPath, ConnectedFolderName);
            CollectConnectedFolder(serviceConnectedAppDataPath, destinationFolder, serviceAppData, budget);

            // Per-user Connected state of the other local profiles, excluding the current user's folder
            // already collected above.
            CollectUserProfilesConnectedContents(Path.Combine(userFolderPath, ProfilesFolderName), machineConnectedAppDataPath, budget);
        }
        /// <summary>
        /// Copies a UiPathConnected folder, always keeping its cached install state
        /// sanitized and writing a gaps/errors note when that
        /// file was missing or could not be collected.
        /// </summary>
        /// <param name="connectedSourcePath">The UiPathConnected path to copy.</param>
        /// <param name="collectorFolder">The destination collector subfolder to copy it into.</param>
        public bool CollectConnectedFolder(string connectedSourcePath, string collectorFolder)
        { return this.CollectConnectedFolder(connectedSourcePath, collectorFolder, connectedSourcePath /* the caller's own folder is the trusted root */); }

        public bool CollectConnectedFolder(string connectedSourcePath, string collectorFolder, string validationRoot)
        { return this.CollectConnectedFolder(connectedSourcePath, collectorFolder, validationRoot, new CopyBudget(16777216L, 134217728L, 200000)); }

        /// <summary>
        /// Order: path check, root resolution, inside-root check, the reserved bulk copy with one
        /// files.log per subfolder, then the two sanitized state files. Each refusal leaves the
        /// marker in the destination and copies nothing.
        /// </summary>
        public bool CollectConnectedFolder(string connectedSourcePath, string collectorFolder, string validationRoot, CopyBudget budget)
        {
            string reason;
            // The path-level check runs first. On refusal only source_not_collected.txt is written
            // and false is returned, which the profile scan reports as "refused".
            if (FileSystemHelpers.IsUnsafeToCollect(connectedSourcePath, validationRoot, out reason))
            {
                WriteUnsafeSourceMarker(collectorFolder, connectedSourcePath, reason);
                return false;
            }

            // Empty when the trusted root itself is missing - every copy below then no-ops on
            // !Directory.Exists anyway. Non-empty but unresolvable: refuse to descend.
            string resolvedRoot = FileSystemHelpers.TryResolveFinalPath(validationRoot);
            string resolvedSource = FileSystemHelpers.TryResolveFinalPath(connectedSourcePath);
            // A null resolved root is accepted only when the root folder does not exist, and then
            // every copy below finds nothing. A root that exists but cannot be resolved is
            // refused, because the inside-root check below could not be made.
            if (resolvedRoot == null && Directory.Exists(validationRoot))
            {
                WriteUnsafeSourceMarker(collectorFolder, connectedSourcePath,
                    "the trusted root " + validationRoot + " could not be resolved");
                return false;
            }
            // Compare real locations, not the given strings, so a source whose real location lies
            // outside the trusted root is refused even when its given path is under it. The check
            // runs only when both paths resolve.
            if (resolvedSource != null && resolvedRoot != null && !FileSystemHelpers.IsInsideResolved(resolvedSource, resolvedRoot))
            {
                WriteUnsafeSourceMarker(collectorFolder, connectedSourcePath,
                    "it really is " + resolvedSource + ", outside the trusted root " + resolvedRoot);
                return false;
            }

            // Reserve room for the sanitized output copies while the folders are copied, so the
            // collection's on-disk size stays within the same budget.
            long inFlight = budget.Reserve(SanitizedOutputReserve(connectedSourcePath, resolvedRoot));
            try
            {
                // The two state files are in ExcludedConnectedFiles, so the bulk copy skips them
                // and only the sanitized copies written below reach the collection.
                FileSystemHelpers.CopySpecificSubFolders(connectedSourcePath, collectorFolder, ConnectedSubFolders, ExcludedConnectedSubFolders, ExcludedConnectedFiles, resolvedRoot, budget);
                foreach (string subFolder in ConnectedSubFolders)
                {
                    FileSystemHelpers.CreateFilesLog(Path.Combine(collectorFolder, subFolder, FilesLogFileName), Path.Combine(connectedSourcePath, subFolder), budget, resolvedRoot);
                }
            }
            finally
            {
                budget.Release(inFlight);
            }

            // Same resolved root as the copy above: the state files are read from their fixed paths.
            CollectInstallState(connectedSourcePath, collectorFolder, resolvedRoot, budget);
            CollectInstallerConfig(connectedSourcePath, collectorFolder, resolvedRoot, budget);
            // True means the source was accepted, not that every file was copied. Failures of the
            // two state files are recorded in their own note files.
            return true;
        }

        /// <summary>
        /// Re-collects the Connected state of every local user profile under
        /// <paramref name="profilesCollectorFolder"/>\<profile>. The current user is left to the caller's
        /// own Machine/User folders. The profiles are enumerated through local registry metadata.
        /// </summary>
        internal void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, CopyBudget budget)
        { this.CollectUserProfilesConnectedContents(profilesCollectorFolder, collectedConnectedSourcePath, new WindowsUserProfileRegistry(), budget); }

        internal void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, IUserProfileRegistry registry)
        { this.CollectUserProfilesConnectedContents(profilesCollectorFolder, collectedConnectedSourcePath, registry, new CopyBudget(16777216L, 134217728L, 200000)); }

        internal void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, IUserProfileRegistry registry, CopyBudget budget)
        {
            List<UserProfileLocation> profiles;
            List<string> warnings = new List<string>();
            try
            {
                profiles = UserProfileLocator.ReadUserProfileLocations(registry, warnings);
            }
            catch (Exception exception)
            {
                // A failed enumeration must not abort the rest of the export. Record why nothing
                // was collected.
                WriteProfilesScanError(profilesCollectorFolder, exception);
                // When the profile list cannot be read, nothing is copied and the error note
                // records why.
                return;
            }

            this.CollectUserProfilesConnectedContents(profilesCollectorFolder, collectedConnectedSourcePath, profiles, warnings, budget);
        }

        /// <summary>
        /// Copies the Connected state of the given user profile roots - see
        /// <see cref="UserProfileLocator.FromProfileRoot"/> and the overload taking
        /// <see cref="UserProfileLocation"/>s.
        /// </summary>
        /// <param name="profilesCollectorFolder">The collector's Profiles folder for this machine.</param>
        /// <param name="collectedConnectedSourcePath">The UiPathConnected folder the caller already collected, excluded so it is not copied twice.</param>
        /// <param name="profileRoots">The profile root paths to try.</param>
        public void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, IEnumerable<string> profileRoots)
        { this.CollectUserProfilesConnectedContents(profilesCollectorFolder, collectedConnectedSourcePath, profileRoots.Select(UserProfileLocator.FromProfileRoot)); }

        /// <summary>Copies the Connected state of each user profile.</summary>
        /// <param name="profilesCollectorFolder">The collector's Profiles folder for this machine.</param>
        /// <param name="collectedConnectedSourcePath">The UiPathConnected folder the caller already collected, excluded so it is not copied twice.</param>
        /// <param name="profiles">The locations to try.</param>
        public void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, IEnumerable<UserProfileLocation> profiles)
        { this.CollectUserProfilesConnectedContents(profilesCollectorFolder, collectedConnectedSourcePath, profiles, null, new CopyBudget(16777216L, 134217728L, 200000)); }

        /// <summary>
        /// Copies the Connected state of each user profile location and records the outcome of
        /// every location in profiles.scan.log.
        /// </summary>
        public void CollectUserProfilesConnectedContents(string profilesCollectorFolder, string collectedConnectedSourcePath, IEnumerable<UserProfileLocation> profiles, IEnumerable<string> scanWarnings, CopyBudget budget)
        {
            StringBuilder scan = new StringBuilder();
            // Registry warnings lead the scan log. A null list is treated as empty.
            foreach (string warning in scanWarnings ?? Enumerable.Empty<string>())
            {
                scan.AppendLine(warning);
            }

            try
            {
                foreach (UserProfileLocation profile in profiles)
                {
                    string profileConnectedRoot = Path.Combine(profile.LocalAppDataPath, ConnectedFolderName);

                    // The caller already collected this folder; copying it again would only double the data.
                    if (string.Equals(profileConnectedRoot, collectedConnectedSourcePath, StringComparison.OrdinalIgnoreCase))
                    {
                        scan.AppendLine(string.Format("{0}: skipped, already collected as the current context - {1}", profile.Name, profileConnectedRoot));
                        continue;
                    }

                    // A location that exists, or one the unsafe-source marker must explain, is handed to
                    // CollectConnectedFolder, which names its own reason if it refuses it. Only a location
                    // that is simply absent is skipped here.
                    string reason;
                    // Only a location that passes the safety check and is simply absent is skipped
                    // here. An unsafe one goes on to CollectConnectedFolder, so its marker records
                    // the reason and the scan line reads "refused".
                    if (!FileSystemHelpers.IsUnsafeToCollect(profileConnectedRoot, profile.ValidationRoot, out reason) &&
                        !Directory.Exists(profileConnectedRoot))
                    {
                        scan.AppendLine(string.Format("{0}: skipped, no UiPathConnected folder at {1} (Local AppData {2})", profile.Name, profileConnectedRoot, profile.LocalAppDataOrigin));
                        continue;
                    }

                    string destination = Path.Combine(profilesCollectorFolder, profile.DestinationFolderName, ConnectedFolderName);
                    bool collected = CollectConnectedFolder(profileConnectedRoot, destination, profile.ValidationRoot, budget);
                    scan.AppendLine(collected
                        ? string.Format("{0}: collected from {1} (Local AppData {2})", profile.Name, profileConnectedRoot, profile.LocalAppDataOrigin)
                        : string.Format("{0}: refused {1}, see {2} (Local AppData {3})", profile.Name, profileConnectedRoot, UnsafeSourceFileName, profile.LocalAppDataOrigin));
                    // This identity line follows collected and refused entries only, not skipped
                    // ones.
                    scan.AppendLine(string.Format("    identity {0}, profile root {1}, Profiles\\{2}", profile.Identity, profile.ProfileRoot, profile.DestinationFolderName));
                }

                WriteProfilesScan(profilesCollectorFolder, scan.ToString());
            }
            catch (Exception exception)
            {
                // Keep whatever was recorded before the walk stopped, then record the failure.
                try { WriteProfilesScan(profilesCollectorFolder, scan.ToString()); }
                catch (Exception) { }
                WriteProfilesScanError(profilesCollectorFolder, exception);
            }
        }

        /// <summary>
        /// The room for the sanitized copies of the two state files CollectConnectedFolder is about to
        /// write: twice their real source size, capped per file. A null <paramref name="resolvedRoot"/>
        /// means the trusted root was missing - nothing is read then, and an absent source contributes 0.
        /// </summary>
        private static long SanitizedOutputReserve(string connectedSourcePath, string resolvedRoot)
        {
            // A null resolved root means the trusted root is missing, so no file is probed and
            // nothing is reserved.
            if (resolvedRoot == null)
            {
                return 0;
            }

            string[] inputs =
            {
                Path.Combine(connectedSourcePath, InstallerFolderName, CacheFolderName, InstallStateFileName),
                Path.Combine(connectedSourcePath, UpdaterFolderName, InstallerConfigFileName)
            };

            long reserve = 0;
            foreach (string input in inputs)
            {
                long size;
                DateTime lastWriteTime;
                if (FileSystemHelpers.TryDescribeVerified(input, resolvedRoot, out size, out lastWriteTime))
                {
                    // Each existing state file reserves twice its size, capped at 16777216 bytes
                    // (16 MiB) per file. A 3 MB state file and a 10 MB config reserve 6 MB plus 16
                    // MB, because the doubled 20 MB is capped. A file that TryDescribeVerified
                    // does not confirm adds nothing.
                    reserve += Math.Min(SanitizedGrowthFactor * size, 16777216L);
                }
            }

            return reserve;
        }

        /// <summary>
        /// True when a redacted copy of <paramref name="sanitized"/> fits the remaining allowance -
        /// and charges its actual size on success.
        /// </summary>
        private static bool TryChargeSanitizedOutput(CopyBudget budget, string sanitized, out string refusal)
        {
            refusal = null;
            // The charge is the UTF-8 byte count of the text, which is what File.WriteAllText
            // writes by default with no byte order mark, so the charge matches the file on disk. A
            // character such as "é" counts as 2 bytes.
            long outputSize = Encoding.UTF8.GetByteCount(sanitized);
            // Checked before anything is written. A refusal makes the caller throw, leaving an
            // error note instead of a partial file.
            if (outputSize > budget.AllowanceForNextFile)
            {
                refusal = string.Format("the collection budget has {0} bytes left, ", budget.AllowanceForNextFile) +
                    string.Format("and the redacted copy needs {0}", outputSize);
                return false;
            }

            budget.Consume(outputSize);
            return true;
        }
        /// <summary>
        /// Copies the installer configuration file (<c>installer.config.json</c>) from the
        /// UiPathConnected <c>Updater</c> folder into the collected <c>Updater</c> folder, with
        /// an explicit not-found note so its absence is distinguishable from a missing collection
        /// step. The file is rewritten through <see cref="InstallStateSanitizer"/> and read only
        /// through a real path inside <paramref name="resolvedRoot"/>.
        /// </summary>
        private void CollectInstallerConfig(string connectedSourcePath, string collectorFolder, string resolvedRoot, CopyBudget budget)
        {
            // Same sequence and rules as CollectInstallState, applied to the Updater folder's
            // config file with its own note names.
            string destinationFolder = Path.Combine(collectorFolder, UpdaterFolderName);
            string installerConfigSourceFile = Path.Combine(connectedSourcePath, UpdaterFolderName, InstallerConfigFileName);
            string installerConfigDestinationFile = Path.Combine(destinationFolder, InstallerConfigFileName);
            string installerConfigTemporaryFile = installerConfigDestinationFile + ".tmp";

            try
            {
                Directory.CreateDirectory(destinationFolder);

                // Drop the destination artifacts of any earlier run, so none of them can outlive
                // the collection attempt that wrote it.
                File.Delete(installerConfigDestinationFile);
                File.Delete(installerConfigTemporaryFile);
                File.Delete(Path.Combine(destinationFolder, InstallerConfigFileName + ".not_found.txt"));
                File.Delete(Path.Combine(destinationFolder, InstallerConfigFileName + ".collection_error.txt"));

                // Refusal happens before the existence probe and the read.
                string reason;
                if (FileSystemHelpers.IsUnsafeToCollect(installerConfigSourceFile, connectedSourcePath, out reason))
                {
                    throw new InvalidOperationException(reason);
                }

                if (!File.Exists(installerConfigSourceFile))
                {
                    File.WriteAllText(
                        Path.Combine(destinationFolder, InstallerConfigFileName + ".not_found.txt"),
                        string.Format("Installer configuration file does not exist: {0}\nGenerated on: {1}", installerConfigSourceFile, DateTime.Now));
                    return;
                }

                // Same resolution as the Connected folder copied above, so the file is read where it
                // really lives and refused if that place is outside the trusted root.
                if (resolvedRoot == null)
                {
                    throw new InvalidOperationException("The real location of " + connectedSourcePath + " could not be resolved.");
                }

                string installerConfigContents;
                string readRefusal;
                if (!FileSystemHelpers.TryReadFileVerified(installerConfigSourceFile, resolvedRoot, 4194304L, out installerConfigContents, out readRefusal))
                {
                    throw new InvalidOperationException(readRefusal);
                }

                string installerConfigOutput = InstallStateSanitizer.Sanitize(installerConfigContents);
                string budgetRefusal;
                if (!TryChargeSanitizedOutput(budget, installerConfigOutput, out budgetRefusal))
                {
                    throw new InvalidOperationException(budgetRefusal);
                }

                // Temp file then move, as in CollectInstallState, so a half-written config never
                // sits under the final name.
                File.WriteAllText(installerConfigTemporaryFile, installerConfigOutput);
                File.Move(installerConfigTemporaryFile, installerConfigDestinationFile);
            }
            catch (Exception exception)
            {
                // Leave only the error note after a failure. If even the folder could not be
                // created, the note is dropped silently.
                TryDeleteFile(installerConfigTemporaryFile);
                TryDeleteFile(installerConfigDestinationFile);
                try
                {
                    File.WriteAllText(
                        Path.Combine(destinationFolder, InstallerConfigFileName + ".collection_error.txt"),
                        "Failed to collect the installer configuration file: " + installerConfigSourceFile +
                        string.Format("\nError: {0}: {1}\nGenerated on: {2}", exception.GetType().Name, exception.Message, DateTime.Now));
                }
                catch (Exception) {}
            }
        }

        /// <summary>
        /// Copies the install state file (<c>platformInstallState.cache.json</c>) from the
        /// UiPathConnected cache folder into the collected <c>Installer\Cache</c> folder.
        /// <paramref name="resolvedRoot"/> is the Connected folder's real location, resolved once
        /// by CollectConnectedFolder: the source is read only through a real path still
        /// inside that location. The collected copy is rewritten through
        /// <see cref="InstallStateSanitizer"/> before it lands on disk.
        /// </summary>
        private void CollectInstallState(string connectedSourcePath, string collectorFolder, string resolvedRoot, CopyBudget budget)
        {
            string destinationFolder = Path.Combine(collectorFolder, InstallerFolderName, CacheFolderName);
            string installStateSourceFile = Path.Combine(connectedSourcePath, InstallerFolderName, CacheFolderName, InstallStateFileName);
            string installStateDestinationFile = Path.Combine(destinationFolder, InstallStateFileName);
            string installStateTemporaryFile = installStateDestinationFile + ".tmp";

            try
            {
                Directory.CreateDirectory(destinationFolder);

                // Drop the destination artifacts of any earlier run, so none of them can outlive
                // the collection attempt that wrote it.
                File.Delete(installStateDestinationFile);
                File.Delete(installStateTemporaryFile);
                File.Delete(Path.Combine(destinationFolder, InstallStateMissingFileName));
                File.Delete(Path.Combine(destinationFolder, InstallStateErrorFileName));

                // Refusal happens before the existence probe and the read.
                string reason;
                // The path check uses the unresolved Connected folder as root and runs before
                // File.Exists, so an unsafe path is never probed.
                if (FileSystemHelpers.IsUnsafeToCollect(installStateSourceFile, connectedSourcePath, out reason))
                {
                    throw new InvalidOperationException(reason);
                }

                // A missing file gives a not-found note, not an error. This also covers a missing
                // trusted root, because the null-root check comes after this one.
                if (!File.Exists(installStateSourceFile))
                {
                    File.WriteAllText(
                        Path.Combine(destinationFolder, InstallStateMissingFileName),
                        string.Format("Install state file does not exist: {0}\nGenerated on: {1}", installStateSourceFile, DateTime.Now));
                    return;
                }

                // The same resolution as the Connected folder copied above, so the cached state is
                // read where it really lives - and refused if that place is outside the trusted root.
                if (resolvedRoot == null)
                {
                    throw new InvalidOperationException("The real location of " + connectedSourcePath + " could not be resolved.");
                }

                string installStateContents;
                string readRefusal;
                // The file is read only through TryReadFileVerified against the resolved root. Any
                // refusal is thrown and becomes the error note in the catch below.
                if (!FileSystemHelpers.TryReadFileVerified(installStateSourceFile, resolvedRoot, 4194304L, out installStateContents, out readRefusal))
                {
                    throw new InvalidOperationException(readRefusal);
                }

                // Only the sanitized text is charged and written. The raw contents never reach the
                // collection.
                string sanitizedContents = InstallStateSanitizer.Sanitize(installStateContents);
                string budgetRefusal;
                if (!TryChargeSanitizedOutput(budget, sanitizedContents, out budgetRefusal))
                {
                    throw new InvalidOperationException(budgetRefusal);
                }

                // Write to .tmp and then move, so the destination name only ever holds a complete
                // sanitized file. The move cannot collide because the destination was deleted
                // above.
                File.WriteAllText(installStateTemporaryFile, sanitizedContents);
                File.Move(installStateTemporaryFile, installStateDestinationFile);
            }
            catch (Exception exception)
            {
                // On any failure remove both the temp file and the final file, so the folder holds
                // exactly one of: the sanitized copy, the not-found note or the error note.
                TryDeleteFile(installStateTemporaryFile);
                TryDeleteFile(installStateDestinationFile);
                WriteInstallStateCollectionError(destinationFolder, installStateSourceFile, exception);
            }
        }

        /// <summary>
        /// Written into the destination even though nothing else is copied there, so the gap is
        /// explained where the data would have been.
        /// </summary>
        private static void WriteUnsafeSourceMarker(string collectorFolder, string connectedSourcePath, string reason)
        {
            try
            {
                Directory.CreateDirectory(collectorFolder);
                File.WriteAllText(
                    Path.Combine(collectorFolder, UnsafeSourceFileName),
                    string.Format("Nothing was collected from {0}\nReason: {1}\nGenerated on: {2}", connectedSourcePath, reason, DateTime.Now));
            }
            catch (Exception) { }
        }

        private static void WriteInstallStateCollectionError(string cacheCollectorFolder, string installStateSourceFile, Exception error)
        {
            try
            {
                Directory.CreateDirectory(cacheCollectorFolder);
                File.WriteAllText(
                    Path.Combine(cacheCollectorFolder, InstallStateErrorFileName),
                    "Failed to collect the install state file: " + installStateSourceFile +
                    string.Format("\nError: {0}: {1}\nGenerated on: {2}", error.GetType().Name, error.Message, DateTime.Now));
            }
            catch (Exception) { }
        }

        private static void TryDeleteFile(string path)
        {
            try
            {
                File.Delete(path);
            }
            catch (Exception) { }
        }

        private static void WriteProfilesScan(string profilesCollectorFolder, string scan)
        {
            try
            {
                Directory.CreateDirectory(profilesCollectorFolder);
                File.WriteAllText(
                    Path.Combine(profilesCollectorFolder, ProfilesScanFileName),
                    string.Format("Local profile scan - Generated on {0}\n", DateTime.Now) +
                    "=".PadRight(80, '=') + "\n" +
                    (string.IsNullOrEmpty(scan) ? "No local profiles were reported by the registry.\n" : scan));
            }
            catch (Exception) { }
        }

        private static void WriteProfilesScanError(string profilesCollectorFolder, Exception error)
        {
            try
            {
                Directory.CreateDirectory(profilesCollectorFolder);
                File.WriteAllText(
                    Path.Combine(profilesCollectorFolder, ProfilesScanErrorFileName),
                    "Failed to scan the local profiles listed under HKLM\\SOFTWARE\\Microsoft\\Windows NT\\CurrentVersion\\ProfileList" +
                    string.Format("\nError: {0}: {1}\nGenerated on: {2}", error.GetType().Name, error.Message, DateTime.Now));
            }
            catch (Exception) { }
        }

        private void CollectWindowsTempLogs(string machineLogsCollectorFolder, string tempSubfolderName)
        {
            // Get the Windows or System32 directory
            string tempFolder = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), tempSubfolderName);
            string destTempFolder = Path.Combine(machineLogsCollectorFolder, tempSubfolderName);
            // Created even when the source folder is absent, so an empty folder shows a source
            // that had nothing.
            Directory.CreateDirectory(destTempFolder);

            if (Directory.Exists(tempFolder))
            {
                foreach (string logFile in MachineLogFiles)
                {
                    CollectLogFilesWithRotation(tempFolder, destTempFolder, logFile);
                }
            }
        }

        /// <summary>
        /// Collects log files with rotation support, preserving the directory structure
        /// </summary>
        /// <param name="sourceDirectory">Source directory to search for log files</param>
        /// <param name="destDirectory">Destination directory to copy files to</param>
        /// <param name="baseLogFileName">Base log file name (e.g., "UiPath.Connected.Updater.App.log")</param>
        private void CollectLogFilesWithRotation(string sourceDirectory, string destDirectory, string baseLogFileName)
        {
            // A missing source folder returns without any note, unlike the MSI and state
            // collectors.
            if (!Directory.Exists(sourceDirectory))
                return;

            try
            {
                // First, get the base log file if it exists
                string baseLogFile = Path.Combine(sourceDirectory, baseLogFileName);
                if (File.Exists(baseLogFile))
                {
                    try
                    {
                        string destFile = Path.Combine(destDirectory, baseLogFileName);
                        // Overwrite, so collecting again into the same folder replaces earlier
                        // copies. A failure on one file does not stop the others.
                        File.Copy(baseLogFile, destFile, true);
                    }
                    catch (Exception)
                    {}
                }

                // Then get dated log files (base file name without extension + .YYYY-MM-DD + extension)
                string fileNameWithoutExtension = Path.GetFileNameWithoutExtension(baseLogFileName);
                string fileExtension = Path.GetExtension(baseLogFileName).TrimStart('.');
                // For "Robot.log" the wildcard is "Robot.*.log". It also matches names such as
                // "Robot.old.log", which the date check rejects.
                string datedFilePattern = fileNameWithoutExtension + ".*." + fileExtension;

                foreach (string file in Directory.EnumerateFiles(sourceDirectory, datedFilePattern, SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        string fileName = Path.GetFileName(file);

                        // Verify it's a valid dated log file
                        if (IsValidDatedLogFile(fileName, fileNameWithoutExtension, fileExtension))
                        {
                            string destFile = Path.Combine(destDirectory, fileName);
                            File.Copy(file, destFile, true);
                        }
                    }
                    catch (Exception)
                    {}
                }
            }
            catch (Exception)
            { }
        }

        /// <summary>
        /// Validates if a file name matches the pattern: baseFileName.YYYY-MM-DD.extension
        /// </summary>
        /// <param name="fileName">The file name to validate</param>
        /// <param name="baseFileName">Base file name without extension</param>
        /// <param name="extension">File extension (without the dot)</param>
        /// <returns>True if the file name matches expected pattern</returns>
        private bool IsValidDatedLogFile(string fileName, string baseFileName, string extension)
        {
            try
            {
                // Remove extension for validation
                string nameWithoutExtension = Path.GetFileNameWithoutExtension(fileName);

                // Check if it starts with base filename
                if (!nameWithoutExtension.StartsWith(baseFileName + ".", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Extract date part (should be YYYY-MM-DD format)
                string datePart = nameWithoutExtension.Substring(baseFileName.Length + 1);

                // Validate date format (YYYY-MM-DD)
                DateTime parsedDate;
                // Exact yyyy-MM-dd in the invariant culture, so only names shaped like
                // "Robot.yyyy-MM-dd.log" pass, whatever the machine's culture.
                return DateTime.TryParseExact(datePart, "yyyy-MM-dd", System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out parsedDate);
            }
            catch
            {
                return false;
            }
        }
    }
}
