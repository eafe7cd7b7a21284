/*
 * Immutable patching settings: the parallelism limit, whether a failed binary patch may fall back
 * to .overwrite, the minimum size in bytes for binary diffing, and the largest allowed ratio of
 * patch size to file size.
 */
namespace UiPath.Connected.Package.Api.Patching;

public class PatchingOptions
{
    public int MaxDegreeOfParallelism { get; }
    public bool PermitOverride { get; }
    public int PatchableFileMinSize { get; }
    public double PatchSizeThreshold { get; }

    public PatchingOptions(int maxDegreeOfParallelism = -1, bool permitOverride = true, int patchableFileMinSize = 32768, double patchSizeThreshold = 0.3)
    {
        MaxDegreeOfParallelism = maxDegreeOfParallelism;
        PermitOverride = permitOverride;
        PatchableFileMinSize = patchableFileMinSize;
        PatchSizeThreshold = patchSizeThreshold;
    }
}
