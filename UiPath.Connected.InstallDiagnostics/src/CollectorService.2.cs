/*
 * Gathers installation diagnostics into two caller-supplied folders, one for per-user data and one
 * for machine-wide data. CreateInstallationFiles writes text snapshots of running processes,
 * Windows services and the install-folder trees, then copies selected application-data subfolders.
 * The other public methods each collect one family of logs, such as dated log rotations from
 * profile and temp folders, or MSI logs tied to a single installation. The public methods share no
 * mutable state and can run in any order. Most failures are swallowed or written to small
 * explanation files inside the destination, so a partial collection still produces output.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Management;

namespace UiPath.Connected.InstallDiagnostics
{
    public class CollectorService
    {
        /// <summary>
        /// Folder name looked up under two roots: the per-user Programs folder in local application
        /// data, and Program Files. CreateInstallationFiles lists both trees.
        /// </summary>
        const string PlatformInstallFolderName = "UiPathPlatform";
        /// <summary>
        /// Base log names searched in each Windows temp folder by CollectWindowsTempLogs. Each name
        /// also pulls in its dated rotations. The user-temp list in CollectUserTempLogs differs
        /// only in its first entry.
        /// </summary>
        private static readonly string[] MachineLogFiles = new[]
        {
            "UiPath.Connected.Updater.Service.log",
            "UiPath.Connected.Updater.App.log",
            "UiPath.Connected.Installer.Cli.log",
            "UiPath.Connected.Installer.Ui.log",
            "UiPath.Connected.Updater.OfflineStub.log"
        };

        /// <summary>
        /// Creates installation-related files (process logs, file logs) in user and machine folders.
        /// </summary>
        public void CreateInstallationFiles(string userFolderPath, string machineFolderPath)
        {
            // Installation folder in user collector
            var userInstallationFolder = Path.Combine(userFolderPath, "Installation");
            
            // Create user-specific processes log
            CreateProcessesLog(Path.Combine(userInstallationFolder, "processes.log"));
            
            // Get platform install path using special folder and collect files
            var platformInstallPaths = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", PlatformInstallFolderName);
            // The per-user install tree is listed, not copied. The listing records names, sizes
            // and modification times only.
            CreateFilesLog(Path.Combine(userInstallationFolder, "files.log"), platformInstallPaths);

            // Installation folder in machine collector
            var machineInstallationFolder = Path.Combine(machineFolderPath, "Installation");
            
            // Create machine-specific processes log
            CreateProcessesLog(Path.Combine(machineInstallationFolder, "processes.log"));
            
            // Create services log for machine-level services
            CreateServicesLog(Path.Combine(machineInstallationFolder, "services.log"));
            
            // Get platform install path using special folder and collect files
            var machinePlatformInstallPaths = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles), PlatformInstallFolderName);
            // The machine-wide install tree under Program Files gets the same listing format on
            // the machine side.
            CreateFilesLog(Path.Combine(machineInstallationFolder, "files.log"), machinePlatformInstallPaths);
            // Runs after the four logs above. It copies the Installer and Updater subfolders from
            // both the local and the common application-data trees into the matching user and
            // machine collector folders.
            CopyUiPathConnectedContents(userFolderPath, machineFolderPath);
        }

        /// <summary>
        /// The flag chooses the source root: the user profile when true, or the common
        /// application-data folder when false. The relative path is recreated under
        /// collectorFolder, so both variants land in the same place.
        /// </summary>
        public void CollectRobotLogs(string collectorFolder, bool collectFromUserProfile)
        {
            // Collect UiPath log files from user profile
            var robotLogsPath = Path.Combine(
                Environment.GetFolderPath(collectFromUserProfile ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.CommonApplicationData),
                "UiPath",
                "Logs",
                "internal");

            var robotLogsCollectorFolder = Path.Combine(collectorFolder, "UiPath", "Logs", "internal");
            // The destination is created here because CollectLogFilesWithRotation never creates
            // it. The helper returns early when the source folder is missing, which leaves this
            // folder empty.
            Directory.CreateDirectory(robotLogsCollectorFolder);
            // Copies Robot.log plus any Robot.<yyyy-MM-dd>.log siblings, from the top level of the
            // source only.
            CollectLogFilesWithRotation(robotLogsPath, robotLogsCollectorFolder, "Robot.log");
        }

        public void CollectUpgradeServiceLogs(string collectorFolder, bool collectFromUserProfile)
        {
            // Despite the variable name, these are the only subfolders copied, because
            // CopySpecificSubFolders takes this array as its subfolder list. The empty array
            // passed as its last argument means nothing inside them is excluded. The machine-name
            // entry picks up a folder named after this computer.
            var exclusions = new string[] { "Logs", "UpdateLogs", Environment.MachineName };
            // Collect updateservice logs
            var userProfileUpdateServicePath = Path.Combine(
                Environment.GetFolderPath(collectFromUserProfile ? Environment.SpecialFolder.UserProfile : Environment.SpecialFolder.CommonApplicationData),
                "UiPath",
                "UpdateService");

            // Mirrors the source layout, so user-profile and common-data runs write to the same
            // relative path under collectorFolder.
            var updateServiceCollectorFolder = Path.Combine(Path.Combine(collectorFolder, "UiPath"), "UpdateService");
            // Copy only the specified sub folders
            FileSystemHelpers.CopySpecificSubFolders(userProfileUpdateServicePath, updateServiceCollectorFolder, exclusions, Array.Empty<string>());
        }

        /// <summary>
        /// Selection runs in stages. First it keeps MSI logs from the last three days. Next it
        /// keeps those that contain a fixed upgrade-code GUID. It then extracts an installation id
        /// from the newest of those, and finally copies every recent log that mentions that id.
        /// Each stage that comes up empty writes a marker file naming the reason and stops.
        /// </summary>
        public void CollectMsiLogs(string collectorFolder, string sourceDirectory)
        {
            // The outer try turns any unexpected exception into collection_error.txt, and the
            // catch below swallows its own failures, so this method never throws. That file name
            // is also used when the source directory is missing.
            try
            {
                // Create MsiLogs subfolder in user collector
                var msiLogsCollectorFolder = Path.Combine(collectorFolder, "MsiLogs");
                // Created first so that every exit path, including the early returns below, has a
                // place to write its explanation file.
                Directory.CreateDirectory(msiLogsCollectorFolder);

                // Check if sourceDirectory exists
                if (string.IsNullOrEmpty(sourceDirectory) || !Directory.Exists(sourceDirectory))
                {
                    // Create a text file to explain why no logs were copied
                    var noAccessFile = Path.Combine(msiLogsCollectorFolder, "collection_error.txt");
                    // string.IsNullOrEmpty also covers null; in that case the message shows an
                    // empty path.
                    File.WriteAllText(noAccessFile, $"Could not access source directory: {sourceDirectory}\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Calculate the date 3 days ago
                var now = DateTime.Now;
                // The cut-off is relative to the current local time, not to midnight. Run at
                // 10:00, a file last written three days earlier at 09:59 is dropped, while one
                // written at 10:00 is kept.
                var threeDaysAgo = now.AddDays(-3);

                // Find all MSI*.log files modified in the last 3 days
                var msiLogFiles = Directory.GetFiles(sourceDirectory, "MSI*.log")
                    .Where(file => File.GetLastWriteTime(file) >= threeDaysAgo)
                    .ToList();

                // Nothing recent matched the MSI*.log name pattern, so the marker file records the
                // searched folder.
                if (!msiLogFiles.Any())
                {
                    // Create a text file to explain why no logs were copied
                    var noLogsFile = Path.Combine(msiLogsCollectorFolder, "no_msi_logs_found.txt");
                    File.WriteAllText(noLogsFile, $"No MSI*.log files found in {sourceDirectory} from the last 3 days.\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Filter files by content pattern {BF77B981-530C-4984-87AC-FBFDBBA4F8AB} (case-insensitive)
                var upgradeCodePattern = "{BF77B981-530C-4984-87AC-FBFDBBA4F8AB}";
                // The first pass keeps only logs whose full text contains the GUID anywhere,
                // compared ignoring case. A file that cannot be read, for example because it is
                // locked, is skipped rather than ending the run.
                var matchingFiles = new List<FileInfo>();

                foreach (var file in msiLogFiles)
                {
                    try
                    {
                        var content = File.ReadAllText(file);
                        if (content.IndexOf(upgradeCodePattern, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            matchingFiles.Add(new FileInfo(file));
                        }
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be read
                        continue;
                    }
                }

                // Recent logs exist but none mention the GUID. The marker file records how many
                // were searched.
                if (!matchingFiles.Any())
                {
                    // Create a text file to explain why no matching logs were copied
                    var noMatchingFile = Path.Combine(msiLogsCollectorFolder, "no_matching_msi_logs.txt");
                    File.WriteAllText(noMatchingFile, $"No MSI log files found containing the UpgradeCode pattern.\nSearched {msiLogFiles.Count} files.\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Find the most recent matching file
                var latestFile = matchingFiles.OrderByDescending(f => f.LastWriteTime).First();
                // The newest matching file is chosen by LastWriteTime. Its text is read again,
                // because the first pass kept no contents, and is handed to
                // MsiLogParser.ExtractInstallationId.
                var latestContent = File.ReadAllText(latestFile.FullName);

                // Extract installation ID from the most recent file
                var installationId = MsiLogParser.ExtractInstallationId(latestContent);

                // A null or empty id ends collection, with a marker naming the file that was
                // parsed.
                if (string.IsNullOrEmpty(installationId))
                {
                    // Create a text file to explain why INSTALLATION_ID was not found
                    var noIdFile = Path.Combine(msiLogsCollectorFolder, "no_installation_id_found.txt");
                    File.WriteAllText(noIdFile, $"Could not find INSTALLATION_ID in the latest MSI log file: {latestFile.FullName}\nGenerated on: {DateTime.Now}");
                    return;
                }

                // Search all recent MSI log files for the installation ID (case-insensitive)
                var filesWithId = new List<string>();
                
                // The second pass scans all recent logs, not only those containing the GUID. This
                // gathers related logs that mention the installation id without the upgrade code.
                // Each file is read again, and read failures skip it.
                foreach (var file in msiLogFiles)
                {
                    try
                    {
                        var content = File.ReadAllText(file);
                        if (content.IndexOf(installationId, StringComparison.OrdinalIgnoreCase) >= 0)
                        {
                            filesWithId.Add(file);
                        }
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be read
                        continue;
                    }
                }

                // Copy the files containing the installation ID to the collector folder
                foreach (var sourceFile in filesWithId)
                {
                    // Copies go flat into MsiLogs and overwrite by file name. The summary below
                    // counts filesWithId, which are the files selected for copying, whatever the
                    // outcome of this step.
                    try
                    {
                        var fileName = Path.GetFileName(sourceFile);
                        var destFile = Path.Combine(msiLogsCollectorFolder, fileName);
                        File.Copy(sourceFile, destFile, true);
                    }
                    catch (Exception)
                    {
                        // Skip files that can't be copied
                        continue;
                    }
                }

                // Create a summary file
                var summaryLines = new List<string>
                {
                    $"MSI Logs Collection Summary",
                    $"Generated on: {DateTime.Now}",
                    $"Source directory: {sourceDirectory}",
                    $"Search criteria: MSI*.log files from last 3 days",
                    $"UpgradeCode filter: {upgradeCodePattern} (case-insensitive)",
                    $"Latest file used for INSTALLATION_ID: {latestFile.Name} ({latestFile.LastWriteTime})",
                    $"INSTALLATION_ID: {installationId} (case-insensitive search)",
                    $"Total files found with UpgradeCode: {matchingFiles.Count}",
                    $"Total files copied: {filesWithId.Count}",
                    $"Files copied:",
                    string.Join("\n", filesWithId.Select(f => $"- {Path.GetFileName(f)}"))
                };

                // Lines are joined with "\n" only. The last list element is itself a "\n"-joined
                // list, so the copied names appear one per line after "Files copied:".
                var summaryFile = Path.Combine(msiLogsCollectorFolder, "msi_logs_summary.txt");
                File.WriteAllText(summaryFile, string.Join("\n", summaryLines));
            }
            catch (Exception ex)
            {
                // Create a text file to explain the error
                try
                {
                    // The folder path is rebuilt because the variable from the try block is out of
                    // scope here, and the failure may have happened before the folder was created.
                    var msiLogsCollectorFolder = Path.Combine(collectorFolder, "MsiLogs");
                    Directory.CreateDirectory(msiLogsCollectorFolder);
                    var errorFile = Path.Combine(msiLogsCollectorFolder, "collection_error.txt");
                    File.WriteAllText(errorFile, $"Error collecting MSI logs: {ex.Message}\nGenerated on: {DateTime.Now}");
                }
                catch
                {
                    // If we can't even create the error file, just ignore
                }
            }
        }

        /// <summary>
        /// Windows Temp and SystemTemp each get their own subfolder under Logs, so identical log
        /// names from the two sources do not overwrite each other.
        /// </summary>
        public void CollectMachineTempLogs(string machineCollectorFolder)
        {
            // Create Logs subfolder in machine collector for all temp log files
            var machineLogsCollectorFolder = Path.Combine(machineCollectorFolder, "Logs");
            // Created up front. CollectWindowsTempLogs creates each subfolder too, even when its
            // source is missing.
            Directory.CreateDirectory(machineLogsCollectorFolder);

            // Collect Windows Temp logs
            CollectWindowsTempLogs(machineLogsCollectorFolder, "Temp");

            // Collect SystemTemp logs
            CollectWindowsTempLogs(machineLogsCollectorFolder, "SystemTemp");
        }

        /// <summary>
        /// Reads the TEMP variable of the current process. Unlike the machine side, files land
        /// directly in Logs with no subfolder.
        /// </summary>
        public void CollectUserTempLogs(string userCollectorFolder)
        {
            // Collect User Temp logs
            var userTempFolder = Environment.GetEnvironmentVariable("TEMP");

            // Create Logs subfolder in user collector and collect log files from user's temp
            var userLogsCollectorFolder = Path.Combine(userCollectorFolder, "Logs");
            Directory.CreateDirectory(userLogsCollectorFolder);
             // Same as MachineLogFiles, except that the first entry is a user-host log instead of
             // the service log.
             var userLogFiles = new[]
            {
                "UiPath.Connected.Updater.UserHost.log",
                "UiPath.Connected.Updater.App.log",
                "UiPath.Connected.Installer.Cli.log",
                "UiPath.Connected.Installer.Ui.log",
                "UiPath.Connected.Updater.OfflineStub.log"
            };

            foreach (var logFile in userLogFiles)
            {
                // When TEMP is unset, userTempFolder is null. Directory.Exists(null) returns
                // false, so the helper returns without copying.
                CollectLogFilesWithRotation(userTempFolder, userLogsCollectorFolder, logFile);
            }
        }

        /// <summary>
        /// Writes one fixed-width row per running process: PID, parent PID, name, working-set size
        /// and start time, sorted by name. Parent ids come from WMI, because Process does not
        /// expose them. Any failure to create or write the file is swallowed.
        /// </summary>
        private void CreateProcessesLog(string logFilePath)
        {
            /// <summary>
            /// Gets parent-child process relationships using WMI.
            /// </summary>
            /// <returns>Dictionary mapping PID to PPID.</returns>
            Dictionary<int, int> GetParentPids()
            {
                var parentPidDict = new Dictionary<int, int>();
                try
                {
                    // Queries every process's own id and parent id. Index assignment is used, so a
                    // repeated PID keeps its last row instead of throwing as Add would.
                    using (var searcher = new ManagementObjectSearcher("SELECT ProcessId, ParentProcessId FROM Win32_Process"))
                    {
                        var results = searcher.Get();
                        foreach (ManagementBaseObject mo in results)
                        {
                            var pid = Convert.ToInt32(mo["ProcessId"]);
                            var ppid = Convert.ToInt32(mo["ParentProcessId"]);
                            parentPidDict[pid] = ppid;
                        }
                    }
                }
                catch (Exception)
                {
                    // If WMI fails, continue without parent information
                }
                // Returns an empty dictionary on any WMI failure, so every row then shows N/A in
                // the PPID column.
                return parentPidDict;
            }

            try
            {
                // The process snapshot is taken before the WMI query. A process that exits in
                // between has no WMI row and gets N/A.
                var processes = Process.GetProcesses();
                var parentPids = GetParentPids();

                // The StreamWriter replaces any existing file at this path.
                using (var writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Running Processes - Generated on {0}", DateTime.Now);
                    writer.WriteLine("=".PadRight(89, '='));
                    // Columns are left-aligned at widths 8, 8, 30 and 15, and the start time is
                    // last; data rows reuse this exact format string.
                    writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}", "PID", "PPID", "Process Name", "Memory (MB)", "Start Time");
                    writer.WriteLine("-".PadRight(89, '-'));

                    // OrderBy is stable, so processes with the same name keep the order
                    // GetProcesses returned.
                    foreach (var process in processes.OrderBy(p => p.ProcessName))
                    {
                        string ppid;
                        if (parentPids.TryGetValue(process.Id, out int parentPid))
                        {
                            ppid = parentPid.ToString();
                        }
                        else
                        {
                            ppid = "N/A";
                        }

                        try
                        {
                            // Integer division truncates. 157,286,400 bytes / 1024 / 1024 gives
                            // 150, and anything under 1 MiB shows as 0.
                            var memoryMB = process.WorkingSet64 / 1024 / 1024;
                            var startTime = "N/A";
                            try
                            {
                                // StartTime throws for processes the caller cannot open. The inner
                                // catch keeps "N/A" so the row still shows memory.
                                startTime = process.StartTime.ToString("yyyy-MM-dd HH:mm:ss");
                            }
                            catch
                            {
                                // StartTime might not be accessible for system processes
                            }

                            // The name is cut to 29 characters, so the 30-wide column always
                            // leaves a space before the memory column.
                            writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}",
                                process.Id,
                                ppid,
                                process.ProcessName.Length > 29 ? process.ProcessName.Substring(0, 29) : process.ProcessName,
                                memoryMB,
                                startTime
                            );
                        }
                        catch (Exception ex)
                        {
                            // Handle cases where we can't access process info
                            writer.WriteLine("{0,-8} {1,-8} {2,-30} {3,-15} {4}",
                                process.Id,
                                ppid,
                                process.ProcessName.Length > 29 ? process.ProcessName.Substring(0, 29) : process.ProcessName,
                                "Access Denied",
                                "Error: " + ex.Message
                            );
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If we can't even create the log file, just ignore
            }
        }

        /// <summary>
        /// Writes a header and then the recursive tree from
        /// FileSystemHelpers.WriteDirectoryContents. A missing directory is recorded inside the
        /// file rather than raised. Any exception, including failure to open the log file, is
        /// swallowed.
        /// </summary>
        private void CreateFilesLog(string logFilePath, string targetDirectory)
        {
            try
            {
                using (var writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Directory Contents - Generated on {0}", DateTime.Now);
                    writer.WriteLine("Target Directory: {0}", targetDirectory);
                    writer.WriteLine("=".PadRight(80, '='));
                    
                    if (Directory.Exists(targetDirectory))
                    {
                        FileSystemHelpers.WriteDirectoryContents(writer, targetDirectory, 0);
                    }
                    else
                    {
                        writer.WriteLine("Directory does not exist: {0}", targetDirectory);
                    }
                }
            }
            catch (Exception ex)
            {
                // If we can't even create the log file, just ignore
            }
        }

        /// <summary>
        /// Lists every Windows service as name, status, start type and display name. It tries
        /// PowerShell first. On a non-zero exit it falls back to ServiceController, which cannot
        /// supply the start type.
        /// </summary>
        private void CreateServicesLog(string logFilePath)
        {
            try
            {
                // Get all Windows services using PowerShell
                using (var writer = new StreamWriter(logFilePath))
                {
                    writer.WriteLine("Windows Services - Generated on {0}", DateTime.Now);
                    writer.WriteLine("=".PadRight(80, '='));
                    writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}", "Service Name", "Status", "Start Type", "Display Name");
                    writer.WriteLine("-".PadRight(80, '-'));

                    // Try to use PowerShell to get service info - simpler approach
                    var startInfo = new ProcessStartInfo
                    {
                        FileName = "powershell.exe",
                        Arguments = "-Command \"Get-Service | Sort-Object Name | ForEach-Object { Write-Output ($_.Name + '|' + $_.Status + '|' + $_.StartType + '|' + $_.DisplayName) }\"",
                        UseShellExecute = false,
                        RedirectStandardOutput = true,
                        CreateNoWindow = true
                    };

                    // All standard output is read before WaitForExit. A child blocked on a full
                    // output pipe would otherwise never exit, and both processes would hang.
                    using (var process = Process.Start(startInfo))
                    {
                        var output = process.StandardOutput.ReadToEnd();
                        process.WaitForExit();

                        // A zero exit with no output leaves only the header in the file.
                        if (process.ExitCode == 0)
                        {
                            // Splitting on both CR and LF with RemoveEmptyEntries keeps CRLF line
                            // endings from producing blank rows.
                            var lines = output.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries);
                            foreach (var line in lines)
                            {
                                var parts = line.Split('|');
                                // Lines with fewer than four bar-separated fields, such as stray
                                // messages, are skipped.
                                if (parts.Length >= 4)
                                {
                                    // The name is cut to 39 characters so the 40-wide column keeps
                                    // a separating space.
                                    var serviceName = parts[0].Length > 39 ? parts[0].Substring(0, 39) : parts[0];
                                    var status = parts[1];
                                    var startType = parts[2];
                                    var displayName = parts[3];

                                    writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}", 
                                        serviceName, status, startType, displayName);
                                }
                            }
                        }
                        else
                        {
                            // Fallback: try using System.ServiceProcess
                            writer.WriteLine("Failed to retrieve services information via PowerShell");
                            
                            try
                            {
                                // The fallback sorts services by name, and the start type is
                                // always written as "Unknown".
                                var services = System.ServiceProcess.ServiceController.GetServices()
                                    .OrderBy(s => s.ServiceName);

                                foreach (var service in services)
                                {
                                    try
                                    {
                                        var serviceName = service.ServiceName.Length > 39 ? 
                                            service.ServiceName.Substring(0, 39) : service.ServiceName;
                                        var status = service.Status.ToString();
                                        var startType = "Unknown"; // ServiceController doesn't easily give us start type
                                        var displayName = service.DisplayName ?? "N/A";

                                        writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}", 
                                            serviceName, status, startType, displayName);
                                    }
                                    catch (Exception ex)
                                    {
                                        // Handle cases where we can't access service info
                                        writer.WriteLine("{0,-40} {1,-15} {2,-15} {3}", 
                                            service.ServiceName, "Error", "Unknown", ex.Message);
                                    }
                                }
                            }
                            catch (Exception ex2)
                            {
                                // A failure of the fallback is recorded in the file, under the
                                // PowerShell failure line written above.
                                writer.WriteLine("Failed to retrieve services: {0}", ex2.Message);
                            }
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // If we can't even create the log file, just ignore
            }
        }

        /// <summary>
        /// Inside each copied Installer or Updater folder, any Downloads or Temp subfolder is
        /// replaced by an empty folder holding a files.log listing of its contents. A missing
        /// source or subfolder leaves a not-found text file instead.
        /// </summary>
        private void CopyUiPathConnectedContents(string userFolderPath, string machineFolderPath)
        {
            // Subfolders from UiPathConnected to copy
            var subfolders = new[] { "Installer", "Updater"};
            
            // Subfolder of subfolders to exclude
            var excludedSubfolders = new[] { "Downloads", "Temp" };
            
            // Handle user UiPathConnected folder
            var userUiPathPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "UiPathConnected");
            // The user copy goes under the user collector folder.
            var userCollectorPath = Path.Combine(userFolderPath, "UiPathConnected");
            
            // Copy specific sub folders with exclusions
            FileSystemHelpers.CopySpecificSubFolders(userUiPathPath, userCollectorPath, subfolders, excludedSubfolders);
            
            // Handle machine UiPathConnected folder
            var machineUiPathPath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "UiPathConnected");
            // The machine copy comes from the common application-data folder and goes under the
            // machine collector folder.
            var machineCollectorPath = Path.Combine(machineFolderPath, "UiPathConnected");
            
            // Copy specific sub folders with exclusions
            FileSystemHelpers.CopySpecificSubFolders(machineUiPathPath, machineCollectorPath, subfolders, excludedSubfolders);
        }

        /// <summary>
        /// Builds the source from the SystemRoot variable, giving &lt;SystemRoot&gt;\Temp or
        /// &lt;SystemRoot&gt;\SystemTemp. The destination is created before the existence check, so
        /// a missing source leaves an empty folder.
        /// </summary>
        private void CollectWindowsTempLogs(string machineLogsCollectorFolder, string tempSubfolderName)
        {
            // Collect Windows Temp logs
            var tempPath = Path.Combine(Environment.GetEnvironmentVariable("SystemRoot"), tempSubfolderName);
            var tempDestination = Path.Combine(machineLogsCollectorFolder, tempSubfolderName);
            Directory.CreateDirectory(tempDestination);

            if (Directory.Exists(tempPath))
            {
                foreach (var fileName in MachineLogFiles)
                {
                    CollectLogFilesWithRotation(tempPath, tempDestination, fileName);
                }
            }
        }

        /// <summary>
        /// Copies baseLogFileName and its dated rotations from the top level of sourceDirectory,
        /// overwriting same-named files in destDirectory. Locked files and enumeration errors are
        /// skipped silently.
        /// </summary>
        private void CollectLogFilesWithRotation(string sourceDirectory, string destDirectory, string baseLogFileName)
        {
            // A missing source copies nothing and reports nothing.
            if (!Directory.Exists(sourceDirectory))
                return;

            try
            {
                // First, copy the main log file if it exists
                var mainLogPath = Path.Combine(sourceDirectory, baseLogFileName);
                if (File.Exists(mainLogPath))
                {
                    try
                    {
                        var destFile = Path.Combine(destDirectory, baseLogFileName);
                        File.Copy(mainLogPath, destFile, true);
                    }
                    catch (Exception ex)
                    {
                        // Skip files that can't be copied (might be locked)
                    }
                }

                // Get the base filename without extension and extension separately
                var fileNameWithoutExtension = Path.GetFileNameWithoutExtension(baseLogFileName);
                // For "Robot.log" this gives "Robot" and "log"; TrimStart removes the leading dot
                // that GetExtension returns.
                var extensionOnly = Path.GetExtension(baseLogFileName).TrimStart('.');

                // Look for the date-rotated files 
                var rotationPattern = $"{fileNameWithoutExtension}.*.{extensionOnly}";

                // For "Robot.log" the pattern is "Robot.*.log". Wildcard hits can include names
                // such as Robot.old.log, so each one is re-checked with IsValidDatedLogFile before
                // copying.
                foreach (var filePath in Directory.EnumerateFiles(sourceDirectory, rotationPattern, SearchOption.TopDirectoryOnly))
                {
                    try
                    {
                        var fileName = Path.GetFileName(filePath);

                        // Check if this matches the expected date rotation pattern
                        if (IsValidDatedLogFile(fileName, fileNameWithoutExtension, extensionOnly))
                        {
                            var destFile = Path.Combine(destDirectory, fileName);
                            File.Copy(filePath, destFile, true);
                        }
                    }
                    catch (Exception ex)
                    {
                        // Skip files that can't be copied (might be locked)
                        continue;
                    }
                }
            }
            catch (Exception ex)
            {
                // Handle any directory enumeration errors
            }
        }

        /// <summary>
        /// For "Robot.&lt;yyyy-MM-dd&gt;.log", removing the extension leaves
        /// "Robot.&lt;yyyy-MM-dd&gt;". The "Robot." prefix is matched ignoring case, and the rest
        /// must parse exactly as yyyy-MM-dd in the invariant culture. "Robot.old.log" fails on
        /// "old", and "Robot.a.&lt;date&gt;.log" fails because "a.&lt;date&gt;" is not a bare date.
        /// </summary>
        private bool IsValidDatedLogFile(string fileName, string baseFileName, string extension)
        {
            try
            {
                // Remove the extension to get the base part
                var fileNameWithoutExt = Path.GetFileNameWithoutExtension(fileName);

                // Check if it starts with the base filename followed by a dot
                if (!fileNameWithoutExt.StartsWith(baseFileName + ".", StringComparison.OrdinalIgnoreCase))
                    return false;

                // Extract the date portion (everything after "baseFileName.")
                var datePortion = fileNameWithoutExt.Substring(baseFileName.Length + 1);

                // Try to parse as yyyy-MM-dd format
                return DateTime.TryParseExact(datePortion, "yyyy-MM-dd",
                    System.Globalization.CultureInfo.InvariantCulture,
                    System.Globalization.DateTimeStyles.None, out _);
            }
            catch
            {
                // Any exception during the check counts as not a dated rotation.
                return false;
            }
        }
    }
}
