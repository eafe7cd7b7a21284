using System.Diagnostics;
using UiPath.Connected.Updater.Core.Authenticode;

namespace UiPath.Connected.MacOS.Updater.Shared;

/// <summary>
/// The macOS check of a program's signature before the updater starts it: the system's <c>codesign --verify</c>
/// (found on PATH). Any failure, including a missing tool, answers false.
/// </summary>
public sealed class MacOsCodeSignature : IAuthenticode
{
    private static readonly TimeSpan Timeout = TimeSpan.FromSeconds(60);

    public bool IsSignedAndTrusted(string filePath)
    {
        try
        {
            ProcessRunner.Run("codesign", ["--verify", filePath], Timeout);
            return true;
        }
        catch (Exception ex)
        {
            Trace.TraceWarning($"Signature check failed for {filePath}: {ex.Message}");
            return false;
        }
    }
}
