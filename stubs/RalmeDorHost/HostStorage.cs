// Stand-in for the RalmeDor native file manager: settings documents, application and session configuration, file operations, file-change notices and provider file access.
using System.Collections.Concurrent;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text.Json;
using System.Xml.Linq;
using RalmeDor.ManagedRuntime;

namespace RalmeDor.Host;

internal static unsafe partial class Host
{
    public const int SettingsTooLarge = 4;
    private const int MaximumSettingsDocumentBytes = 4 * 1024 * 1024;
    private const uint FileOperationKindMask = 0xFFFF;
    private const uint FileOperationCreateDestination = 0x10000;
    private const uint FileOperationCancelledError = 1223;
    private static readonly string[] FileOperationNames = ["", "copy", "move", "delete", "rename"];
    private static readonly string[] FileOperationOutcomeNames = ["", "Succeeded", "PartiallySucceeded", "Failed", "Canceled"];
    private static readonly string[] FileSystemChangeNames = ["", "Added", "Modified", "Removed", "Renamed", "Refresh", "Rescan"];
    private static readonly string[] SessionTypeNames = ["", "boolean", "uint32", "string", "binary"];

    /// <summary>
    /// The instance handle that Create returned, under the call context passed to that instance's
    /// calls; Program.cs records it. A tracked file operation is completed for the instance of the
    /// call context that started it.
    /// </summary>
    public static ConcurrentDictionary<nint, ulong> InstanceHandles { get; } = new();

    /// <summary>
    /// The flags of a host event of kind 5 (file operation completed) about the last completed
    /// operation: its kind (1-4) | its outcome (1-4) &lt;&lt; 8; 0 before any operation completed.
    /// </summary>
    public static uint FileOperationEventFlags { get; private set; }

    private static readonly object StorageLock = new();
    private static XDocument? _config;
    private static bool _configChanged;
    private static List<SessionValue>? _session;
    private static readonly Dictionary<ulong, FileOperation> PendingFileOperations = [];
    private static readonly Dictionary<ulong, FileStream> OpenFiles = [];
    private static ulong _nextFileHandle;
    private static FileOperation? _lastFileOperation;

    private sealed class FileOperation
    {
        public ulong Id;
        public nint CallContext;
        public uint Kind;
        public bool CreateDestination;
        public string[] Sources = [];
        public string Destination = "";
        public string[] NewNames = [];
        public bool Canceled;
    }

    private sealed class SessionValue
    {
        public string Key { get; set; } = "";
        public string Name { get; set; } = "";
        public bool History { get; set; }
        public int Type { get; set; }
        public uint Number { get; set; }
        public string? Text { get; set; }
        public byte[]? Bytes { get; set; }
    }

    public static void InstallStorage(NativeHostServices* table)
    {
        table->ReadSettings = &ReadSettings;
        table->WriteSettings = &WriteSettings;
        table->DeleteSettings = &DeleteSettings;
        table->ReadApplicationConfig = &ReadApplicationConfig;
        table->WriteApplicationConfig = &WriteApplicationConfig;
        table->ApplicationConfigState = &ApplicationConfigState;
        table->ReadSessionConfig = &ReadSessionConfig;
        table->WriteSessionConfig = &WriteSessionConfig;
        table->ClearSessionConfig = &ClearSessionConfig;
        table->StartFileOperation = &StartFileOperation;
        table->StartTrackedFileOperation = &StartTrackedFileOperation;
        table->CancelTrackedFileOperation = &CancelTrackedFileOperation;
        table->NotifyFileSystemChange = &NotifyFileSystemChange;
        table->GetRuntimeFileInfo = &GetRuntimeFileInfo;
        table->ReadRuntimeFile = &ReadRuntimeFile;
        table->OpenRuntimeFile = &OpenRuntimeFile;
        table->CloseRuntimeFile = &CloseRuntimeFile;
        table->CreateFolder = &CreateFolder;
        table->GetFileOperationEvent = &GetFileOperationEvent;
    }

