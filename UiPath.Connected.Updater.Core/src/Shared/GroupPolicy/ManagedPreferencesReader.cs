/*
 * Reads one plist preference file into a case-insensitive name-to-value dictionary. The dictionary
 * comes back empty whenever the file is missing, unopenable, untrusted, unparsable or not a
 * dictionary at its root. Read opens the path once without following symlinks, passes that
 * descriptor to the trust check, reads the bytes from it and hands them to CoreFoundation. Each
 * dictionary entry is then converted to a string, a long or a string array. The device-managed
 * reader holds its file to ownership, mode and ACL checks made through fstat, stat and the
 * libSystem ACL calls, while readers from ForLocalFile accept any owner. A reader keeps only a
 * path and the trust delegate, so each Read starts afresh.
 */
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using Microsoft.Win32.SafeHandles;

namespace UiPath.Connected.Updater.Shared.GroupPolicy;

// Reads a flat managed-preferences plist domain through CoreFoundation. The file
// is opened once with O_NOFOLLOW and the entire trust and parse decision runs on
// that open descriptor, so nothing can be swapped in between.
//
// Apple's property-list parser is used rather than a hand-written one.
internal sealed class ManagedPreferencesReader
{
    internal const string DevicePath = "/Library/Managed Preferences/com.uipath.platform.plist";

    /// <summary>
    /// Called with the path and the open descriptor; a false result makes Read return an empty
    /// dictionary.
    /// </summary>
    private readonly Func<string, SafeFileHandle, bool> _isTrusted;

    public ManagedPreferencesReader() : this(DevicePath, IsTrusted) { }

    internal ManagedPreferencesReader(string path, Func<string, SafeFileHandle, bool> isTrusted)
    {
        Path = path;
        _isTrusted = isTrusted;
    }

    // A per-user preference file is owned by that user, not root, so it is not
    // held to the ownership checks.
    internal static ManagedPreferencesReader ForLocalFile(string path) =>
        new(path, (_, _) => true);

    internal string Path { get; }

    public IReadOnlyDictionary<string, object> Read()
    {
        var result = new Dictionary<string, object>(StringComparer.OrdinalIgnoreCase);
        // A missing file is the quiet case: no warning is traced and the empty result lets the
        // caller move on to its next level.
        if (!File.Exists(Path))
            return result;

        try
        {
            using var file = OpenNoFollow(Path, out var errno);
            // Open returned -1, which SafeFileHandle treats as invalid; errno then tells a symlink
            // (ELOOP) apart from other failures.
            if (file.IsInvalid)
            {
                Trace.TraceWarning(errno == LibC.ELOOP
                        ? $"Managed preferences at {Path} ignored: it is a symbolic link"
                        : $"Managed preferences at {Path} could not be opened (errno {errno}); ignoring them");
                return result;
            }

            // Trust is evaluated on the same descriptor that is then read, so a
            // file replaced after this check cannot slip through.
            if (!_isTrusted(Path, file))
            {
                Trace.TraceWarning($"Managed preferences at {Path} ignored: the file or its directory is not root-owned, is writable by group/others, or has an ACL granting access");
                return result;
            }

            // ParseInto returns false only before it has added anything, so a false result leaves
            // the dictionary empty and no count is logged.
            if (ParseInto(ReadAll(file), result))
                Trace.WriteLine($"Managed preferences at {Path}: {result.Count} policy value(s) read");
        }
        catch (Exception e)
        {
            // Clearing drops values already added before the failure, so a partly parsed file
            // never yields partial policy; an OverflowException from a file over int.MaxValue
            // bytes also ends here.
            result.Clear();
            Trace.TraceWarning($"Managed preferences at {Path} could not be read; ignoring them: {e}");
        }

        return result;
    }

    // O_NOFOLLOW makes a symlinked managed preferences file fail at open with errno
    // is ELOOP, which is surfaced distinctly rather than conflated with "absent".
    internal static SafeFileHandle OpenNoFollow(string path, out int errno)
    {
        // O_NONBLOCK keeps the open from waiting if the path is a FIFO, and O_CLOEXEC keeps the
        // descriptor out of child processes started later.
        var fd = LibC.Open(path, LibC.O_RDONLY | LibC.O_NONBLOCK | LibC.O_NOFOLLOW | LibC.O_CLOEXEC);
        // errno is fetched right after the call, which works because Open is declared with
        // SetLastError; on success it is reported as 0.
        errno = fd < 0 ? Marshal.GetLastPInvokeError() : 0;
        return new SafeFileHandle((nint)fd, ownsHandle: true);
    }

