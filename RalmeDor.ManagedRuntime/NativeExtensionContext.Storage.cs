/*
 * Sends settings documents, application and session configuration, file operations, change notices
 * and provider file reads across to the host through NativeExports.Services. Each native call runs
 * under a lease from AcquireNativeCall held until the method returns, with strings and buffers
 * pinned by fixed for just the call. Reads of variable-length data share one pattern: call with
 * the current buffer, and if the host answers BufferTooSmall with the size it needs, allocate
 * exactly that and call again, giving up after a fixed number of attempts. Host result codes and
 * reported lengths or flags are checked for consistency before any output is trusted.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text.Json;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// Settings documents, application and session configuration, file operations, file-change
/// notices and provider file access, each through its host service.
/// </summary>
internal sealed unsafe partial class NativeExtensionContext
{
    /// <summary>
    /// Serializes value to UTF-8 JSON and enforces MaximumSettingsDocumentBytes locally, so an
    /// oversized document throws ArgumentException without a native call. The host has its own
    /// limit, reported as SettingsTooLarge; every other result is handed to ThrowSettingsFailure.
    /// </summary>
    public void Save<T>(string name, T value)
    {
        ValidateSettingsDocumentName(name);
        var document = JsonSerializer.SerializeToUtf8Bytes(value);
        if (document.Length > MaximumSettingsDocumentBytes)
        {
            throw new ArgumentException(
                $"Settings documents cannot exceed {MaximumSettingsDocumentBytes} bytes.",
                nameof(value));
        }

        // The lease spans the pinned call below and is released when the method returns, including
        // when it throws.
        using var lease = AcquireNativeCall();
        int result;
        // The name goes as a UTF-16 pointer with its length in characters, and the document as
        // bytes with its length in bytes.
        fixed (char* namePointer = name)
        fixed (byte* documentPointer = document)
        {
            result = NativeExports.Services.WriteSettings(
                lease.CallContext, namePointer, name.Length, documentPointer, document.Length);
        }

        // Tested before ThrowSettingsFailure so the host's size limit gets its own message instead
        // of a generic write failure.
        if (result == SettingsTooLarge)
        {
            throw new InvalidOperationException(
                "The settings document exceeds the host size limit.");
        }

        ThrowSettingsFailure("write", result);
    }

    /// <summary>
    /// Returns the host's flag for whether a document with this name was removed; the result code
    /// is checked before the flag is read, and only the value 1 counts as true.
    /// </summary>
    public bool Delete(string name)
    {
        ValidateSettingsDocumentName(name);
        using var lease = AcquireNativeCall();
        int deleted;
        int result;
        fixed (char* namePointer = name)
        {
            result = NativeExports.Services.DeleteSettings(
                lease.CallContext, namePointer, name.Length, &deleted);
        }

        ThrowSettingsFailure("delete", result);
        ValidateBooleanMetadata(deleted, "Native settings delete");
        return deleted == 1;
    }

    /// <summary>
    /// Returns the document's UTF-8 bytes, or null when it does not exist. The first call asks for
    /// the size; a document that grows between calls is read again with the size reported.
    /// </summary>
    private byte[]? ReadSettings(string name)
    {
        using var lease = AcquireNativeCall();
        var buffer = Array.Empty<byte>();
        // Example: the first pass sends an empty buffer and the host reports required 120 with
        // BufferTooSmall; a 120-byte buffer is allocated and the second pass succeeds. Only a
        // document that keeps changing size exhausts MaximumSettingsAttempts.
        for (var attempt = 0; attempt < MaximumSettingsAttempts; attempt++)
        {
            int required;
            int found;
            int result;
            fixed (char* namePointer = name)
            fixed (byte* bufferPointer = buffer)
            {
                result = NativeExports.Services.ReadSettings(
                    lease.CallContext, namePointer, name.Length, bufferPointer, buffer.Length,
                    &required, &found);
            }

            ValidateSettingsReadMetadata(result, required, found, buffer.Length);
            if (result == BufferTooSmall)
            {
                buffer = new byte[required];
                continue;
            }

            // found 0 maps to null; otherwise the first required bytes are copied out, so the
            // result holds only the document's bytes.
            return found == 0 ? null : buffer.AsSpan(0, required).ToArray();
        }

        throw new InvalidOperationException(
            "The settings document kept changing size while it was read.");
    }

    /// <summary>
    /// Unlike ReadSettings, the first call already offers InitialServiceTextBufferCharacters, so a
    /// short value is read in a single native call. The default text and create flag (passed as 1
    /// or 0) go to the host with every attempt.
    /// </summary>
    string IApplicationConfigService.GetString(
        string elementPath,
        string name,
        string defaultValue,
        bool create)
    {
        ValidateApplicationConfigElementPath(elementPath, nameof(elementPath));
        ValidateApplicationConfigName(name, nameof(name));
        ArgumentNullException.ThrowIfNull(defaultValue);
        ValidateText(defaultValue, MaximumConfigurationValueCharacters, nameof(defaultValue));
        using var lease = AcquireNativeCall();
        var buffer = new char[InitialServiceTextBufferCharacters];
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            int required;
            int available;
            int result;
            fixed (char* pathPointer = elementPath)
            fixed (char* namePointer = name)
            fixed (char* defaultPointer = defaultValue)
            fixed (char* bufferPointer = buffer)
            {
                result = NativeExports.Services.ReadApplicationConfig(
                    lease.CallContext, pathPointer, elementPath.Length, namePointer, name.Length,
                    defaultPointer, defaultValue.Length, create ? 1 : 0, bufferPointer,
                    buffer.Length, &required, &available);
            }

            ValidateServiceTextMetadata(result, required, available, buffer.Length);
            if (result == BufferTooSmall)
            {
                // The buffer is resized to the exact character count the host reported, then the
                // loop asks again, up to MaximumCaptureAttempts times.
                buffer = new char[required];
                continue;
            }

            // A missing value that the host did not create yields the caller's default.
            return available == 1 ? new string(buffer, 0, required) : defaultValue;
        }

        throw new InvalidOperationException(
            "The application configuration value kept changing while it was read.");
    }

    /// <summary>
    /// Validates path, name and value under the same rules GetString uses, then throws with the
    /// host's code on any nonzero result.
    /// </summary>
    private void WriteApplicationConfig(string elementPath, string name, string value)
    {
        ValidateApplicationConfigElementPath(elementPath, nameof(elementPath));
        ValidateApplicationConfigName(name, nameof(name));
        ArgumentNullException.ThrowIfNull(value);
        ValidateText(value, MaximumConfigurationValueCharacters, nameof(value));
        using var lease = AcquireNativeCall();
        int result;
        fixed (char* pathPointer = elementPath)
        fixed (char* namePointer = name)
        fixed (char* valuePointer = value)
        {
            result = NativeExports.Services.WriteApplicationConfig(
                lease.CallContext, pathPointer, elementPath.Length, namePointer, name.Length,
                valuePointer, value.Length);
        }

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native application configuration write failed with result {result}.");
        }
    }

    /// <summary>
    /// Runs a state operation (save, or the changed query) and returns the flag the host reports:
    /// whether it saved, or whether the configuration has unsaved changes.
    /// </summary>
    private bool GetApplicationConfigState(int operation, uint argument)
    {
        // The host writes the flag into value; it is only read after a zero result code.
        using var lease = AcquireNativeCall();
        int value;
        var result = NativeExports.Services.ApplicationConfigState(
            lease.CallContext, operation, argument, &value);
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native application configuration state operation {operation} failed with result {result}.");
        }

        ValidateBooleanMetadata(value, "Native application configuration state");
        return value == 1;
    }

    /// <summary>
    /// A single native call with no retry: the caller's span is the only buffer. History selects
    /// the history store as 1 or 0.
    /// </summary>
    public bool TryGetBytes(string key, string name, Span<byte> destination, bool history = false)
    {
        ValidateSessionKey(key, nameof(key));
        ValidateSessionKey(name, nameof(name));
        using var lease = AcquireNativeCall();
        int required;
        uint scalar;
        int found;
        int result;
        fixed (char* keyPointer = key)
        fixed (char* namePointer = name)
        fixed (byte* destinationPointer = destination)
        {
            result = NativeExports.Services.ReadSessionConfig(
                lease.CallContext, SessionBinary, history ? 1 : 0, keyPointer, key.Length,
                namePointer, name.Length, destinationPointer, destination.Length,
                &required, &scalar, &found);
        }

        // A value larger than the caller's buffer is reported as BufferTooSmall and is not read,
        // so it yields false like a missing one.
        if (result is not 0 and not BufferTooSmall ||
            found is not (0 or 1) ||
            required is < 0 or > MaximumSessionBinaryBytes ||
            (found == 0 && (result != 0 || required != 0)) ||
            (result == 0 && required > destination.Length) ||
            (result == BufferTooSmall && required <= destination.Length))
        {
            // Rejects replies that contradict themselves: an unknown code, a found flag outside 0
            // and 1, a size outside 0 to MaximumSessionBinaryBytes, a missing value with a nonzero
            // code or size, a success larger than the span, or BufferTooSmall for a value that
            // would have fit. Example: a 40-byte value into a 16-byte span passes as
            // BufferTooSmall and yields false; the same reply with required 10 throws.
            throw new InvalidOperationException(
                "Native session configuration read returned invalid metadata.");
        }

        // True only when the bytes were actually written into destination.
        return result == 0 && found == 1;
    }

    /// <summary>
    /// Returns the host's flag for whether any history was cleared under key.
    /// </summary>
    public bool ClearHistory(string key)
    {
        ValidateSessionKey(key, nameof(key));
        using var lease = AcquireNativeCall();
        int cleared;
        int result;
        fixed (char* keyPointer = key)
        {
            result = NativeExports.Services.ClearSessionConfig(
                lease.CallContext, keyPointer, key.Length, &cleared);
        }

        ThrowSessionFailure("history clear", result);
        ValidateBooleanMetadata(cleared, "Native session configuration history clear");
        return cleared == 1;
    }

    /// <summary>
    /// Reads a Boolean or UInt32 session value; value keeps the caller's default when the host has
    /// none stored.
    /// </summary>
    private void ReadSessionScalar(int type, string key, string name, bool history, ref uint value)
    {
        // No buffer is offered (null and 0), since the value comes back through scalar; required
        // is not consulted.
        ValidateSessionKey(key, nameof(key));
        ValidateSessionKey(name, nameof(name));
        using var lease = AcquireNativeCall();
        int required;
        uint scalar;
        int found;
        int result;
        fixed (char* keyPointer = key)
        fixed (char* namePointer = name)
        {
            result = NativeExports.Services.ReadSessionConfig(
                lease.CallContext, type, history ? 1 : 0, keyPointer, key.Length, namePointer,
                name.Length, null, 0, &required, &scalar, &found);
        }

        ThrowSessionFailure("read", result);
        ValidateBooleanMetadata(found, "Native session configuration read");
        // When found is 0, value is left untouched, which is how the caller's default survives.
        if (found == 1)
            value = scalar;
    }

    /// <summary>
    /// The buffer's length goes to the host in bytes; the length it reports for a string is in
    /// characters.
    /// </summary>
    private string ReadSessionString(string key, string name, bool history)
    {
        using var lease = AcquireNativeCall();
        var buffer = new char[InitialServiceTextBufferCharacters];
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            int required;
            uint scalar;
            int succeeded;
            int result;
            fixed (char* keyPointer = key)
            fixed (char* namePointer = name)
            fixed (char* bufferPointer = buffer)
            {
                // Example: a 64-character buffer would be offered as 128 bytes, and a reply of
                // required 100 would allocate a 100-character buffer for the next pass.
                result = NativeExports.Services.ReadSessionConfig(
                    lease.CallContext, SessionString, history ? 1 : 0, keyPointer, key.Length,
                    namePointer, name.Length, bufferPointer, buffer.Length * sizeof(char),
                    &required, &scalar, &succeeded);
            }

            // The found slot of the native call is named succeeded here and is checked with the
            // text metadata.
            ValidateSessionTextMetadata(result, required, succeeded, buffer.Length);
            if (result == BufferTooSmall)
            {
                buffer = new char[required];
                continue;
            }

            // There is no missing-value branch here; any accepted reply becomes a string of
            // required characters.
            return new string(buffer, 0, required);
        }

        throw new InvalidOperationException(
            "The session configuration value kept changing while it was read.");
    }

    /// <summary>
    /// Shared by every session value type: both a byte span and a scalar are sent on each call, and
    /// the type tells the host which applies.
    /// </summary>
    private void WriteSessionValue(
        int type,
        string key,
        string name,
        bool history,
        ReadOnlySpan<byte> data,
        uint scalar)
    {
        ValidateSessionKey(key, nameof(key));
        ValidateSessionKey(name, nameof(name));
        using var lease = AcquireNativeCall();
        int result;
        fixed (char* keyPointer = key)
        fixed (char* namePointer = name)
        fixed (byte* dataPointer = data)
        {
            result = NativeExports.Services.WriteSessionConfig(
                lease.CallContext, type, history ? 1 : 0, keyPointer, key.Length, namePointer,
                name.Length, dataPointer, data.Length, scalar);
        }

        ThrowSessionFailure("write", result);
    }

    /// <summary>
    /// The string's UTF-16 code units travel as the value's bytes.
    /// </summary>
    private void WriteSessionString(string key, string name, string value, bool history)
    {
        // AsBytes reinterprets the characters in place, so "ab" becomes a 4-byte span; the scalar
        // is 0 because a string carries its data in the bytes.
        WriteSessionValue(
            SessionString,
            key,
            name,
            history,
            MemoryMarshal.AsBytes(value.AsSpan()),
            0);
    }

    /// <summary>
    /// Reports host failure as false rather than throwing: only result 0 returns true.
    /// </summary>
    public bool CreateFolder(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateText(path, MaximumFileOperationPathCharacters, nameof(path));
        using var lease = AcquireNativeCall();
        fixed (char* pathPointer = path)
        {
            return NativeExports.Services.CreateFolder(lease.CallContext, pathPointer, path.Length) == 0;
        }
    }

    /// <summary>
    /// Starts a tracked operation: the ticket is registered before the host sees its id, so a
    /// completion can never arrive for an unknown ticket. A request the host refuses completes the
    /// ticket at once as Rejected, with the host's result as the error code.
    /// </summary>
    private IFileOperationTicket StartFileOperation(
        uint operation,
        IReadOnlyList<string> sourcePaths,
        string destinationDirectory,
        IReadOnlyList<string>? newNames,
        uint flags)
    {
        ArgumentNullException.ThrowIfNull(sourcePaths);
        // The list is copied once so the count check, the packing and the item count sent to the
        // host all see the same paths.
        var sources = sourcePaths.ToArray();
        // Example: an empty list, or one longer than MaximumFileOperationItems, throws before any
        // native work.
        if (sources.Length is < 1 or > MaximumFileOperationItems)
        {
            throw new ArgumentException(
                $"A file operation must contain 1-{MaximumFileOperationItems} items.",
                nameof(sourcePaths));
        }

        // Only copy and move need a destination; other operations may pass an empty one, which
        // still goes through the length check.
        if (operation is FileOperationCopy or FileOperationMove)
            ArgumentException.ThrowIfNullOrWhiteSpace(destinationDirectory);
        ValidateText(destinationDirectory, MaximumFileOperationPathCharacters,
            nameof(destinationDirectory));
        var packedSources = PackFileOperationValues(sources, allowSeparators: true,
            nameof(sourcePaths));
        // Without new names an empty array is packed and the name count sent is 0.
        var packedNames = newNames is null
            ? []
            : PackFileOperationValues(newNames, allowSeparators: false, "items");

        using var lease = AcquireNativeCall();
        var ticket = _instance.BeginFileOperation();
        int result;
        fixed (char* sourcesPointer = packedSources)
        fixed (char* destinationPointer = destinationDirectory)
        fixed (char* namesPointer = packedNames)
        {
            // Operation and flags travel as one word combined by bitwise OR; each packed array is
            // sent with both its character length and its item count.
            result = NativeExports.Services.StartTrackedFileOperation(
                lease.CallContext, ticket.Id, operation | flags, sourcesPointer,
                packedSources.Length, sources.Length, destinationPointer,
                destinationDirectory.Length, namesPointer, packedNames.Length,
                newNames?.Count ?? 0);
        }

        if (result != 0)
        {
            // A refused request still returns the ticket, so the caller sees the failure through
            // the ticket rather than an exception.
            _instance.CompleteFileOperation(
                ticket.Id,
                new FileOperationResult(FileOperationOutcome.Rejected, (uint)result));
        }

        return ticket;
    }

    private void SendFileSystemChange(uint kind, string path, string? newPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateText(path, MaximumFileOperationPathCharacters, nameof(path));
        // Only a rename carries a second path.
        if (kind == (uint)FileSystemChangeKind.Renamed)
            ArgumentException.ThrowIfNullOrWhiteSpace(newPath);
        // Non-rename notices may pass null; it becomes empty so the pin is valid and the host
        // receives length 0.
        newPath ??= string.Empty;
        ValidateText(newPath, MaximumFileOperationPathCharacters, nameof(newPath));
        using var lease = AcquireNativeCall();
        int result;
        fixed (char* pathPointer = path)
        fixed (char* newPathPointer = newPath)
        {
            result = NativeExports.Services.NotifyFileSystemChange(
                lease.CallContext, kind, pathPointer, path.Length, newPathPointer, newPath.Length);
        }

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native file-system change notice failed with result {result}.");
        }
    }

    public ProviderFileInfo GetInfo(string path)
    {
        ValidateProviderPath(path);
        using var lease = AcquireNativeCall();
        // Size is preset to the struct's size, and the reply must report at least that size before
        // its fields are used.
        var info = new NativeRuntimeFileInfo { Size = (uint)sizeof(NativeRuntimeFileInfo) };
        int found;
        int result;
        fixed (char* pathPointer = path)
        {
            result = NativeExports.Services.GetRuntimeFileInfo(
                lease.CallContext, pathPointer, path.Length, &info, &found);
        }

        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native file information query failed with result {result}.");
        }

        ValidateBooleanMetadata(found, "Native file information query");
        // A missing item is a FileNotFoundException carrying the path; other host failures are
        // InvalidOperationException.
        if (found == 0)
            throw new FileNotFoundException("The host found no file or folder at the path.", path);
        // Besides the size, the host must set FileItemValid, or none of the fields are trusted.
        if (info.Size < (uint)sizeof(NativeRuntimeFileInfo) || (info.Flags & FileItemValid) == 0)
        {
            throw new InvalidOperationException(
                "Native file information query returned invalid metadata.");
        }

        // The name is taken from the requested path with Path.GetFileName, not from the host; the
        // three item flags become Booleans and the file times are converted by FromFileTime.
        return new ProviderFileInfo(
            path,
            Path.GetFileName(path),
            info.FileSize,
            info.Attributes,
            (info.Flags & ItemDirectory) != 0,
            (info.Flags & ItemVirtual) != 0,
            (info.Flags & ItemRemote) != 0,
            FromFileTime(info.CreationTime),
            FromFileTime(info.LastAccessTime),
            FromFileTime(info.LastWriteTime));
    }

    /// <summary>
    /// The first call asks for the size; a file over maximumBytes is refused without being read.
    /// </summary>
    public byte[] ReadAllBytes(string path, int maximumBytes = MaximumRuntimeFileBytes)
    {
        ValidateProviderPath(path);
        // maximumBytes must lie between 0 and MaximumRuntimeFileBytes; 0 allows only an empty
        // file.
        ArgumentOutOfRangeException.ThrowIfNegative(maximumBytes);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maximumBytes, MaximumRuntimeFileBytes);
        using var lease = AcquireNativeCall();
        var buffer = Array.Empty<byte>();
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            int required;
            int result;
            fixed (char* pathPointer = path)
            fixed (byte* bufferPointer = buffer)
            {
                result = NativeExports.Services.ReadRuntimeFile(
                    lease.CallContext, pathPointer, path.Length, bufferPointer, buffer.Length,
                    &required);
            }

            if (result is not 0 and not BufferTooSmall)
            {
                throw new InvalidOperationException(
                    $"Native file read failed with result {result}.");
            }

            // A success must fit the buffer it was given, and BufferTooSmall must name a size that
            // really does not fit.
            if (required < 0 ||
                (result == 0 && required > buffer.Length) ||
                (result == BufferTooSmall && required <= buffer.Length))
            {
                throw new InvalidOperationException("Native file read returned invalid metadata.");
            }

            // Checked before allocating, so a file over the limit is never read. Example:
            // maximumBytes 1000 and a reported 5000 throws on the first pass.
            if (required > maximumBytes)
            {
                throw new InvalidOperationException(
                    $"The file exceeds the {maximumBytes}-byte read limit.");
            }

            if (result == BufferTooSmall)
            {
                buffer = new byte[required];
                continue;
            }

            // Example: a 300-byte buffer filled with 300 bytes is returned as is; if the file
            // shrank to 250 between calls, the 250 bytes are copied out.
            return required == buffer.Length ? buffer : buffer.AsSpan(0, required).ToArray();
        }

        throw new InvalidOperationException("The file kept changing size while it was read.");
    }

    /// <summary>
    /// The host opens the item, holds it under a handle and names a local file to read; the
    /// returned stream releases the handle through CloseRuntimeFile when it is disposed.
    /// </summary>
    public Stream OpenRead(string path)
    {
        ValidateProviderPath(path);
        using var lease = AcquireNativeCall();
        var buffer = new char[InitialServiceTextBufferCharacters];
        for (var attempt = 0; attempt < MaximumCaptureAttempts; attempt++)
        {
            int required;
            // Starts at 0 so a host that never writes the handle fails the checks below instead of
            // leaving an arbitrary value.
            ulong handle = 0;
            int result;
            fixed (char* pathPointer = path)
            fixed (char* bufferPointer = buffer)
            {
                result = NativeExports.Services.OpenRuntimeFile(
                    lease.CallContext, pathPointer, path.Length, bufferPointer, buffer.Length,
                    &required, &handle);
            }

            // Any code other than success or BufferTooSmall throws with the host's code; no handle
            // is expected on that path.
            if (result is not 0 and not BufferTooSmall)
            {
                throw new InvalidOperationException(
                    $"Native file open failed with result {result}.");
            }

            // BufferTooSmall opens nothing, so it must not hand out a handle.
            if (required is < 1 or > MaximumProviderPathCharacters ||
                (result == 0 && (required > buffer.Length || handle == 0)) ||
                (result == BufferTooSmall && (required <= buffer.Length || handle != 0)))
            {
                // A successful open with a bad reply still holds a host handle, so it is closed
                // before throwing.
                if (result == 0 && handle != 0)
                    CloseRuntimeFile(handle);
                throw new InvalidOperationException("Native file open returned invalid metadata.");
            }

            if (result == BufferTooSmall)
            {
                buffer = new char[required];
                continue;
            }

            // The host-named local file is opened read-only; FileShare.Read lets other readers
            // open it at the same time.
            try
            {
                var inner = new FileStream(
                    new string(buffer, 0, required),
                    FileMode.Open,
                    FileAccess.Read,
                    FileShare.Read);
                // From here the stream owns the handle, and Ui is passed to it as well.
                return new ProviderFileStream(inner, handle, Ui);
            }
            catch
            {
                // If the local file cannot be opened, the host handle is released and the original
                // exception rethrown.
                CloseRuntimeFile(handle);
                throw;
            }
        }

        throw new InvalidOperationException("The file path kept changing while it was opened.");
    }

    /// <summary>
    /// Ends the host's hold on an item opened by OpenRead; any nonzero result throws with the
    /// host's code.
    /// </summary>
    private void CloseRuntimeFile(ulong handle)
    {
        using var lease = AcquireNativeCall();
        var result = NativeExports.Services.CloseRuntimeFile(lease.CallContext, handle);
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native file close failed with result {result}.");
        }
    }

    /// <summary>
    /// Shared by GetInfo, ReadAllBytes and OpenRead: rejects null, empty or whitespace paths, then
    /// checks length against MaximumProviderPathCharacters.
    /// </summary>
    private static void ValidateProviderPath(string path)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        ValidateText(path, MaximumProviderPathCharacters, nameof(path));
    }
}
