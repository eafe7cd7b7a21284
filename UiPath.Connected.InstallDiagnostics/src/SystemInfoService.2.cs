using System;
using System.Security.Principal;

namespace UiPath.Connected.InstallDiagnostics;

/// <summary>
/// Provides read-mostly access to process and OS security information, with
/// caching of expensive queries.
/// </summary>
public sealed class SystemInfoService
{
    private readonly Lazy<bool> _isRunningWithAdminRights;
    private readonly Lazy<bool> _isUserInAdministratorsGroup;

    public SystemInfoService()
    {
        // Both checks are deferred and cached, so each runs at most once per instance.
        _isRunningWithAdminRights = new Lazy<bool>(GetIsProcessRunningWithAdminRights);
        _isUserInAdministratorsGroup = new Lazy<bool>(GetIsUserInAdministratorsGroup);
    }

    /// <summary>
    /// Gets a value indicating whether the current process is running with elevated (administrator) privileges.
    /// </summary>
    /// <remarks>This property evaluates the current process identity to determine if it has administrative
    /// rights. Accessing this property for the first time will trigger a security check, and subsequent accesses will
    /// return the cached result.</remarks>
    public bool IsCurrentProcessRunningWithAdminRights => _isRunningWithAdminRights.Value;

    /// <summary>
    /// Gets a value indicating whether the current user is in the administrators group on the local machine.
    /// </summary>
    public bool IsUserInAdministratorsGroup => _isUserInAdministratorsGroup.Value;

    #region Private methods

    /// <summary>
    /// Checks if the process is running with administrative rights.
    /// </summary>
    private static bool GetIsProcessRunningWithAdminRights()
    {
        // Checks the current token, which holds the Administrators role only when the process is
        // elevated.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var principal = new WindowsPrincipal(identity);
            return principal.IsInRole(WindowsBuiltInRole.Administrator);
        }
        catch (Exception)
        {
            // Any failure counts as not elevated.
            return false;
        }
    }

    /// <summary>
    /// Checks if the current user is in the local Administrators group (SID-based).
    /// </summary>
    private static bool GetIsUserInAdministratorsGroup()
    {
        // Unlike the token role check, this looks for the Administrators SID among the identity
        // claims, so it can be true for a non-elevated admin user; that difference is what decides
        // whether to relaunch with runas.
        try
        {
            using var identity = WindowsIdentity.GetCurrent();
            var siBuiltinAdministrator = new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null);
            return identity.HasClaim(claim => claim.Value == siBuiltinAdministrator.ToString());
        }
        catch (Exception)
        {
            // Any failure is treated as not an administrator, so no elevation is attempted.
            return false;
        }
    }

    #endregion
}
