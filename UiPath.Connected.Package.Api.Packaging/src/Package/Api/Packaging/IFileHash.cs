namespace UiPath.Connected.Package.Api.Packaging;

/// <summary>
/// Interface for file hash service, used to get the hash of a file.
/// </summary>
public interface IFileHash
{
    /// <summary>
    /// Computes the file hash for a given file.
    /// </summary>
    /// <param name="filePath">The file path relative to the application folder.</param>
    /// <returns> The hash string</returns>
    string GetFileHash(string filePath);
}