    private static byte[] ReadAll(SafeFileHandle file)
    {
        // The length is taken from the open descriptor, not the path; bytes added after this point
        // are not read.
        var bytes = new byte[checked((int)RandomAccess.GetLength(file))];
        var read = 0;
        while (read < bytes.Length)
        {
            // Each read is positional at the current count, so a short read continues where it
            // stopped: 300 bytes arriving as 200 then 100 fill the array in two passes.
            var n = RandomAccess.Read(file, bytes.AsSpan(read), read);
            if (n == 0) // truncated under us
                throw new EndOfStreamException("Managed preferences file shrank while being read");
            read += n;
        }
        return bytes;
    }

    // Convenience for callers (and tests) that have no descriptor of their own.
    internal static bool IsTrusted(string path)
    {
        using var file = OpenNoFollow(path, out var errno);
        // This overload opens the path itself and checks whatever the path names at that moment;
        // an open failure counts as untrusted.
        return !file.IsInvalid && IsTrusted(path, file);
    }

    // The trust model, applied to an already open descriptor: the file is a regular file,
    // root owns it and its directory, neither is writable by group or others, and no ACL
    // grants access beyond the mode.
    internal static bool IsTrusted(string path, SafeFileHandle file)
    {
        var directory = System.IO.Path.GetDirectoryName(path);
        // The checks short-circuit in order; ParseStat zeroes uid on failure, which would look
        // like root, but its false result stops the chain first.
        return !string.IsNullOrEmpty(directory)
            && TryGetOwnerAndMode(file, out var uid, out var mode)
            && (mode & 0xF000) == 0x8000 // regular file
            && IsRootOwnedAndLocked(uid, mode)
            && !HasAllowAcl(file)
            // The containing directory is held to the same ownership and ACL rules.
            && TryGetOwnerAndMode(directory, out var directoryUid, out var directoryMode)
            && IsRootOwnedAndLocked(directoryUid, directoryMode)
            && !HasAllowAcl(directory);
    }

    private static bool IsRootOwnedAndLocked(uint uid, uint mode) =>
        // no write bit for group or others
        uid == 0 && (mode & 0x12) == 0;

    internal static bool TryGetOwnerAndMode(string path, out uint uid, out uint mode)
    {
        var buffer = new byte[256];
        // The x64 process uses the $INODE64 symbol and arm64 the plain one, so both fill the
        // 64-bit-inode stat layout that ParseStat reads.
        return ParseStat(RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? LibC.StatX64(path, buffer)
            : LibC.StatArm64(path, buffer), buffer, out uid, out mode);
    }

    internal static bool TryGetOwnerAndMode(SafeFileHandle file, out uint uid, out uint mode)
    {
        var buffer = new byte[256];
        // The descriptor form checks the very file that was opened, matching the bytes Read goes
        // on to read.
        return ParseStat(WithFd(file, fd => RuntimeInformation.ProcessArchitecture == Architecture.X64
            ? LibC.FstatX64(fd, buffer)
            : LibC.FstatArm64(fd, buffer)), buffer, out uid, out mode);
    }

    private static bool ParseStat(int rc, byte[] buffer, out uint uid, out uint mode)
    {
        if (rc != 0)
        {
            uid = mode = 0;
            return false;
        }
        // st_mode is read as 16 bits at byte 4 and st_uid as 32 bits at byte 16 of the stat
        // buffer.
        mode = BitConverter.ToUInt16(buffer, 4);
        uid = BitConverter.ToUInt32(buffer, 16);
        return true;
    }

    internal static bool HasAllowAcl(SafeFileHandle file) =>
        WithFd(file, fd => HasAllowEntry(LibC.AclGetFd(fd, LibC.ACL_TYPE_EXTENDED)));

    // No extended ACL at all is the normal case and not an error.
    internal static bool HasAllowAcl(string directory) =>
        HasAllowEntry(LibC.AclGetFile(directory, LibC.ACL_TYPE_EXTENDED));

