using System.IO.Abstractions;

namespace UiPath.Connected.Package.Api.Packaging.Validate;

/// <summary>
/// Represents the functionality of a file validator.
/// </summary>
public interface IFileValidator
{
    /// <summary>
    /// The method will check if the file matches the hash and size.
    /// </summary>
    /// <param name="fileInfo">The file to be validated.</param>
    /// <param name="expectedSize">The size of the file to be checked.</param>
    /// <param name="expectedHash">The hash of the file to be checked.</param>
    /// <returns>True if the file is valid and false otherwise.</returns>
    bool Validate(IFileInfo fileInfo, long expectedSize, string expectedHash);
}
