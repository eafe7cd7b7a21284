// Stand-in for the BsDiff package (not served by any registry here): binary diff and patch in the BSDIFF40
// format, with the bzip2 streams of SharpCompress. Only the two members the patcher calls.
using SharpCompress.Compressors;
using SharpCompress.Compressors.BZip2;

namespace BsDiff;

public static class BinaryPatch
{
    private const long Signature = 0x3034464649445342; // "BSDIFF40"
    private const int HeaderSize = 32;

    /// <summary>Writes a patch that turns <paramref name="oldData"/> into <paramref name="newData"/>.</summary>
    public static void Create(byte[] oldData, byte[] newData, Stream output)
    {
        // Null arguments are not checked here; BsDiff's Create throws ArgumentNullException for
        // each of them.
        var suffixes = SuffixArray(oldData);
        using var control = new MemoryStream();
        using var diff = new MemoryStream();
        using var extra = new MemoryStream();

        int scan = 0, len = 0, pos = 0, lastScan = 0, lastPos = 0, lastOffset = 0;
        while (scan < newData.Length)
        {
            var oldScore = 0;
            for (var scsc = scan += len; scan < newData.Length; scan++)
            {
                len = Search(suffixes, oldData, newData.AsSpan(scan), 0, oldData.Length, out pos);
                for (; scsc < scan + len; scsc++)
                {
                    if (scsc + lastOffset < oldData.Length && oldData[scsc + lastOffset] == newData[scsc]) oldScore++;
                }
                if ((len == oldScore && len != 0) || len > oldScore + 8) break;
                if (scan + lastOffset < oldData.Length && oldData[scan + lastOffset] == newData[scan]) oldScore--;
            }

            if (len == oldScore && scan != newData.Length) continue;

            // Extend the previous match forwards and this one backwards, then split any overlap.
            int lenF = 0, lenB = 0;
            for (int i = 0, s = 0, best = 0; lastScan + i < scan && lastPos + i < oldData.Length;)
            {
                if (oldData[lastPos + i] == newData[lastScan + i]) s++;
                i++;
                if (s * 2 - i > best * 2 - lenF) { best = s; lenF = i; }
            }
            if (scan < newData.Length)
            {
                for (int i = 1, s = 0, best = 0; scan >= lastScan + i && pos >= i; i++)
                {
                    if (oldData[pos - i] == newData[scan - i]) s++;
                    if (s * 2 - i > best * 2 - lenB) { best = s; lenB = i; }
                }
            }
            if (lastScan + lenF > scan - lenB)
            {
                var overlap = lastScan + lenF - (scan - lenB);
                int s = 0, best = 0, lenS = 0;
                for (var i = 0; i < overlap; i++)
                {
                    if (newData[lastScan + lenF - overlap + i] == oldData[lastPos + lenF - overlap + i]) s++;
                    if (newData[scan - lenB + i] == oldData[pos - lenB + i]) s--;
                    if (s > best) { best = s; lenS = i + 1; }
                }
                lenF += lenS - overlap;
                lenB -= lenS;
            }

            for (var i = 0; i < lenF; i++) diff.WriteByte((byte)(newData[lastScan + i] - oldData[lastPos + i]));
            var extraLength = scan - lenB - (lastScan + lenF);
            extra.Write(newData, lastScan + lenF, extraLength);

            WriteOffset(control, lenF);
            WriteOffset(control, extraLength);
            WriteOffset(control, pos - lenB - (lastPos + lenF));

            lastScan = scan - lenB;
            lastPos = pos - lenB;
            lastOffset = pos - scan;
        }

        var controlBlock = Compress(control.ToArray());
        var diffBlock = Compress(diff.ToArray());
        var header = new byte[HeaderSize];
        BitConverter.TryWriteBytes(header.AsSpan(0), Signature);
        EncodeOffset(controlBlock.Length, header.AsSpan(8));
        EncodeOffset(diffBlock.Length, header.AsSpan(16));
        EncodeOffset(newData.Length, header.AsSpan(24));
        // The block sizes are known before the header is written, so output never has to seek
        // here; BsDiff's Create writes the header first, seeks back to fill in the sizes, and
        // throws ArgumentException for an output that cannot seek.
        output.Write(header);
        output.Write(controlBlock);
        output.Write(diffBlock);
        output.Write(Compress(extra.ToArray()));
    }

