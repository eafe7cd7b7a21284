/*
 * Contract reporting whether a file's signature verifies as trusted.
 */
namespace UiPath.Connected.Updater.Core.Authenticode;

public interface IAuthenticode
{
    bool IsSignedAndTrusted(string filePath);
}
