/*
 * Unit tests for the install-diagnostics library: command-line parsing, the compiled window
 * markup, choosing MSI logs, sanitizing install state, zipping a staged folder, and the MSI
 * registration report and profile lookup. Each test works in fresh temp folders from NewFolder, so
 * no two tests share files, and nothing deletes those folders afterwards. The two nested fakes
 * implement the registry interfaces, so the report and the profile lookup see only the values the
 * fakes return.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Globalization;
using System.Linq;
using System.Resources;
using UiPath.Connected.InstallDiagnostics;
using Xunit;

namespace Diagnostic.Tests
{
    public class DiagnosticTests
    {
        private static string NewFolder()
        {
            // The folder name takes the first 8 hex digits of a new Guid, which keeps runs apart.
            var path = Path.Combine(Path.GetTempPath(), "diagnostic-tests-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(path);
            return path;
        }

        [Fact]
        public void CommandLineSwitches()
        {
            // An absolute path ending in .zip is kept as the collector path, and /SILENT sets
            // IsSilent without turning on CommandLineMode, which only /collect does here.
            var output = Path.Combine(Path.GetTempPath(), "collected.zip");
            var silent = new CommandLineParser(new[] { "diag.exe", "/SILENT", "/outputFile", output });
            Assert.True(silent.IsSilent);
            Assert.False(silent.CommandLineMode);
            Assert.Equal(output, silent.CollectorFilePath);

            var collect = new CommandLineParser(new[] { "diag.exe", "/collect", "/outputFile", "relative.zip" });
            Assert.True(collect.CommandLineMode);
            // A relative path and an absolute path with no extension are both expected to leave
            // CollectorFilePath null, so neither is resolved or completed.
            Assert.Null(collect.CollectorFilePath);
            Assert.Null(new CommandLineParser(new[] { "diag.exe", "/outputFile", Path.GetTempPath() + "no-extension" }).CollectorFilePath);
        }

        [Fact]
        public void WindowMarkupStandsAtTheRootTheStartUriNames()
        {
            // App.InitializeComponent starts "MainWindow.xaml", resolved against the application root.
            var assembly = typeof(CommandLineParser).Assembly;
            // The .g resource set holds compiled WPF markup under lowercase .baml names.
            // createIfNotExists is true and tryParents is false, so only the invariant set is
            // searched.
            var resources = new ResourceManager(assembly.GetName().Name + ".g", assembly);
            Assert.NotNull(resources.GetResourceSet(CultureInfo.InvariantCulture, true, false).GetObject("mainwindow.baml"));
        }

        [Fact]
        public void MsiLogsAreChosenByUpgradeCodeThenInstallationId()
        {
            // The id must be found in both the quoted, braced form and the bare form, braces
            // dropped, and a line without INSTALLATION_ID must give null.
            Assert.Equal("9419b31f-be6f-4cec-8bef-a5fb45a1ec94", MsiLogParser.ExtractInstallationId("INSTALLATION_ID = \"{9419b31f-be6f-4cec-8bef-a5fb45a1ec94}\""));
            Assert.Equal("9419b31f-be6f-4cec-8bef-a5fb45a1ec94", MsiLogParser.ExtractInstallationId("INSTALLATION_ID=9419b31f-be6f-4cec-8bef-a5fb45a1ec94"));
            Assert.Null(MsiLogParser.ExtractInstallationId("MSIINSTALLPERUSER = \"1\""));

            var source = NewFolder();
            var id = Guid.NewGuid().ToString();
            // MSI1 holds the upgrade code and the id, MSI2 holds only the id in upper case, MSI3
            // holds neither, and other.log holds the id but not the MSI name. The expected result
            // keeps MSI1 and MSI2, so the id is matched case-insensitively and other.log is left
            // out even though it holds the id.
            File.WriteAllText(Path.Combine(source, "MSI1.log"), "UpgradeCode {BF77B981-530C-4984-87AC-FBFDBBA4F8AB}\nINSTALLATION_ID = \"{" + id + "}\"");
            File.WriteAllText(Path.Combine(source, "MSI2.log"), "repair of " + id.ToUpperInvariant());
            File.WriteAllText(Path.Combine(source, "MSI3.log"), "another product");
            File.WriteAllText(Path.Combine(source, "other.log"), id);
            var collector = NewFolder();

            new CollectorService().CollectMsiLogs(collector, source);

            // Ordinal order puts uppercase before lowercase, so the summary file sorts last.
            var collected = Directory.GetFiles(Path.Combine(collector, "MsiLogs")).Select(Path.GetFileName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
            Assert.Equal(new[] { "MSI1.log", "MSI2.log", "msi_logs_summary.txt" }, collected);

            // With MSI1 gone, no log holds the upgrade code, so no id is found and MSI2 no longer
            // qualifies; the collector must then write a no-match marker.
            File.Delete(Path.Combine(source, "MSI1.log"));
            var noMatch = NewFolder();
            new CollectorService().CollectMsiLogs(noMatch, source);
            Assert.True(File.Exists(Path.Combine(noMatch, "MsiLogs", "no_matching_msi_logs.txt")));
        }

        [Fact]
        public void InstallStateLosesItsParametersAtEveryDepth()
        {
            // Parameters is removed from the top object, and parameters is removed inside an array
            // element. Checking for "arameters" catches either casing.
            var sanitized = InstallStateSanitizer.Sanitize(
                "{\"Product\":\"Robot\",\"Parameters\":{\"Password\":\"x\"},\"Modules\":[{\"Name\":\"A\",\"parameters\":[1]}],\"Count\":2}");
            Assert.Contains("\"Product\"", sanitized);
            Assert.Contains("\"Count\"", sanitized);
            Assert.DoesNotContain("Password", sanitized);
            Assert.DoesNotContain("arameters", sanitized);
            // Input that is not JSON must surface as FormatException.
            Assert.Throws<FormatException>(() => InstallStateSanitizer.Sanitize("{ not json"));
        }

        [Fact]
        public void StagedFolderIsZippedWithItsEmptyFolders()
        {
            var staged = NewFolder();
            Directory.CreateDirectory(Path.Combine(staged, "User", "Logs"));
            Directory.CreateDirectory(Path.Combine(staged, "Machine"));
            File.WriteAllText(Path.Combine(staged, "User", "Logs", "a.log"), "a");
            // The zip is made in a separate folder, so it never lands inside the staged tree being
            // added.
            var zip = Path.Combine(NewFolder(), "collected.zip");

            using (var archive = ZipFile.Open(zip, ZipArchiveMode.Create))
            {
                FileSystemHelpers.AddDirectoryToZip(archive, staged, "Collected");
            }

            using (var archive = ZipFile.OpenRead(zip))
            {
                var names = archive.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal).ToArray();
                // Every folder, the empty Machine included, needs its own entry ending in a slash,
                // with forward-slash paths under the given root name.
                Assert.Equal(new[] { "Collected/Machine/", "Collected/User/", "Collected/User/Logs/", "Collected/User/Logs/a.log" }, names);
            }
        }

        /// <summary>
        /// A fake registry. Values maps key paths to value names case-insensitively, Key reports
        /// Present only for those paths, and every related product has state 5 and VersionString
        /// 1.2.3.
        /// </summary>
        private sealed class Probe : IMsiRegistrationProbe
        {
            public readonly Dictionary<string, string[]> Values = new Dictionary<string, string[]>(StringComparer.OrdinalIgnoreCase);
            public string Identity => "TEST\\user";
            public IReadOnlyList<string> RelatedProducts(string upgradeCode) => new[] { "{11111111-2222-3333-4444-555555555555}" };
            public int ProductState(string productCode) => 5;
            public string ProductInfo(string productCode, string property) => property == "VersionString" ? "1.2.3" : null;
            public KeyState Key(string key) => Values.ContainsKey(key) ? KeyState.Present : KeyState.Absent;
            /// <summary>
            /// Under HKU a user SID sits beside its _Classes key, and the report must skip that
            /// key.
            /// </summary>
            public IReadOnlyList<string> SubKeyNames(string key) => key == "HKU" ? new[] { "S-1-5-21-1", "S-1-5-21-1_Classes" } : new string[0];
            public IReadOnlyList<string> ValueNames(string key) => Values.TryGetValue(key, out var names) ? names : null;
            public string Value(string key, string name) => null;
        }

        /// <summary>
        /// S-1-5-21-1 has a profile path ending in alice, while S-1-5-21-2 has none and must be
        /// skipped with a warning.
        /// </summary>
        private sealed class Profiles : IUserProfileRegistry
        {
            public IEnumerable<string> GetProfileSids() => new[] { "S-1-5-21-1", "S-1-5-21-2" };
            public string GetProfileImagePath(string sid) => sid == "S-1-5-21-1" ? Path.Combine(Path.GetTempPath(), "alice") : null;
            public string GetUnexpandedLocalAppData(string sid) => null;
        }

        [Fact]
        public void RegistrationReportAndProfilesReadThroughTheirProbes()
        {
            // Packing reverses the first three groups whole and swaps each pair of hex digits in
            // the rest: 12345678 becomes 87654321, 90AB becomes BA09, CDEF becomes FEDC and 1234
            // becomes 2143.
            Assert.Equal("87654321BA09FEDC2143658709BADCFE", MsiRegistrationReport.PackGuid("{12345678-90AB-CDEF-1234-567890ABCDEF}"));
            Assert.Equal("{12345678-90AB-CDEF-1234-567890ABCDEF}", MsiRegistrationReport.UnpackGuid("87654321BA09FEDC2143658709BADCFE"));
            Assert.Null(MsiRegistrationReport.UnpackGuid("not packed"));

            var probe = new Probe();
            var upgradeCode = new KeyValuePair<string, string>("Updater", "{BF77B981-530C-4984-87AC-FBFDBBA4F8AB}");
            var report = MsiRegistrationReport.Build(probe, new[] { upgradeCode });
            Assert.Contains("Collected as TEST\\user", report);
            Assert.Contains("== Updater UpgradeCode {BF77B981-530C-4984-87AC-FBFDBBA4F8AB}", report);
            Assert.Contains("{11111111-2222-3333-4444-555555555555}", report);
            Assert.Contains(@"HKU\S-1-5-21-1\Software\Microsoft\Installer\UpgradeCodes", report);
            Assert.DoesNotContain("S-1-5-21-1_Classes", report);

            var warnings = new List<string>();
            var profiles = UserProfileLocator.ReadUserProfileLocations(new Profiles(), warnings);
            var alice = Assert.Single(profiles);
            Assert.Equal("alice", alice.Name);
            // The destination folder name is the profile name plus a dot and 8 lowercase hex
            // digits.
            Assert.Matches("^alice\\.[0-9a-f]{8}$", alice.DestinationFolderName);
            Assert.Contains(warnings, w => w.StartsWith("S-1-5-21-2: skipped"));
        }
    }
}
