/*
 * Converts a native panel-item snapshot and the character buffer it indexes into a managed
 * FilePropertyItem. The name and full path arrive as offset and length slices of one shared
 * buffer. Read checks the header before slicing any text, and each slice and timestamp is checked
 * again as it is read.
 */
using System;
using System.IO;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal static class NativeFilePropertySnapshots
{
    private const uint MaximumItemCharacters = 1024 * 1024;
    private const uint Directory = 1;
    private const uint Virtual = 2;
    private const uint Remote = 4;
    private const uint Valid = 8;
    private const uint SupportedFlags = Directory | Virtual | Remote | Valid;

    public static unsafe FilePropertyItem Read(in NativePanelFileItemSnapshot item, char* characters, uint characterCount)
    {
        // Refused: a Size smaller than the managed struct, nonzero Reserved, a missing Valid flag,
        // unknown flag bits, more than 1048576 characters, or a null buffer with a nonzero count.
        if (item.Size < sizeof(NativePanelFileItemSnapshot)
            || item.Reserved is not 0
            || (item.Flags & Valid) is 0
            || (item.Flags & ~SupportedFlags) is not 0
            || characterCount > MaximumItemCharacters
            || characters == null && characterCount is not 0)
        {
            throw new InvalidOperationException("Native file-property item metadata is invalid.");
        }
        return new FilePropertyItem(
            ReadSlice(characters, characterCount, item.NameOffset, item.NameLength),
            ReadSlice(characters, characterCount, item.FullPathOffset, item.FullPathLength),
            item.FileSize,
            (FileAttributes)item.WindowsAttributes,
            (item.Flags & Directory) is not 0,
            (item.Flags & Virtual) is not 0,
            (item.Flags & Remote) is not 0,
            ReadFileTime(item.CreationTime),
            ReadFileTime(item.LastAccessTime),
            ReadFileTime(item.LastWriteTime));
    }

    private static unsafe string ReadSlice(char* characters, uint characterCount, uint offset, uint length)
    {
        // Widening to ulong stops the sum from wrapping. For example, offset 4294967295 with
        // length 2 gives 4294967297, not 1, and is rejected.
        if ((ulong)offset + length > characterCount)
            throw new InvalidOperationException("Native file-property text offsets are invalid.");
        if (length is 0) return string.Empty;
        // The bound check above guarantees length is at most 1048576 here, so the checked cast
        // cannot overflow.
        var text = new string(characters + offset, 0, checked((int)length));
        if (text.Contains('\0'))
            throw new InvalidOperationException("Native file-property text contains an embedded NUL.");
        return text;
    }

    private static DateTimeOffset? ReadFileTime(long value)
    {
        // Zero means the host gave no timestamp. Other values are read as Windows FILETIME ticks
        // and returned in UTC, and out-of-range ticks throw InvalidOperationException.
        if (value is 0) return null;
        try { return DateTimeOffset.FromFileTime(value).ToUniversalTime(); }
        catch (ArgumentOutOfRangeException exception)
        {
            throw new InvalidOperationException("Native file-property timestamp is invalid.", exception);
        }
    }
}
