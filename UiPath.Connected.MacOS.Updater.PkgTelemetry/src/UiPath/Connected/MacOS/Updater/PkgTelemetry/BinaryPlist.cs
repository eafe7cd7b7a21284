using System;
using System.Collections.Generic;
using System.Text;

namespace UiPath.Connected.MacOS.Updater.PkgTelemetry;

/// <summary>
/// Minimal decoder for the kMDItemWhereFroms payload: a binary plist whose top-level value is
/// the array of download URLs, entry 0 being the resource URL.
/// <para>
/// Every offset and length is checked against the buffer, and malformed input returns null
/// rather than throwing.
/// </para>
/// </summary>
internal static class BinaryPlist
{
    private const int TrailerSize = 32;

    // Hard cap on the number of objects the plist may declare.
    private const int MaxObjects = 256;

    /// <summary>Returns null for anything that is not a readable string array.</summary>
    public static List<string>? TryReadStringArray(ReadOnlySpan<byte> data)
    {
        try
        {
            return Read(data);
        }
        catch (Exception e) when (e is ArgumentException or IndexOutOfRangeException or OverflowException)
        {
            // Only bounds and format faults mean a malformed plist; anything else propagates.
            return null;
        }
    }

    private static List<string>? Read(ReadOnlySpan<byte> data)
    {
        const int headerSize = 8;
        // The shortest accepted input is 40 bytes: the 8-byte "bplist00" header plus the 32-byte
        // trailer.
        if (data.Length < headerSize + TrailerSize ||
            !data[..headerSize].SequenceEqual("bplist00"u8))
        {
            return null;
        }

        var trailer = data[^TrailerSize..];
        int offsetEntrySize = trailer[6];
        int refSize = trailer[7];
        // Trailer fields are big-endian. Bytes 6 and 7 give the integer widths, then come the
        // object count, top object index and offset-table start as 8-byte values.
        var objectCount = ReadUInt(trailer.Slice(8, 8));
        var topObject = ReadUInt(trailer.Slice(16, 8));
        var tableStart = ReadUInt(trailer.Slice(24, 8));

        if (offsetEntrySize is < 1 or > 8 || refSize is < 1 or > 8)
        {
            return null;
        }

        // MaxObjects also bounds the array length checked below and so the list capacity.
        if (objectCount == 0 || objectCount > MaxObjects || topObject >= objectCount)
        {
            return null;
        }

        var tablesEnd = data.Length - TrailerSize;
        // The offset table must sit between header and trailer. For example, 3 one-byte entries at
        // 50 need tablesEnd of at least 53.
        if (tableStart < headerSize || tableStart + objectCount * (ulong)offsetEntrySize > (ulong)tablesEnd)
        {
            return null;
        }

        // tableStart fits in int here because it is below tablesEnd.
        var table = new OffsetTable((int)tableStart, offsetEntrySize, objectCount);
        int top = table.ObjectOffset(data, topObject);

        if (data[top] >> 4 != 0xA) // array marker
        {
            return null;
        }

        // References must end before the offset table. For example, 2 one-byte refs starting at 10
        // occupy bytes 10 and 11, so the table must start at 12 or later.
        var count = ReadCount(data, top, out int refsStart);
        if (count > objectCount || refsStart + (long)count * refSize > (long)tableStart)
        {
            return null;
        }

        var strings = new List<string>((int)count);
        for (int i = 0; i < (int)count; i++)
        {
            var objectIndex = ReadUInt(data.Slice(refsStart + i * refSize, refSize));
            strings.Add(ReadString(data, table.ObjectOffset(data, objectIndex), (int)tableStart)!);
        }

        return strings;
    }

    /// <summary>
    /// ASCII (0x5_) or big-endian UTF-16 (0x6_) object. Returns null for any other object
    /// type.
    /// </summary>
    private static string? ReadString(ReadOnlySpan<byte> data, int offset, int limit)
    {
        int marker = data[offset] >> 4;
        if (marker is not 0x5 and not 0x6)
        {
            return null;
        }

        var charCount = ReadCount(data, offset, out int bytesStart);
        // UTF-16 doubles the length. checked turns an overflow into OverflowException, which
        // TryReadStringArray treats as malformed.
        var byteCount = marker == 0x5 ? charCount : checked(charCount * 2);

        // bytesStart is compared first, so limit - bytesStart cannot go negative. This also keeps
        // byteCount within int for the Slice.
        if (bytesStart > limit || byteCount > (ulong)(limit - bytesStart))
        {
            throw new IndexOutOfRangeException();
        }

        var bytes = data.Slice(bytesStart, (int)byteCount);
        return marker == 0x5
            ? Encoding.ASCII.GetString(bytes)
            : Encoding.BigEndianUnicode.GetString(bytes);
    }

    /// <summary>
    /// Object length: in the marker's low nibble while it is 0-14, otherwise written as the
    /// following integer object (0x1_) after the marker.
    /// </summary>
    private static ulong ReadCount(ReadOnlySpan<byte> data, int offset, out int contentStart)
    {
        // For example, 0x5C is a 12-character ASCII string, and 0x5F 0x10 0x20 is one written as
        // the one-byte integer 32.
        int nibble = data[offset] & 0xF;
        if (nibble != 0xF)
        {
            contentStart = offset + 1;
            return (ulong)nibble;
        }

        byte number = data[offset + 1];
        if (number >> 4 != 0x1 || (number & 0xF) > 3)
        {
            throw new IndexOutOfRangeException();
        }

        // A low nibble of n means 2^n bytes. Capping n at 3 limits it to 8 bytes, which a ulong
        // holds.
        int intBytes = 1 << (number & 0xF);
        contentStart = offset + 2 + intBytes;
        return ReadUInt(data.Slice(offset + 2, intBytes));
    }

    private static ulong ReadUInt(ReadOnlySpan<byte> bytes)
    {
        ulong value = 0;
        foreach (var b in bytes)
        {
            // Big-endian: {0x01, 0x02} gives 258. Every caller passes at most 8 bytes, so no high
            // bytes are shifted out.
            value = (value << 8) | b;
        }

        return value;
    }

    /// <summary>Offset table: sized integers giving each object's byte offset.</summary>
    private readonly record struct OffsetTable(int Start, int EntrySize, ulong Count)
    {
        public int ObjectOffset(ReadOnlySpan<byte> data, ulong index)
        {
            if (index >= Count)
            {
                throw new IndexOutOfRangeException();
            }

            // index is below Count, at most 256, so index * EntrySize stays at most 2048.
            var offset = ReadUInt(data.Slice(Start + (int)index * EntrySize, EntrySize));

            // Offsets must land past the header magic and before the offset table.
            if (offset < 8 || offset >= (ulong)Start)
            {
                throw new IndexOutOfRangeException();
            }

            return (int)offset;
        }
    }
}
