/*
 * Wraps msi.dll product queries and registry reads behind one interface. RelatedProducts
 * enumerates product codes for an upgrade code by index until the no-more-items code. ProductInfo
 * retries once with a larger buffer, and ProductState passes the native state through unchanged.
 * Key, SubKeyNames, ValueNames and Value all go through WithKey, which splits an "HKLM\..." or
 * "HKU\..." path, opens the 64-bit view and hands the key to a delegate. Access errors turn into
 * AccessDenied or a default result rather than exceptions.
 */
using System;
using System.Collections.Generic;
using System.Security.Principal;
using System.Text;
using Microsoft.Win32;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// Reads Windows Installer product registrations and the registry keys around them.
    /// </summary>
    internal interface IMsiRegistrationProbe
    {
        /// <summary>
        /// Describes the account running the probe as its name, its SID and whether it is in the
        /// Administrators role.
        /// </summary>
        string Identity { get; }
        IReadOnlyList<string> RelatedProducts(string upgradeCode);

        int ProductState(string productCode);

        string ProductInfo(string productCode, string property);
        KeyState Key(string key);
        IReadOnlyList<string> SubKeyNames(string key);
        IReadOnlyList<string> ValueNames(string key);
        string Value(string key, string name);
    }

    /// <summary>
    /// AccessDenied keeps a denied key apart from a missing one; only Key reports it, because the
    /// other readers return null in both cases.
    /// </summary>
    internal enum KeyState { Absent, Present, AccessDenied }

    internal sealed class WindowsMsiRegistrationProbe : IMsiRegistrationProbe
    {
        const int ErrorSuccess = 0;
        const int ErrorMoreData = 234;
        const int ErrorNoMoreItems = 259;

        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int MsiEnumRelatedProducts(string upgradeCode, int reserved, int index, StringBuilder productCode);

        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int MsiQueryProductState(string product);

        [System.Runtime.InteropServices.DllImport("msi.dll", CharSet = System.Runtime.InteropServices.CharSet.Unicode)]
        static extern int MsiGetProductInfo(string product, string property, StringBuilder value, ref int valueLength);

        public string Identity
        {
            get
            {
                using (var current = WindowsIdentity.GetCurrent())
                {
                    var elevated = new WindowsPrincipal(current)
                        .IsInRole(WindowsBuiltInRole.Administrator);
                    return string.Format("{0} ({1}), elevated={2}",
                        current.Name, current.User?.Value, elevated);
                }
            }
        }

        public IReadOnlyList<string> RelatedProducts(string upgradeCode)
        {
            var found = new List<string>();
            for (var index = 0; ; index++)
            {
                // 39 characters hold a 38-character braced GUID plus its terminator; a new buffer
                // is made for each index.
                var product = new StringBuilder(39);
                var result = MsiEnumRelatedProducts(upgradeCode, 0, index, product);
                // Indexes must go up by one from 0, so an upgrade code with no registered products
                // returns an empty list on the first call.
                if (result == ErrorNoMoreItems) return found;
                // Any other code throws and names the index it failed at, so products found before
                // the failure are not returned.
                if (result != ErrorSuccess)
                    throw new System.ComponentModel.Win32Exception(result,
                        string.Format("MsiEnumRelatedProducts failed at index {0} with {1}", index, result));
                found.Add(product.ToString());
            }
        }

        public int ProductState(string productCode)
        {
            return MsiQueryProductState(productCode);
        }

        public string ProductInfo(string productCode, string property)
        {
            var length = 64;
            var value = new StringBuilder(length);
            // length goes in as the buffer size and comes back as the value's length without its
            // terminator.
            var result = MsiGetProductInfo(productCode, property, value, ref length);
            if (result == ErrorMoreData)
            {
                // On more-data the reported length leaves out the terminator, so one is added; a
                // 100-character value gets a 101-character buffer on the second call.
                length += 1;
                value = new StringBuilder(length);
                result = MsiGetProductInfo(productCode, property, value, ref length);
            }

            // Failures come back as text such as "<error N>" instead of throwing, so the result
            // can go straight into a report.
            if (result != ErrorSuccess) return string.Format("<error {0}>", result);
            return value.ToString();
        }

        public KeyState Key(string key)
        {
            try
            {
                // WithKey returns default(bool), false, when the subkey does not open, and the
                // delegate returns true when it does.
                return WithKey(key, k => true) ? KeyState.Present : KeyState.Absent;
            }
            catch (Exception ex) when (IsDenied(ex))
            {
                return KeyState.AccessDenied;
            }
        }

        public IReadOnlyList<string> SubKeyNames(string key)
        {
            // Returns null both for a missing key and for denied access; other exceptions, such as
            // an unsupported root, still propagate.
            return TryRead(key, k => (IReadOnlyList<string>)k.GetSubKeyNames());
        }

        public IReadOnlyList<string> ValueNames(string key)
        {
            return TryRead(key, k => (IReadOnlyList<string>)k.GetValueNames());
        }

        public string Value(string key, string name)
        {
            // Null when the value name is missing; other values are turned into text with
            // ToString, so a DWORD of 1 reads as "1".
            return TryRead(key, k => k.GetValue(name)?.ToString());
        }

        static T TryRead<T>(string key, Func<RegistryKey, T> read)
        {
            try { return WithKey(key, read); }
            catch (Exception ex) when (IsDenied(ex)) { return default(T); }
        }

        static bool IsDenied(Exception ex)
        {
            return ex is System.Security.SecurityException || ex is System.UnauthorizedAccessException;
        }

        static T WithKey<T>(string key, Func<RegistryKey, T> read)
        {
            // Splits at the first backslash: "HKLM\SOFTWARE\X" gives root "HKLM" and subkey
            // "SOFTWARE\X", while a bare "HKU" gives an empty subkey.
            var index = key.IndexOf('\\');
            var root = index < 0 ? key : key.Substring(0, index);
            var subKey = index < 0 ? string.Empty : key.Substring(index + 1);

            // Roots are compared exactly and case-sensitively, so only "HKLM" and "HKU" are
            // accepted.
            var hive = root == "HKLM" ? RegistryHive.LocalMachine
                     : root == "HKU" ? RegistryHive.Users
                     : throw new System.ArgumentException("Unsupported registry root in '" + key + "'", "key");

            // Registry64 makes a 32-bit process see the native 64-bit keys rather than the
            // redirected WOW6432Node ones.
            using (var hklm = RegistryKey.OpenBaseKey(hive, RegistryView.Registry64))
            {
                // An empty subkey means the delegate reads the base key itself.
                if (subKey.Length == 0) return read(hklm);
                // OpenSubKey opens read-only and returns null for a missing key, which becomes
                // default(T).
                using (var evidence = hklm.OpenSubKey(subKey))
                    return evidence == null ? default(T) : read(evidence);
            }
        }
    }
}