    // EINVAL marks the end of the entries; any other failure fails closed.
    internal static bool IsEndOfAclEntries(int errno) => errno == LibC.EINVAL;

    private static bool HasAllowEntry(IntPtr acl)
    {
        // A null ACL with errno 2 (ENOENT) means there is no extended ACL and returns false; any
        // other errno returns true, failing closed.
        if (acl == IntPtr.Zero)
            return Marshal.GetLastPInvokeError() != 2;
        try
        {
            var entryId = LibC.ACL_FIRST_ENTRY;
            // acl_get_entry returns 0 while entries remain; after the first call, ACL_NEXT_ENTRY
            // asks for the entry after the last one returned.
            while (LibC.AclGetEntry(acl, entryId, out var entry) == 0)
            {
                if (LibC.AclGetTagType(entry, out var tag) != 0)
                    return true; // fail closed
                // Only allow entries count; deny entries can only narrow access, so an ACL holding
                // deny entries alone returns false.
                if (tag == LibC.ACL_EXTENDED_ALLOW)
                    return true;
                entryId = LibC.ACL_NEXT_ENTRY;
            }
            return !IsEndOfAclEntries(Marshal.GetLastPInvokeError());
        }
        finally
        {
            // The ACL returned by acl_get_fd_np or acl_get_file is freed on every path, including
            // the early returns inside the loop.
            LibC.AclFree(acl);
        }
    }

    private static T WithFd<T>(SafeFileHandle file, Func<int, T> call)
    {
        var addedRef = false;
        try
        {
            // The added reference keeps the handle from being closed, and its descriptor number
            // reused, while the native call runs; it is released only if it was taken.
            file.DangerousAddRef(ref addedRef);
            return call((int)file.DangerousGetHandle());
        }
        finally
        {
            if (addedRef)
                file.DangerousRelease();
        }
    }

    private bool ParseInto(byte[] bytes, Dictionary<string, object> result)
    {
        var data = IntPtr.Zero;
        var properties = IntPtr.Zero;
        var error = IntPtr.Zero;
        try
        {
            // CFDataCreate copies the bytes into a CoreFoundation object, which the finally block
            // releases.
            data = Cf.CFDataCreate(IntPtr.Zero, bytes, bytes.Length);
            if (data == IntPtr.Zero)
                throw new InvalidOperationException("CFDataCreate returned null");

            // Options 0 asks for an immutable result; the parser accepts XML and binary plists,
            // and the detected format is discarded.
            properties = Cf.CFPropertyListCreateWithData(
                IntPtr.Zero, data, 0, out _, out error);
            if (properties == IntPtr.Zero)
            {
                Trace.TraceWarning($"Managed preferences at {Path} are not a valid property list; ignoring them");
                return false;
            }

            if (Cf.CFGetTypeID(properties) != Cf.CFDictionaryGetTypeID())
            {
                Trace.TraceWarning($"Managed preferences at {Path}: the root is not a dictionary; ignoring them");
                return false;
            }

            var count = (int)Cf.CFDictionaryGetCount(properties);
            var keys = new IntPtr[count];
            var values = new IntPtr[count];
            // Keys and values are borrowed from properties, not retained, so they are used only
            // before properties is released.
            Cf.CFDictionaryGetKeysAndValues(properties, keys, values);

            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            for (var i = 0; i < count; i++)
            {
                if (Cf.CFGetTypeID(keys[i]) != Cf.CFStringGetTypeID())
                    continue;
                var name = ReadString(keys[i]);
                // Non-string and blank keys are dropped without a warning.
                if (string.IsNullOrWhiteSpace(name))
                    continue;

                if (!TryConvert(values[i], out var value))
                {
                    Trace.TraceWarning($"Managed preferences at {Path}: '{name}' has an unsupported type; ignoring it");
                    continue;
                }
                // A blank string counts as absent, so the name stays unset and a lower level can
                // supply it.
                if (value is string s && string.IsNullOrWhiteSpace(s))
                    continue;

                // Keys that differ only by case are different keys to CoreFoundation but one
                // policy value: bind neither rather than whichever CoreFoundation happens to
                // hand over first.
                if (!seen.Add(name) || !result.TryAdd(name, value))
                {
                    // Reached on a second spelling of a name: the stored value is removed and the
                    // name stays in seen, so a third spelling is rejected too. For example,
                    // Channel="a" with channel="b" leaves no Channel at all. A spelling skipped
                    // earlier for an unsupported type never entered seen, so a single valid
                    // spelling still binds.
                    seen.Add(name);
                    result.Remove(name);
                    Trace.TraceWarning($"Managed preferences at {Path}: '{name}' is ambiguous (keys differ only by case); ignoring it");
                }
            }
            return true;
        }
        finally
        {
            // error is created only when parsing fails and is owned by the caller, so it is
            // released alongside the other objects.
            if (error != IntPtr.Zero) Cf.CFRelease(error);
            if (properties != IntPtr.Zero) Cf.CFRelease(properties);
            if (data != IntPtr.Zero) Cf.CFRelease(data);
        }
    }

