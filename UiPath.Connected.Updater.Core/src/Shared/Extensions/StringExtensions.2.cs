namespace UiPath.Connected.Updater.Shared.Extensions
{
    internal static class StringExtensions
    {
        /// <summary>
        /// Removes trailing slash from value
        /// </summary>
        /// <param name="value"></param>
        /// <returns></returns>
        public static string TrimTrailSlash(this string value)
        {
            // Removes every trailing slash or backslash, not only the last one; a null value
            // throws.
            return value.TrimEnd(new char[] { '\\', '/' });
        }
    }
}
