/*
 * Builds a plain-text report of how Windows Installer has registered the products behind a set of
 * upgrade codes, as seen by the account that runs it. For each upgrade code it writes the API
 * view, with related products, their state and selected properties. It also writes the
 * UpgradeCodes keys in HKLM and in each loaded user hive, gathers every product code found in
 * either place, and reports that product's keys. All registry and API access goes through
 * IMsiRegistrationProbe. BuildBounded wraps the probe in TracingProbe and runs the build on a
 * worker, so a hung call ends in a timeout note naming that call.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading.Tasks;

namespace UiPath.Connected.InstallDiagnostics
{
    internal static class MsiRegistrationReport
    {
        // File name of the archived report.
        public const string FileName = "msi-registration.log";

        /// <summary>
        /// Key paths start with an HKLM or HKU hive prefix; a packed code or SID is appended below
        /// them.
        /// </summary>
        private const string MachineUpgradeCodes = @"HKLM\SOFTWARE\Classes\Installer\UpgradeCodes";
        private const string GlobalUpgradeCodes = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UpgradeCodes";
        private const string MachineProducts = @"HKLM\SOFTWARE\Classes\Installer\Products";
        private const string UserData = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\UserData";
        private const string Managed = @"HKLM\SOFTWARE\Microsoft\Windows\CurrentVersion\Installer\Managed";

        /// <summary>
        /// Each pair holds a label for the report heading and an upgrade code in brace form; the
        /// report's sections follow this order.
        /// </summary>
        public static readonly IReadOnlyList<KeyValuePair<string, string>> DefaultUpgradeCodes = new[]
        {
            new KeyValuePair<string, string>("Platform", "{BF77B981-530C-4984-87AC-FBFDBBA4F8AB}"),
            new KeyValuePair<string, string>("Studio", "{63828A34-54AE-49FE-AEF7-9D81A499D6B8}"),
            new KeyValuePair<string, string>("Robot", "{95A0D093-AC57-4CF7-BEEF-8557EB93A6E0}")
        };

        /// <summary>
        /// Read through ProductInfo for each related product and printed as name=value, in this
        /// order.
        /// </summary>
        private static readonly string[] Properties = { "AssignmentType", "VersionString", "ProductName", "LocalPackage" };


    /// <summary>
    /// Uses DefaultUpgradeCodes.
    /// </summary>
    public static string Build(IMsiRegistrationProbe probe)
        {
            return Build(probe, DefaultUpgradeCodes);
        }

        public static string Build(IMsiRegistrationProbe probe, IReadOnlyList<KeyValuePair<string, string>> upgradeCodes)
        {
            var report = new StringBuilder();
            Build(probe, upgradeCodes, report);
            return report.ToString();
        }

        /// <summary>
        /// Returns after about timeout even if a probe call never returns; the worker is not
        /// cancelled and keeps running, and whatever text it has appended is returned along with a
        /// note.
        /// </summary>
        public static string BuildBounded(
            IMsiRegistrationProbe probe,
            IReadOnlyList<KeyValuePair<string, string>> upgradeCodes,
            TimeSpan timeout)
        {
            // The probe calls can hang, so the build worker is abandoned if it overruns,
            // and its output is kept either way.
            var traced = new TracingProbe(probe);
            var report = new StringBuilder();
            // The builder is shared with the worker, so partial output survives a timeout or a
            // failure.
            var task = Task.Run(() => Build(traced, upgradeCodes, report));
            try
            {
                // Wait returns false on timeout and throws AggregateException if Build threw.
                if (task.Wait(timeout))
                    return report.ToString();

                // LastCall is the probe call that TracingProbe saw start most recently.
                return report + Environment.NewLine
                    + $"<timed out after {timeout.TotalSeconds:0}s, blocked in {traced.LastCall}>" + Environment.NewLine;
            }
            catch (AggregateException exc)
            {
                // InnerException is the exception Build threw; interpolation writes its ToString
                // text, stack trace included, into the report.
                return report + Environment.NewLine
                    + $"<failed in {traced.LastCall}: {exc.InnerException}>" + Environment.NewLine;
            }
        }

        private static void Build(
            IMsiRegistrationProbe probe,
            IReadOnlyList<KeyValuePair<string, string>> upgradeCodes,
            StringBuilder report)
        {
            report.AppendLine($"Collected as {probe.Identity} at {DateTime.Now:yyyy-MM-dd HH:mm:ss}.");
            report.AppendLine("The API lines are this account's view: ProductState -1 = not registered, 2 = installed for a different user, 5 = installed.");

            // A null result counts as no subkeys; only names starting with S-1- and not ending in
            // _Classes are kept, so .DEFAULT and the _Classes hives are skipped.
            var userHives = (probe.SubKeyNames("HKU") ?? Array.Empty<string>()).Where(IsUserHive).ToList();
            // The SIDs found under UserData and Managed are used as they are, without the
            // IsUserHive filter.
            var userDataSids = probe.SubKeyNames(UserData) ?? Array.Empty<string>();
            var managedSids = probe.SubKeyNames(Managed) ?? Array.Empty<string>();

            foreach (var product in upgradeCodes)
            {
                var packedUpgradeCode = PackGuid(product.Value);
                // Collects product codes from both the API and the UpgradeCodes values; the set is
                // case-insensitive, so a code found in both places gets one product section, and
                // the sections come out sorted.
                var products = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);

                report.AppendLine();
                report.AppendLine($"== {product.Key} UpgradeCode {product.Value} (packed {packedUpgradeCode})");

                report.AppendLine("-- Windows Installer API");
                AppendApiView(report, probe, product.Value, products);

                report.AppendLine("-- UpgradeCodes keys");
                var candidates = new List<string>
                {
                    $@"{MachineUpgradeCodes}\{packedUpgradeCode}",
                    $@"{GlobalUpgradeCodes}\{packedUpgradeCode}"
                };
                // Adds one candidate for the per-user UpgradeCodes key in each loaded user hive.
                candidates.AddRange(userHives.Select(sid => $@"HKU\{sid}\Software\Microsoft\Installer\UpgradeCodes\{packedUpgradeCode}"));

                foreach (var key in candidates)
                {
                    var state = probe.Key(key);
                    // Value names are read only for a present key; if that read returns null, the
                    // line falls back to the key state alone.
                    var values = state == KeyState.Present ? probe.ValueNames(key) : null;
                    if (values == null)
                    {
                        report.AppendLine($"{key}: {Describe(state)}");
                        continue;
                    }

                    // The unnamed default value has an empty name and is skipped; the remaining
                    // value names are packed product codes.
                    var memberValues = values.Where(value => value.Length > 0).ToList();
                    // Each value name is shown with its unpacked product code, or "?" when the
                    // name is not 32 hex digits.
                    report.AppendLine($"{key}: {(memberValues.Count == 0 ? "(no product values)" : string.Join(", ", memberValues.Select(value => $"{value} = {UnpackGuid(value) ?? "?"}")))}");

                    foreach (var value in memberValues)
                    {
                        var unpacked = UnpackGuid(value);
                        if (unpacked != null)
                            products.Add(unpacked);
                    }
                }

                // Product sections follow all the UpgradeCodes lines for this upgrade code.
                foreach (var member in products)
                    AppendProductKeys(report, probe, member, userHives, userDataSids, managedSids);
            }
        }

        /// <summary>
        /// Any exception is written as one line, so the registry part of the report still runs;
        /// product codes added before the failure stay in the set.
        /// </summary>
        private static void AppendApiView(StringBuilder report, IMsiRegistrationProbe probe, string upgradeCode, ISet<string> products)
        {
            try
            {
                var related = probe.RelatedProducts(upgradeCode);
                if (related.Count == 0)
                    report.AppendLine("MsiEnumRelatedProducts: none");

                foreach (var productCode in related)
                {
                    products.Add(productCode);
                    // Each property is fetched with a separate probe call.
                    var info = string.Join("; ", Properties.Select(property => $"{property}={probe.ProductInfo(productCode, property)}"));
                    report.AppendLine($"{productCode}: ProductState={probe.ProductState(productCode)}; {info}");
                }
            }
            catch (Exception exc)
            {
                report.AppendLine($"MsiEnumRelatedProducts failed: {exc.Message}");
            }
        }

        private static void AppendProductKeys(
            StringBuilder report,
            IMsiRegistrationProbe probe,
            string productCode,
            IReadOnlyList<string> userHives,
            IReadOnlyList<string> userDataSids,
            IReadOnlyList<string> managedSids)
        {
            // Packed the same way as the upgrade code, to form the key names below.
            var packed = PackGuid(productCode);
            report.AppendLine($"-- Product {productCode} (packed {packed})");

            AppendPresence(report, probe, $@"{MachineProducts}\{packed}");
            foreach (var sid in userHives)
                AppendPresence(report, probe, $@"HKU\{sid}\Software\Microsoft\Installer\Products\{packed}");
            foreach (var sid in managedSids)
                AppendPresence(report, probe, $@"{Managed}\{sid}\Installer\Products\{packed}");

            // Each UserData SID gets a line; only present keys are read further, for two
            // InstallProperties values, with "?" when a value comes back null.
            foreach (var sid in userDataSids)
            {
                var key = $@"{UserData}\{sid}\Products\{packed}";
                var state = probe.Key(key);
                if (state != KeyState.Present)
                {
                    report.AppendLine($"{key}: {Describe(state)}");
                    continue;
                }

                var installProperties = key + @"\InstallProperties";
                report.AppendLine($"{key}: present; DisplayVersion={probe.Value(installProperties, "DisplayVersion") ?? "?"}; LocalPackage={probe.Value(installProperties, "LocalPackage") ?? "?"}");
            }
        }

        private static void AppendPresence(StringBuilder report, IMsiRegistrationProbe probe, string key)
        {
            report.AppendLine($"{key}: {Describe(probe.Key(key))}");
        }

        /// <summary>
        /// Any state other than AccessDenied or Present is reported as absent.
        /// </summary>
        private static string Describe(KeyState state)
        {
            switch (state)
            {
                case KeyState.AccessDenied:
                    return "access denied";
                case KeyState.Present:
                    return "present";
                default:
                    return "absent";
            }
        }

        private static bool IsUserHive(string sid)
        {
            return sid.StartsWith("S-1-", StringComparison.OrdinalIgnoreCase)
                && !sid.EndsWith("_Classes", StringComparison.OrdinalIgnoreCase);
        }

        // Registry keys use the contiguous 32-hex-digit packed form of a GUID.
        public static string PackGuid(string guid)
        {
            // Braces and dashes are removed and letters are uppercased; only the length is checked
            // here, not whether the characters are hex.
            var hex = guid.Trim('{', '}').Replace("-", string.Empty).ToUpperInvariant();
            if (hex.Length != 32)
                throw new ArgumentException($"'{guid}' is not a GUID", "guid");

            var packed = new StringBuilder(32);
            // The first three groups have their digits fully reversed, and each pair of the last
            // 16 digits is swapped. For example, {01234567-89AB-CDEF-0123-456789ABCDEF} packs to
            // 76543210BA98FEDC1032547698BADCFE.
            packed.Append(Reverse(hex.Substring(0, 8)))
                .Append(Reverse(hex.Substring(8, 4)))
                .Append(Reverse(hex.Substring(12, 4)));
            for (var i = 16; i < 32; i += 2)
                packed.Append(hex[i + 1]).Append(hex[i]);
            return packed.ToString();
        }

        public static string UnpackGuid(string packed)
        {
            // Anything other than exactly 32 hex digits yields null, which callers show as "?" or
            // skip.
            if (packed.Length != 32 || !packed.All(Uri.IsHexDigit))
                return null;

            // Packing is its own inverse, since reversing a group twice or swapping a pair twice
            // restores it. So 76543210BA98FEDC1032547698BADCFE gives back
            // {01234567-89AB-CDEF-0123-456789ABCDEF}, always in uppercase.
            var hex = PackGuid(packed);
            return "{" + hex.Substring(0, 8) + "-" + hex.Substring(8, 4) + "-" + hex.Substring(12, 4)
                + "-" + hex.Substring(16, 4) + "-" + hex.Substring(20) + "}";
        }

        private static string Reverse(string s)
        {
            var chars = s.ToCharArray();
            Array.Reverse(chars);
            return new string(chars);
        }
    }
}