    private static bool TryConvert(IntPtr cf, [NotNullWhen(true)] out object? value)
    {
        // The type checks run in a fixed order; a value that matches none, such as a date or 3.5,
        // returns false and ParseInto logs and skips it.
        var type = Cf.CFGetTypeID(cf);

        if (type == Cf.CFStringGetTypeID())
        {
            value = ReadString(cf);
            return true;
        }

        if (type == Cf.CFBooleanGetTypeID()) // before Numbers: booleans are bridged as bool-number
        {
            value = Cf.CFBooleanGetValue(cf) != 0 ? 1L : 0L; // mirrors the registry booleans (intValue non-zero = yes)
            return true;
        }

        // Only integers that CFNumberGetValue converts to 64 bits without loss are accepted; a
        // real such as 2.0 is rejected even though it is whole.
        if (type == Cf.CFNumberGetTypeID()
            && Cf.CFNumberIsFloatType(cf) == 0
            && Cf.CFNumberGetValue(cf, Cf.kCFNumberSInt64Type, out var i) != 0)
        {
            value = i; // integer Number
            return true;
        }

        if (type == Cf.CFArrayGetTypeID() && TryReadStringArray(cf, out var items))
        {
            value = items;
            return true;
        }

        // Dictionaries, dates, data, reals: nothing consumes them.
        value = null;
        return false;
    }

    // One foreign element fails the whole array to "no value".
    private static bool TryReadStringArray(IntPtr array, [NotNullWhen(true)] out string[]? items)
    {
        // An empty array succeeds with a zero-length string array.
        var count = (int)Cf.CFArrayGetCount(array);
        items = new string[count];
        for (var i = 0; i < count; i++)
        {
            var element = Cf.CFArrayGetValueAtIndex(array, i);
            if (Cf.CFGetTypeID(element) != Cf.CFStringGetTypeID())
            {
                items = null;
                return false;
            }
            items[i] = ReadString(element);
        }
        return true;
    }

    // Copies the UTF-16 code units directly, so the string round-trips losslessly.
    private static string ReadString(IntPtr cfString)
    {
        // The length is in UTF-16 code units, so a character outside the BMP takes two slots; an
        // empty CFString gives "".
        var length = Cf.CFStringGetLength(cfString);
        var units = new ushort[length];
        Cf.CFStringGetCharacters(cfString, new Cf.CFRange { Location = 0, Length = length }, units);
        return new string(MemoryMarshal.Cast<ushort, char>(units.AsSpan()));
    }

    private static class Cf
    {
        private const string Lib = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

        /// <summary>
        /// The CFNumberType code for a signed 64-bit integer, matching the long out parameter of
        /// CFNumberGetValue.
        /// </summary>
        internal const nint kCFNumberSInt64Type = 4;

        [DllImport(Lib)]
        internal static extern IntPtr CFDataCreate(IntPtr allocator, byte[] bytes, IntPtr length);

        [DllImport(Lib)]
        internal static extern IntPtr CFPropertyListCreateWithData(
            IntPtr allocator, IntPtr data, UIntPtr options, out IntPtr format, out IntPtr error);

        [DllImport(Lib)]
        internal static extern UIntPtr CFGetTypeID(IntPtr cf);

        [DllImport(Lib)]
        internal static extern UIntPtr CFDictionaryGetTypeID();

        [DllImport(Lib)]
        internal static extern UIntPtr CFStringGetTypeID();