    /// <summary>Applies a patch to <paramref name="input"/>; <paramref name="openPatch"/> opens the patch once per block.</summary>
    public static void Apply(Stream input, Func<Stream> openPatch, Stream output)
    {
        long controlLength, diffLength, newSize;
        using (var patch = openPatch())
        {
            var header = new byte[HeaderSize];
            patch.ReadExactly(header);
            if (BitConverter.ToInt64(header, 0) != Signature) throw new InvalidOperationException("Corrupt patch: bad signature.");
            controlLength = DecodeOffset(header.AsSpan(8));
            diffLength = DecodeOffset(header.AsSpan(16));
            newSize = DecodeOffset(header.AsSpan(24));
            if (controlLength < 0 || diffLength < 0 || newSize < 0) throw new InvalidOperationException("Corrupt patch: bad header.");
        }

        using var control = OpenBlock(openPatch, HeaderSize);
        using var diff = OpenBlock(openPatch, HeaderSize + controlLength);
        using var extra = OpenBlock(openPatch, HeaderSize + controlLength + diffLength);

        var oldData = new byte[input.Length - input.Position];
        input.ReadExactly(oldData);
        var entry = new byte[8];
        long oldPos = 0, newPos = 0;
        while (newPos < newSize)
        {
            control.ReadExactly(entry);
            var addLength = DecodeOffset(entry);
            control.ReadExactly(entry);
            var copyLength = DecodeOffset(entry);
            control.ReadExactly(entry);
            var seek = DecodeOffset(entry);
            if (addLength < 0 || copyLength < 0 || newPos + addLength + copyLength > newSize) throw new InvalidOperationException("Corrupt patch: bad control block.");

            var buffer = new byte[addLength];
            diff.ReadExactly(buffer);
            for (long i = 0; i < addLength; i++)
            {
                if (oldPos + i >= 0 && oldPos + i < oldData.Length) buffer[i] += oldData[oldPos + i];
            }
            output.Write(buffer);

            buffer = new byte[copyLength];
            extra.ReadExactly(buffer);
            output.Write(buffer);

            newPos += addLength + copyLength;
            oldPos += addLength + seek;
        }
    }

    private static Stream OpenBlock(Func<Stream> openPatch, long offset)
    {
        var patch = openPatch();
        patch.Seek(offset, SeekOrigin.Begin);
        return new BZip2Stream(patch, CompressionMode.Decompress, false);
    }

    private static byte[] Compress(byte[] data)
    {
        var buffer = new MemoryStream();
        using (var bzip = new BZip2Stream(buffer, CompressionMode.Compress, false))
        {
            bzip.Write(data);
        }
        return buffer.ToArray();
    }

    // Offsets are 8 bytes, little-endian magnitude with the sign in the top bit.
    private static void EncodeOffset(long value, Span<byte> target)
    {
        BitConverter.TryWriteBytes(target, Math.Abs(value));
        if (value < 0) target[7] |= 0x80;
    }

    private static long DecodeOffset(ReadOnlySpan<byte> source)
    {
        var magnitude = BitConverter.ToInt64(source) & long.MaxValue;
        return (source[7] & 0x80) != 0 ? -magnitude : magnitude;
    }

    private static void WriteOffset(Stream stream, long value)
    {
        Span<byte> bytes = stackalloc byte[8];
        EncodeOffset(value, bytes);
        stream.Write(bytes);
    }

    // Suffix array of data (the empty suffix included) by prefix doubling.
    private static int[] SuffixArray(byte[] data)
    {
        var n = data.Length + 1;
        var suffixes = new int[n];
        var rank = new int[n];
        var next = new int[n];
        for (var i = 0; i < n; i++) { suffixes[i] = i; rank[i] = i < data.Length ? data[i] + 1 : 0; }
        for (var k = 1; ; k <<= 1)
        {
            Comparison<int> compare = (a, b) => rank[a] != rank[b] ? rank[a].CompareTo(rank[b])
                : (a + k < n ? rank[a + k] : -1).CompareTo(b + k < n ? rank[b + k] : -1);
            Array.Sort(suffixes, compare);
            next[suffixes[0]] = 0;
            for (var i = 1; i < n; i++) next[suffixes[i]] = next[suffixes[i - 1]] + (compare(suffixes[i - 1], suffixes[i]) < 0 ? 1 : 0);
            Array.Copy(next, rank, n);
            if (rank[suffixes[n - 1]] == n - 1) return suffixes;
        }
    }

    private static int MatchLength(byte[] oldData, int oldStart, ReadOnlySpan<byte> newData)
    {
        var i = 0;
        while (oldStart + i < oldData.Length && i < newData.Length && oldData[oldStart + i] == newData[i]) i++;
        return i;
    }

    // Longest match of newData's prefix among the suffixes suffixes[start..end].
    private static int Search(int[] suffixes, byte[] oldData, ReadOnlySpan<byte> newData, int start, int end, out int pos)
    {
        while (end - start >= 2)
        {
            var middle = start + (end - start) / 2;
            var oldSuffix = oldData.AsSpan(suffixes[middle]);
            var length = Math.Min(oldSuffix.Length, newData.Length);
            if (oldSuffix[..length].SequenceCompareTo(newData[..length]) < 0) start = middle; else end = middle;
        }
        var first = MatchLength(oldData, suffixes[start], newData);
        var second = MatchLength(oldData, suffixes[end], newData);
        pos = first > second ? suffixes[start] : suffixes[end];
        return Math.Max(first, second);
    }
}
