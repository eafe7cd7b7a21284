/*
 * Checks a file against an expected size and hash, and returns false rather than throwing on any
 * mismatch or error. The size is checked first, and the hash from IFileHash only when the size
 * matches, so a file of the wrong size is rejected without being read.
 */
using System.Diagnostics;
using System.IO.Abstractions;
using UiPath.Connected.Package.Api.Packaging.Helpers;

namespace UiPath.Connected.Package.Api.Packaging.Validate;

public class FileValidator : IFileValidator
{
    private readonly IFileHash _fileHash;

    public FileValidator(IFileHash fileHash)
    {
        ThrowHelper.ThrowIfNull(fileHash);
        _fileHash = fileHash;
    }

    public bool Validate(IFileInfo fileInfo, long expectedSize, string expectedHash)
    {
        // A null file or an empty expected hash fails at once, without logging.
        if (fileInfo == null || string.IsNullOrEmpty(expectedHash))
        {
            return false;
        }

        if (!ValidateFileSize(fileInfo, expectedSize))
        {
            return false;
        }

        return ValidateFileHash(fileInfo, expectedHash);
    }

    private bool ValidateFileSize(IFileInfo fileInfo, long expectedSize)
    {
        try
        {
            // Reading Length can throw, for example when the file does not exist, and the catch
            // turns that into false.
            if (fileInfo.Length != expectedSize)
            {
                Trace.TraceWarning($"Size check failed for file: \"{fileInfo.FullName}\". Was {fileInfo.Length} but expected {expectedSize}");
                return false;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"An error occurred when validating file size: {ex}");
            return false;
        }

        return true;
    }

    private bool ValidateFileHash(IFileInfo fileInfo, string expectedHash)
    {
        try
        {
            var hashOfFile = _fileHash.GetFileHash(fileInfo.FullName);

            // Letter case is ignored, so an expected hash AB12 matches a computed ab12.
            if (!hashOfFile.Equals(expectedHash, StringComparison.OrdinalIgnoreCase))
            {
                Trace.TraceError($"Hash check failed for file: \"{fileInfo.FullName}\". Was {hashOfFile} but expected {expectedHash}");
                return false;
            }
        }
        catch (Exception ex)
        {
            Trace.TraceError($"An error occurred when validating file hash: {ex}");
            return false;
        }

        return true;
    }
}
