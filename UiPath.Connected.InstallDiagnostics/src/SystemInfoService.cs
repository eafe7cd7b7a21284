/*
 * Answers two administrator questions about the current Windows identity, and each answer is
 * computed only on first read and then cached by a Lazy<bool>. One asks whether the process
 * principal is in the Administrators role. The other searches the identity's claims for the
 * BUILTIN\Administrators SID string. Both give false when the identity cannot be obtained or
 * queried.
 */
using System;
using System.Security.Claims;
using System.Security.Principal;

namespace UiPath.Connected.InstallDiagnostics
{
    public sealed class SystemInfoService
    {
        /// <summary>
        /// Lazy&lt;bool&gt; built with only a factory uses ExecutionAndPublication, so concurrent
        /// first reads still run each check just once.
        /// </summary>
        private readonly Lazy<bool> _isRunningWithAdminRights;
        private readonly Lazy<bool> _isUserInAdministratorsGroup;

        public SystemInfoService()
        {
            _isRunningWithAdminRights = new Lazy<bool>(GetIsProcessRunningWithAdminRights);
            _isUserInAdministratorsGroup = new Lazy<bool>(GetIsUserInAdministratorsGroup);
        }

        /// <summary>True only when the process runs in the BUILTIN\Administrators role.</summary>
        public bool IsCurrentProcessRunningWithAdminRights
        {
            get { return _isRunningWithAdminRights.Value; }
        }

        /// <summary>
        /// True when the current identity carries a BUILTIN\Administrators claim, whether or not
        /// the process is elevated.
        /// </summary>
        public bool IsUserInAdministratorsGroup
        {
            get { return _isUserInAdministratorsGroup.Value; }
        }

        private static bool GetIsProcessRunningWithAdminRights()
        {
            try
            {
                // The identity wraps a token handle, so it is disposed as soon as the answer is
                // known.
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    var principal = new WindowsPrincipal(identity);
                    return principal.IsInRole(WindowsBuiltInRole.Administrator);
                }
            }
            catch (Exception)
            {
                // Any failure counts as not elevated, and since no exception escapes, the Lazy
                // caches this false and later reads do not retry.
                return false;
            }
        }

        private static bool GetIsUserInAdministratorsGroup()
        {
            try
            {
                using (var identity = WindowsIdentity.GetCurrent())
                {
                    // Built-in SIDs need no domain SID, so null is accepted here.
                    var siBuiltinAdministrator = new SecurityIdentifier(
                        WellKnownSidType.BuiltinAdministratorsSid, null);

                    // Claims of every type are matched on value alone, so any claim carrying the
                    // Administrators SID string makes this true.
                    return identity.HasClaim(new Predicate<Claim>(
                        claim => claim.Value == siBuiltinAdministrator.ToString()));
                }
            }
            catch (Exception)
            {
                return false;
            }
        }
    }
}
