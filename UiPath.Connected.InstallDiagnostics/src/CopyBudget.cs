/*
 * Tracks three allowances shared by a whole copy: total bytes, listed entries and refusal lines.
 * Callers either Consume bytes after writing, or Reserve up to a file's limit first and Release
 * the unused part afterwards. AllowanceForNextFile caps one file at the smaller of the per-file
 * limit and what is left.
 */
using System;

namespace UiPath.Connected.InstallDiagnostics
{
    /// <summary>
    /// One shared allowance for the whole tree we copy.
    /// </summary>
    public sealed class CopyBudget
    {
        /// <summary>
        /// The defaults are 16 MiB per file, 128 MiB in total, 200,000 entries and 1,000 refusal
        /// lines, and the constructor cannot change the refusal-line cap.
        /// </summary>
        public const long DefaultMaxFileBytes = 16 * 1024 * 1024;
        public const long DefaultMaxTotalBytes = 128 * 1024 * 1024;
        public const int DefaultMaxListedEntries = 200000;
        public const int DefaultMaxRefusalLines = 1000;

        public CopyBudget(
            long maxFileBytes = DefaultMaxFileBytes,
            long maxTotalBytes = DefaultMaxTotalBytes,
            int maxListedEntries = DefaultMaxListedEntries)
        {
            if (maxFileBytes <= 0) throw new ArgumentOutOfRangeException("maxFileBytes");
            if (maxTotalBytes <= 0) throw new ArgumentOutOfRangeException("maxTotalBytes");
            if (maxListedEntries <= 0) throw new ArgumentOutOfRangeException("maxListedEntries");

            MaxFileBytes = maxFileBytes;
            MaxTotalBytes = maxTotalBytes;
            MaxListedEntries = maxListedEntries;
            RemainingBytes = maxTotalBytes;
            RemainingEntries = maxListedEntries;
            RemainingRefusalLines = DefaultMaxRefusalLines;
        }

        public long MaxFileBytes { get; }
        public long MaxTotalBytes { get; }
        public int MaxListedEntries { get; }
        public long RemainingBytes { get; private set; }
        public int RemainingEntries { get; private set; }
        public int RemainingRefusalLines { get; private set; }

        /// <summary>
        /// Takes one of the limited refusal lines; returns false once they are used up.
        /// </summary>
        public bool TryTakeRefusalLine()
        {
            if (RemainingRefusalLines <= 0)
            {
                return false;
            }

            RemainingRefusalLines--;
            return true;
        }

        public bool IsExhausted => RemainingBytes <= 0;

        public long AllowanceForNextFile => Math.Min(MaxFileBytes, RemainingBytes);

        public void Consume(long bytes)
        {
            // The result is clamped at zero, so consuming 25 bytes with 10 left gives 0 rather
            // than -15, and IsExhausted becomes true.
            RemainingBytes = Math.Max(0L, RemainingBytes - bytes);
        }

        /// <summary>
        /// Reserve the most a file may write, and commit the real cost afterwards.
        /// </summary>
        public long Reserve(long bytes)
        {
            // A negative request is granted 0. With 5 MiB remaining, Reserve(16 MiB) returns 5 MiB
            // and leaves 0.
            var granted = Math.Min(Math.Max(0L, bytes), RemainingBytes);
            RemainingBytes -= granted;
            return granted;
        }

        /// <summary>
        /// Give back what a file did not use.
        /// </summary>
        public void Release(long bytes)
        {
            // Negative amounts are ignored, and the result is capped at MaxTotalBytes, so
            // releasing too much cannot lift the allowance above its starting total.
            RemainingBytes = Math.Min(MaxTotalBytes, RemainingBytes + Math.Max(0L, bytes));
        }

        public bool TryTakeListingEntry()
        {
            if (RemainingEntries <= 0)
            {
                return false;
            }

            RemainingEntries--;
            return true;
        }
    }
}