        [DllImport(Lib)]
        internal static extern UIntPtr CFNumberGetTypeID();

        [DllImport(Lib)]
        internal static extern UIntPtr CFBooleanGetTypeID();

        [DllImport(Lib)]
        internal static extern UIntPtr CFArrayGetTypeID();

        [DllImport(Lib)]
        internal static extern IntPtr CFArrayGetCount(IntPtr array);

        [DllImport(Lib)]
        internal static extern IntPtr CFArrayGetValueAtIndex(IntPtr array, IntPtr index);

        [DllImport(Lib)]
        internal static extern IntPtr CFDictionaryGetCount(IntPtr dict);

        [DllImport(Lib)]
        internal static extern void CFDictionaryGetKeysAndValues(
            IntPtr dict, [Out] IntPtr[] keys, [Out] IntPtr[] values);

        [DllImport(Lib)]
        internal static extern IntPtr CFStringGetLength(IntPtr str);

        [DllImport(Lib)]
        internal static extern void CFStringGetCharacters(IntPtr str, CFRange range, [Out] ushort[] buffer);

        [DllImport(Lib)]
        internal static extern byte CFNumberIsFloatType(IntPtr number);

        [DllImport(Lib)]
        internal static extern byte CFNumberGetValue(IntPtr number, nint type, out long value);

        [DllImport(Lib)]
        internal static extern byte CFBooleanGetValue(IntPtr boolean);

        [DllImport(Lib)]
        internal static extern void CFRelease(IntPtr cf);

        /// <summary>
        /// Mirrors CoreFoundation's CFRange, two CFIndex fields, so it can be passed by value with
        /// the same layout.
        /// </summary>
        internal struct CFRange
        {
            public nint Location;
            public nint Length;
        }
    }

    private static class LibC
    {
        private const string Lib = "/usr/lib/libSystem.B.dylib";

        /// <summary>
        /// These flag and errno values are the Darwin ones; ELOOP, for example, is 62 there.
        /// </summary>
        internal const int O_RDONLY = 0;
        internal const int O_NONBLOCK = 0x0004;
        internal const int O_NOFOLLOW = 0x0100;
        internal const int O_CLOEXEC = 0x01000000;

        internal const int ENOENT = 2;
        internal const int ELOOP = 62;
        internal const int EINVAL = 22;

        internal const int ACL_TYPE_EXTENDED = 0x00000100;
        internal const int ACL_FIRST_ENTRY = 0;
        /// <summary>
        /// acl_get_entry takes -1 to mean the entry after the one it returned last.
        /// </summary>
        internal const int ACL_NEXT_ENTRY = -1;
        internal const int ACL_EXTENDED_ALLOW = 1;

        /// <summary>
        /// SetLastError is set only on the calls whose errno the code reads; the stat calls report
        /// failure by return code alone.
        /// </summary>
        [DllImport(Lib, EntryPoint = "open", SetLastError = true)]
        internal static extern int Open(string path, int flags);

        [DllImport(Lib, EntryPoint = "stat$INODE64")]
        internal static extern int StatX64(string path, byte[] buffer);

        [DllImport(Lib, EntryPoint = "stat")]
        internal static extern int StatArm64(string path, byte[] buffer);

        [DllImport(Lib, EntryPoint = "fstat$INODE64")]
        internal static extern int FstatX64(int fd, byte[] buffer);

        [DllImport(Lib, EntryPoint = "fstat")]
        internal static extern int FstatArm64(int fd, byte[] buffer);

        [DllImport(Lib, EntryPoint = "acl_get_fd_np", SetLastError = true)]
        internal static extern IntPtr AclGetFd(int fd, int type);

        [DllImport(Lib, EntryPoint = "acl_get_file", SetLastError = true)]
        internal static extern IntPtr AclGetFile(string path, int type);

        [DllImport(Lib, EntryPoint = "acl_get_entry", SetLastError = true)]
        internal static extern int AclGetEntry(IntPtr acl, int entryId, out IntPtr entry);

        [DllImport(Lib, EntryPoint = "acl_get_tag_type")]
        internal static extern int AclGetTagType(IntPtr entry, out int tag);

        [DllImport(Lib, EntryPoint = "acl_free")]
        internal static extern int AclFree(IntPtr obj);
    }
}