    /// <summary>A value as printed: quoted, long ones cut to their first 60 characters.</summary>
    private static string QuoteValue(string value) =>
        value.Length <= 60 ? $"\"{value}\"" : $"\"{value[..60]}...\" ({value.Length} chars)";

    private static int StorageFailure(string what, Exception exception)
    {
        Print($"{what}: error {exception.Message}");
        return Failure;
    }

    // Settings documents: one file per name under DataDirectory/settings.

    private static string? SettingsPath(char* name, int length)
    {
        var text = Text(name, length);
        return text.Length == 0 || text is "." or ".." || text.IndexOfAny(['/', '\\', '\0']) >= 0
            ? null
            : Path.Combine(DataDirectory, "settings", text);
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ReadSettings(nint context, char* name, int nameLength, byte* buffer,
        int capacity, int* required, int* found)
    {
        try
        {
            var path = SettingsPath(name, nameLength);
            if (path is null || required == null || found == null || capacity < 0) return Failure;
            *required = 0;
            *found = 0;
            if (!File.Exists(path))
            {
                Print($"settings read {Path.GetFileName(path)}: missing");
                return Success;
            }

            var document = File.ReadAllBytes(path);
            *found = 1;
            *required = document.Length;
            if (document.Length > MaximumSettingsDocumentBytes) return SettingsTooLarge;
            if (document.Length > capacity) return BufferTooSmall;
            document.CopyTo(new Span<byte>(buffer, capacity));
            Print($"settings read {Path.GetFileName(path)}: {document.Length} bytes");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("settings read", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int WriteSettings(nint context, char* name, int nameLength, byte* data, int length)
    {
        try
        {
            var path = SettingsPath(name, nameLength);
            if (path is null || length < 0 || (data == null && length > 0)) return Failure;
            if (length > MaximumSettingsDocumentBytes)
            {
                Print($"settings write {Path.GetFileName(path)}: too large ({length} bytes)");
                return SettingsTooLarge;
            }

            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            File.WriteAllBytes(path, new ReadOnlySpan<byte>(data, length));
            Print($"settings write {Path.GetFileName(path)}: {length} bytes");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("settings write", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DeleteSettings(nint context, char* name, int nameLength, int* deleted)
    {
        try
        {
            var path = SettingsPath(name, nameLength);
            if (path is null || deleted == null) return Failure;
            *deleted = File.Exists(path) ? 1 : 0;
            if (*deleted == 1) File.Delete(path);
            Print($"settings delete {Path.GetFileName(path)}: {(*deleted == 1 ? "deleted" : "missing")}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("settings delete", exception);
        }
    }

    // Application configuration: DataDirectory/config.xml, elements along the '/'-separated path
    // under the root, values as attributes; changes stay in memory until a save.

    private static string ApplicationConfigPath => Path.Combine(DataDirectory, "config.xml");

    private static XDocument ApplicationConfigDocument() =>
        _config ??= File.Exists(ApplicationConfigPath) ? XDocument.Load(ApplicationConfigPath) : new XDocument(new XElement("config"));

    private static XElement? ApplicationConfigElement(string path, bool create)
    {
        var element = ApplicationConfigDocument().Root!;
        foreach (var segment in path.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var child = element.Element(segment);
            if (child is null)
            {
                if (!create) return null;
                element.Add(child = new XElement(segment));
            }

            element = child;
        }

        return element;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ReadApplicationConfig(nint context, char* elementPath, int elementPathLength,
        char* name, int nameLength, char* defaultValue, int defaultValueLength, int create,
        char* buffer, int capacity, int* required, int* available)
    {
        try
        {
            if (required == null || available == null) return Failure;
            var path = Text(elementPath, elementPathLength);
            var attribute = Text(name, nameLength);
            lock (StorageLock)
            {
                var element = ApplicationConfigElement(path, create != 0);
                var value = element?.Attribute(attribute)?.Value;
                var created = value is null && create != 0;
                if (created)
                {
                    value = Text(defaultValue, defaultValueLength);
                    element!.SetAttributeValue(attribute, value);
                    _configChanged = true;
                }

                *available = value is null ? 0 : 1;
                *required = 0;
                if (value is null)
                {
                    Print($"config read {path}@{attribute}: missing");
                    return Success;
                }

                var result = Reply(value, buffer, capacity, required);
                if (result == Success)
                    Print($"config read {path}@{attribute} = {QuoteValue(value)}{(created ? " (created)" : "")}");
                return result;
            }
        }
        catch (Exception exception)
        {
            return StorageFailure("config read", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int WriteApplicationConfig(nint context, char* elementPath, int elementPathLength,
        char* name, int nameLength, char* value, int valueLength)
    {
        try
        {
            var path = Text(elementPath, elementPathLength);
            var attribute = Text(name, nameLength);
            var text = Text(value, valueLength);
            lock (StorageLock)
            {
                var element = ApplicationConfigElement(path, create: true)!;
                if (element.Attribute(attribute)?.Value != text)
                {
                    element.SetAttributeValue(attribute, text);
                    _configChanged = true;
                }
            }

            Print($"config write {path}@{attribute} = {QuoteValue(text)}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("config write", exception);
        }
    }

    /// <summary>
    /// Operation 1 saves (flags 1 forces a save without changes) and reports whether it wrote;
    /// operation 2 reports whether there are unsaved changes.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ApplicationConfigState(nint context, int operation, uint flags, int* value)
    {
        try
        {
            if (value == null || flags > 1 || operation is not (1 or 2)) return Failure;
            lock (StorageLock)
            {
                if (operation == 2)
                {
                    *value = _configChanged ? 1 : 0;
                    Print($"config changed: {(_configChanged ? "yes" : "no")}");
                    return Success;
                }

                *value = _configChanged || flags == 1 ? 1 : 0;
                if (*value == 1)
                {
                    Directory.CreateDirectory(DataDirectory);
                    ApplicationConfigDocument().Save(ApplicationConfigPath);
                    _configChanged = false;
                }

                Print($"config save: {(*value == 1 ? "written " + ApplicationConfigPath : "unchanged")}");
                return Success;
            }
        }
        catch (Exception exception)
        {
            return StorageFailure("config save", exception);
        }
    }

    // Session configuration: DataDirectory/session.json, one value per key, name, history flag and
    // type (1 boolean, 2 uint32, 3 string, 4 binary); a buffer's length is in bytes, the length
    // reported for a string in characters.

    private static string SessionPath => Path.Combine(DataDirectory, "session.json");

    private static List<SessionValue> SessionValues() =>
        _session ??= File.Exists(SessionPath)
            ? JsonSerializer.Deserialize<List<SessionValue>>(File.ReadAllText(SessionPath)) ?? []
            : [];

    private static void SaveSession()
    {
        Directory.CreateDirectory(DataDirectory);
        File.WriteAllText(SessionPath, JsonSerializer.Serialize(SessionValues()));
    }

    private static string DescribeSessionValue(SessionValue value) => value.Type switch
    {
        3 => QuoteValue(value.Text ?? ""),
        4 => $"{value.Bytes?.Length ?? 0} bytes",
        _ => value.Number.ToString(),
    };

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ReadSessionConfig(nint context, int type, int history, char* key, int keyLength,
        char* name, int nameLength, void* buffer, int bufferBytes, int* required, uint* scalar, int* found)
    {
        try
        {
            if (type is < 1 or > 4 || bufferBytes < 0 || required == null || scalar == null ||
                found == null)
            {
                return Failure;
            }

            var keyText = Text(key, keyLength);
            var nameText = Text(name, nameLength);
            var label = $"session read {keyText}/{nameText}{(history != 0 ? " [history]" : "")}";
            lock (StorageLock)
            {
                var value = SessionValues().Find(entry => entry.Key == keyText && entry.Name == nameText &&
                    entry.History == (history != 0) && entry.Type == type);
                *required = 0;
                *scalar = 0;
                *found = value is null ? 0 : 1;
                if (value is null)
                {
                    Print($"{label}: missing");
                    return Success;
                }

                if (type == 3)
                {
                    var text = value.Text ?? "";
                    *required = text.Length;
                    if (text.Length > bufferBytes / sizeof(char)) return BufferTooSmall;
                    text.CopyTo(new Span<char>(buffer, bufferBytes / sizeof(char)));
                }
                else if (type == 4)
                {
                    var bytes = value.Bytes ?? [];
                    *required = bytes.Length;
                    if (bytes.Length > bufferBytes) return BufferTooSmall;
                    bytes.CopyTo(new Span<byte>(buffer, bufferBytes));
                }
                else
                {
                    *scalar = value.Number;
                }

                Print($"{label} = {DescribeSessionValue(value)}");
                return Success;
            }
        }
        catch (Exception exception)
        {
            return StorageFailure("session read", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int WriteSessionConfig(nint context, int type, int history, char* key, int keyLength,
        char* name, int nameLength, void* data, int dataBytes, uint scalar)
    {
        try
        {
            if (type is < 1 or > 4 || dataBytes < 0 || (data == null && dataBytes > 0) ||
                (type == 1 && scalar > 1) || (type == 3 && dataBytes % sizeof(char) != 0))
            {
                return Failure;
            }

            var value = new SessionValue
            {
                Key = Text(key, keyLength),
                Name = Text(name, nameLength),
                History = history != 0,
                Type = type,
                Number = type is 1 or 2 ? scalar : 0,
                Text = type == 3 ? new string((char*)data, 0, dataBytes / sizeof(char)) : null,
                Bytes = type == 4 ? new ReadOnlySpan<byte>(data, dataBytes).ToArray() : null,
            };
            lock (StorageLock)
            {
                SessionValues().RemoveAll(entry => entry.Key == value.Key && entry.Name == value.Name &&
                    entry.History == value.History);
                SessionValues().Add(value);
                SaveSession();
            }

            Print($"session write {value.Key}/{value.Name}{(value.History ? " [history]" : "")} " +
                $"{SessionTypeNames[type]} = {DescribeSessionValue(value)}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("session write", exception);
        }
    }

    /// <summary>
    /// Removes the key's history values; *cleared tells whether there were any.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ClearSessionConfig(nint context, char* key, int keyLength, int* cleared)
    {
        try
        {
            if (cleared == null) return Failure;
            var keyText = Text(key, keyLength);
            int removed;
            lock (StorageLock)
            {
                removed = SessionValues().RemoveAll(entry => entry.Key == keyText && entry.History);
                if (removed > 0) SaveSession();
            }

            *cleared = removed > 0 ? 1 : 0;
            Print($"session clear-history {keyText}: {removed} value(s)");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("session clear-history", exception);
        }
    }

    // File operations: the operation (low 16 bits: 1 copy, 2 move, 3 delete, 4 rename; 0x10000:
    // create the destination directory) runs on disk on the main thread after the call returns;
    // a tracked one is then completed through the CompleteFileOperation export.

    private static string[] PathList(char* characters, int length, int count)
    {
        var text = Text(characters, length);
        var values = text.Split('\0');
        if (count < 0 || (count == 0 ? length != 0 : !text.EndsWith('\0') || values.Length != count + 1))
            throw new ArgumentException("malformed path list");
        return values[..^1];
    }

    private static int StartHostFileOperation(nint context, ulong id, uint operation, char* sources,
        int sourcesLength, int sourceCount, char* destination, int destinationLength, char* newNames,
        int newNamesLength, int newNameCount)
    {
        try
        {
            var kind = operation & FileOperationKindMask;
            var fileOperation = new FileOperation
            {
                Id = id,
                CallContext = context,
                Kind = kind,
                CreateDestination = (operation & FileOperationCreateDestination) != 0,
                Sources = PathList(sources, sourcesLength, sourceCount),
                Destination = Text(destination, destinationLength),
                NewNames = PathList(newNames, newNamesLength, newNameCount),
            };
            if (kind is < 1 or > 4 || (operation & ~(FileOperationKindMask | FileOperationCreateDestination)) != 0 ||
                fileOperation.Sources.Length == 0 ||
                (kind is 1 or 2) == (fileOperation.Destination.Length == 0) ||
                fileOperation.NewNames.Length != (kind == 4 ? fileOperation.Sources.Length : 0))
            {
                Print($"file-op {id} rejected: operation 0x{operation:X}");
                return Failure;
            }

            lock (StorageLock)
            {
                if (id != 0) PendingFileOperations.Add(id, fileOperation);
            }

            Print($"file-op {id} {FileOperationNames[kind]} {fileOperation.Sources.Length} item(s)" +
                (fileOperation.Destination.Length > 0 ? $" -> {fileOperation.Destination}" : "") +
                (fileOperation.CreateDestination ? " [create destination]" : ""));
            Defer(() => RunFileOperation(fileOperation));
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure($"file-op {id}", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int StartFileOperation(nint context, uint operation, char* sources, int sourcesLength,
        int sourceCount, char* destination, int destinationLength, char* newNames, int newNamesLength,
        int newNameCount) =>
        StartHostFileOperation(context, 0, operation, sources, sourcesLength, sourceCount, destination,
            destinationLength, newNames, newNamesLength, newNameCount);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int StartTrackedFileOperation(nint context, ulong operationId, uint operation,
        char* sources, int sourcesLength, int sourceCount, char* destination, int destinationLength,
        char* newNames, int newNamesLength, int newNameCount) =>
        operationId == 0
            ? Failure
            : StartHostFileOperation(context, operationId, operation, sources, sourcesLength, sourceCount,
                destination, destinationLength, newNames, newNamesLength, newNameCount);

    /// <summary>
    /// Cancels a tracked operation that has not run yet; *cancelled is 0 for one that already ran
    /// or an unknown id.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CancelTrackedFileOperation(nint context, ulong operationId, int* cancelled)
    {
        if (cancelled == null) return Failure;
        lock (StorageLock)
        {
            var pending = PendingFileOperations.TryGetValue(operationId, out var operation);
            if (pending) operation!.Canceled = true;
            *cancelled = pending ? 1 : 0;
        }

        Print($"file-op {operationId} cancel: {(*cancelled == 1 ? "accepted" : "too late")}");
        return Success;
    }

    private static void RunFileOperation(FileOperation operation)
    {
        bool canceled;
        lock (StorageLock)
        {
            PendingFileOperations.Remove(operation.Id);
            canceled = operation.Canceled;
        }

        uint outcome = 4;
        var error = FileOperationCancelledError;
        if (!canceled)
        {
            var failed = 0;
            error = 0;
            for (var index = 0; index < operation.Sources.Length; index++)
            {
                try
                {
                    RunFileOperationItem(operation, index);
                }
                catch (Exception exception)
                {
                    if (failed++ == 0) error = (uint)exception.HResult & 0xFFFF;
                    Print($"file-op {operation.Id} {operation.Sources[index]}: {exception.Message}");
                }
            }

            outcome = failed == 0 ? 1u : failed < operation.Sources.Length ? 2u : 3u;
        }

        lock (StorageLock)
        {
            _lastFileOperation = operation;
            FileOperationEventFlags = operation.Kind | outcome << 8;
        }

        Print($"file-op {operation.Id} {FileOperationNames[operation.Kind]}: {FileOperationOutcomeNames[outcome]} " +
            $"error {error} (event flags 0x{FileOperationEventFlags:X})");
        if (operation.Id == 0) return;
        if (!InstanceHandles.TryGetValue(operation.CallContext, out var instance))
        {
            Print($"file-op {operation.Id}: no instance for call context {operation.CallContext}");
            return;
        }

        delegate* unmanaged[Stdcall]<ulong, ulong, uint, uint, int> complete = &NativeExports.CompleteFileOperation;
        var result = complete(instance, operation.Id, outcome, error);
        if (result != 0) Print($"file-op {operation.Id} completion: result {result}");
    }

    private static void RunFileOperationItem(FileOperation operation, int index)
    {
        var source = operation.Sources[index];
        var isDirectory = Directory.Exists(source);
        if (operation.Kind == 3)
        {
            if (isDirectory) Directory.Delete(source, recursive: true);
            else if (File.Exists(source)) File.Delete(source);
            else throw new FileNotFoundException($"Could not find '{source}'.");
            return;
        }

        string target;
        if (operation.Kind == 4)
        {
            target = Path.Combine(Path.GetDirectoryName(source) ?? "", operation.NewNames[index]);
        }
        else
        {
            if (operation.CreateDestination) Directory.CreateDirectory(operation.Destination);
            target = Path.Combine(operation.Destination, Path.GetFileName(Path.TrimEndingDirectorySeparator(source)));
        }

        if (operation.Kind == 1 && isDirectory) CopyDirectory(source, target);
        else if (operation.Kind == 1) File.Copy(source, target, overwrite: false);
        else if (isDirectory) Directory.Move(source, target);
        else File.Move(source, target, overwrite: false);
    }

    private static void CopyDirectory(string source, string target)
    {
        if (Directory.Exists(target) || File.Exists(target))
            throw new IOException($"'{target}' already exists.");
        Directory.CreateDirectory(target);
        foreach (var file in Directory.GetFiles(source))
            File.Copy(file, Path.Combine(target, Path.GetFileName(file)));
        foreach (var directory in Directory.GetDirectories(source))
            CopyDirectory(directory, Path.Combine(target, Path.GetFileName(directory)));
    }

    /// <summary>
    /// Describes the last completed operation: its destination (empty for a delete or rename) and
    /// its source paths, each NUL-terminated; BufferTooSmall with both lengths when either does
    /// not fit; Failure when no operation has completed yet.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetFileOperationEvent(nint context, char* destination, int destinationCapacity,
        int* destinationLength, char* sources, int sourcesCapacity, int* sourceCharacters,
        int* sourceCount, int* totalSourceCount)
    {
        FileOperation? operation;
        lock (StorageLock) operation = _lastFileOperation;
        if (operation is null || destinationLength == null || sourceCharacters == null ||
            sourceCount == null || totalSourceCount == null)
        {
            return Failure;
        }

        var packed = string.Concat(operation.Sources.Select(path => path + '\0'));
        *destinationLength = operation.Destination.Length;
        *sourceCharacters = packed.Length;
        *sourceCount = operation.Sources.Length;
        *totalSourceCount = operation.Sources.Length;
        if (operation.Destination.Length > destinationCapacity || packed.Length > sourcesCapacity)
            return BufferTooSmall;
        operation.Destination.CopyTo(new Span<char>(destination, destinationCapacity));
        packed.CopyTo(new Span<char>(sources, sourcesCapacity));
        Print($"file-op event {operation.Id} {FileOperationNames[operation.Kind]}: {operation.Sources.Length} source(s)");
        return Success;
    }

    /// <summary>
    /// Kinds 1-4 are Added, Modified, Removed and Renamed (which carries the new path); 5 refreshes
    /// and 6 rescans a path.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int NotifyFileSystemChange(nint context, uint kind, char* path, int pathLength,
        char* newPath, int newPathLength)
    {
        var text = Text(path, pathLength);
        var newText = Text(newPath, newPathLength);
        if (kind is < 1 or > 6 || text.Length == 0 || (kind == 4) == (newText.Length == 0)) return Failure;
        Print($"change {FileSystemChangeNames[kind]} {text}{(kind == 4 ? " -> " + newText : "")}");
        return Success;
    }

    // Provider file access over the real file system.

    /// <summary>
    /// The host's provider for file access: a drive path such as C:\Source\focus.txt (what the
    /// native smoke run asks for) is served from the data folder's drives/C/Source/focus.txt; any
    /// other path is the local file system's.
    /// </summary>
    private static string ProviderPath(string path) =>
        path.Length > 2 && char.IsAsciiLetter(path[0]) && path[1] == ':' && path[2] == '\\'
            ? Path.Combine([DataDirectory, "drives", path[..1], .. path[3..].Split('\\')])
            : path;

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetRuntimeFileInfo(nint context, char* path, int pathLength,
        NativeRuntimeFileInfo* info, int* found)
    {
        try
        {
            var text = ProviderPath(Text(path, pathLength));
            if (text.Length == 0 || info == null || found == null) return Failure;
            FileSystemInfo item = Directory.Exists(text) ? new DirectoryInfo(text) : new FileInfo(text);
            *found = item.Exists ? 1 : 0;
            if (!item.Exists)
            {
                Print($"file-info {text}: missing");
                return Success;
            }

            *info = new NativeRuntimeFileInfo
            {
                Size = (uint)sizeof(NativeRuntimeFileInfo),
                Flags = (item is DirectoryInfo ? 1u : 0u) | 8u,
                FileSize = item is FileInfo file ? (ulong)file.Length : 0,
                Attributes = (ulong)item.Attributes,
                CreationTime = item.CreationTimeUtc.ToFileTimeUtc(),
                LastAccessTime = item.LastAccessTimeUtc.ToFileTimeUtc(),
                LastWriteTime = item.LastWriteTimeUtc.ToFileTimeUtc(),
            };
            Print($"file-info {text}: {(item is FileInfo ? $"file {info->FileSize} bytes" : "folder")}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("file-info", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ReadRuntimeFile(nint context, char* path, int pathLength, byte* buffer,
        int capacity, int* required)
    {
        try
        {
            var text = ProviderPath(Text(path, pathLength));
            if (required == null || capacity < 0 || !File.Exists(text))
            {
                Print($"read-file {text}: missing");
                return Failure;
            }

            var length = new FileInfo(text).Length;
            *required = (int)Math.Min(length, int.MaxValue);
            if (length > capacity) return BufferTooSmall;
            var bytes = File.ReadAllBytes(text);
            *required = bytes.Length;
            if (bytes.Length > capacity) return BufferTooSmall;
            bytes.CopyTo(new Span<byte>(buffer, capacity));
            Print($"read-file {text}: {bytes.Length} bytes");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("read-file", exception);
        }
    }

    /// <summary>
    /// Opens the file and holds it under a new handle until CloseRuntimeFile; the local path to
    /// read goes into the buffer. BufferTooSmall opens nothing and reports handle 0.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int OpenRuntimeFile(nint context, char* path, int pathLength, char* buffer,
        int capacity, int* required, ulong* handle)
    {
        try
        {
            var text = ProviderPath(Text(path, pathLength));
            if (required == null || handle == null || !File.Exists(text))
            {
                Print($"open-file {text}: missing");
                return Failure;
            }

            *handle = 0;
            var fullPath = Path.GetFullPath(text);
            var result = Reply(fullPath, buffer, capacity, required);
            if (result != Success) return result;
            var stream = new FileStream(fullPath, FileMode.Open, FileAccess.Read, FileShare.Read);
            lock (StorageLock)
            {
                *handle = ++_nextFileHandle;
                OpenFiles.Add(*handle, stream);
            }

            Print($"open-file {*handle} {fullPath}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("open-file", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CloseRuntimeFile(nint context, ulong handle)
    {
        FileStream? stream;
        lock (StorageLock)
        {
            if (!OpenFiles.Remove(handle, out stream)) return Failure;
        }

        stream.Dispose();
        Print($"close-file {handle}");
        return Success;
    }

    /// <summary>
    /// Creates the folder and its missing parents; Failure when something already exists there.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CreateFolder(nint context, char* path, int pathLength)
    {
        try
        {
            var text = Text(path, pathLength);
            if (text.Length == 0 || Directory.Exists(text) || File.Exists(text))
            {
                Print($"create-folder {text}: exists");
                return Failure;
            }

            Directory.CreateDirectory(text);
            Print($"create-folder {text}");
            return Success;
        }
        catch (Exception exception)
        {
            return StorageFailure("create-folder", exception);
        }
    }
}
