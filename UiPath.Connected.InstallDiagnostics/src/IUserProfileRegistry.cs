using System.Collections.Generic;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// The machine's local user profiles, as the registry lists them.
    /// </summary>
    public interface IUserProfileRegistry
    {
        /// <summary>
        /// ReadUserProfileLocations does not catch exceptions from this method, so a failure here
        /// ends the whole listing.
        /// </summary>
        IEnumerable<string> GetProfileSids();
        /// <summary>
        /// Null or empty means the entry has no path, and the profile is then skipped with a
        /// warning.
        /// </summary>
        string GetProfileImagePath(string profileSid);

        /// <summary>
        /// The user's Local AppData exactly as the loaded user hive stores it, with
        /// environment variables still unexpanded, or null when it cannot be read.
        /// </summary>
        string GetUnexpandedLocalAppData(string profileSid);
    }
}
