/*
 * Exposes one host context object that serves every extension service interface and carries each
 * call across to the native host through the call context held by NativeHostBase. Public members
 * check their arguments first (names, lengths, embedded NULs, enum values, item counts) and then
 * hand packed values to native helpers. Results coming back from the host are checked before use:
 * result codes, required lengths and availability flags must agree with the buffer capacity, and
 * any disagreement becomes an InvalidOperationException rather than a wrong value. Panel snapshots
 * are rebuilt from fixed-size native records whose strings live as offset and length pairs in one
 * shared character buffer. A second, much smaller class gives command-state callbacks their own
 * host context over the same base.
 */
using System;
using System.Buffers;
using System.Collections.Generic;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Xml;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed partial class NativeExtensionContext
    : NativeHostBase,
      IExtensionContext,
      IExtensionHost,
      IPanelService,
      IUserCommandService,
      ISettingsService,
      IDialogService,
      IClipboardService,
      ILaunchService,
      IApplicationConfigService,
      ISessionConfigService,
      IFileOperationService,
      ICommandStateService,
      IFileChangeService,
      IFileAccessService,
      IStatusService
{
    /// <summary>
    /// Result code meaning the supplied buffer was too small; the metadata validators require that
    /// the reported length then exceeds the capacity, so the caller can retry with a larger buffer.
    /// </summary>
    private const int BufferTooSmall = 3;
    /// <summary>
    /// Result code from a settings read, checked before any other code so an oversized document
    /// gets its own message.
    /// </summary>
    private const int SettingsTooLarge = 4;
    private const int MaximumDialogTitleCharacters = 512;
    private const int MaximumDialogMessageCharacters = 64 * 1024;
    private const int MaximumClipboardTextCharacters = 4 * 1024 * 1024;
    private const int MaximumClipboardFiles = 4096;
    private const int MaximumClipboardFileCharacters = 4 * 1024 * 1024;
    private const int MaximumClipboardCaptureAttempts = 3;
    private const int MaximumFileDialogExtensionCharacters = 127;
    private const int MaximumFileDialogFilterCharacters = 127;
    /// <summary>
    /// 32 * 1024 - 1 = 32767 characters, the same bound used for panel, launch, provider and
    /// configuration-name text.
    /// </summary>
    private const int MaximumFileDialogPathCharacters = 32 * 1024 - 1;
    private const int MaximumPromptResultCharacters = 32 * 1024 - 1;
    private const int FileDialogOpen = 1;
    private const int FileDialogSave = 2;
    /// <summary>
    /// Dialog option bits, combinable with bitwise OR.
    /// </summary>
    private const uint FileDialogHideReadOnly = 1;
    private const uint FileDialogOverwritePrompt = 2;
    private const uint FileDialogAddAllFiles = 4;
    private const int MaximumCaptureAttempts = 3;
    private const int MaximumSettingsAttempts = 3;
    private const int MaximumSettingsDocumentBytes = 4 * 1024 * 1024;
    private const int MaximumSettingsDocumentNameCharacters = 128;
    private const uint MaximumSelectedItems = 1024;
    private const uint MaximumSnapshotCharacters = 1024 * 1024;
    /// <summary>
    /// Panel snapshot flag bits, tested with a bitwise AND in ConvertSnapshot; for example Flags =
    /// 7 means available, active and left, with no focused item.
    /// </summary>
    private const uint PanelAvailable = 1;
    private const uint PanelActive = 2;
    private const uint PanelLeft = 4;
    private const uint PanelHasFocusedItem = 8;
    private const uint PanelSelectionTruncated = 16;
    /// <summary>
    /// Per-item flag bits, read in ConvertItem to set the directory, virtual and remote properties.
    /// </summary>
    private const uint ItemDirectory = 1;
    private const uint ItemVirtual = 2;
    private const uint ItemRemote = 4;
    private const int MaximumPanelPathCharacters = 32 * 1024 - 1;
    private const int MaximumLaunchTargetCharacters = 32 * 1024 - 1;
    private const int MaximumConfigurationNameCharacters = 32 * 1024 - 1;
    private const int MaximumConfigurationValueCharacters = 64 * 1024;
    private const int MaximumSessionBinaryBytes = 4 * 1024 * 1024;
    private const int InitialServiceTextBufferCharacters = 1024;
    private const uint PanelActionNewTab = 1;
    private const int PanelActionNavigate = 1;
    private const int PanelActionRefresh = 2;
    private const int PanelActionActivate = 3;
    private const int PanelActionFocusItem = 4;
    private const int PanelActionActivateTab = 6;
    private const int PanelActionCloseTab = 7;
    private const uint PanelSelectionSelect = 1u;
    private const uint PanelSelectionUnselect = 2u;
    private const uint PanelSelectionSelectAll = 3u;
    private const uint PanelSelectionClear = 4u;
    private const uint PanelSelectionInvert = 5u;
    private const uint PanelTabActive = 1u;
    private const uint PanelTabLocked = 2u;
    private const int MaximumPanelTabs = 256;
    private const int PanelTextPath = 1;
    private const int PanelTextFocusedItem = 2;
    private const uint PanelTextFullPath = 1;
    private const int ApplicationConfigSave = 1;
    private const int ApplicationConfigIsChanged = 2;
    private const int SessionBoolean = 1;
    private const int SessionUInt32 = 2;
    private const int SessionString = 3;
    private const int SessionBinary = 4;
    private const uint FileOperationCopy = 1u;
    private const uint FileOperationMove = 2u;
    private const uint FileOperationDelete = 3u;
    private const uint FileOperationRename = 4u;
    private const int MaximumFileOperationItems = 1024;
    private const int MaximumFileOperationCharacters = 1024 * 1024;
    private const int MaximumFileOperationPathCharacters = 4095;
    private const int MaximumProviderPathCharacters = 32 * 1024 - 1;
    private const int MaximumRuntimeFileBytes = 16 * 1024 * 1024;
    /// <summary>
    /// Sent in the same kind argument of SendFileSystemChange that Notify fills with a cast
    /// FileSystemChangeKind value.
    /// </summary>
    private const uint FileSystemChangeRefreshPath = 5u;
    private const uint FileSystemChangeRescanPath = 6u;
    private const uint FileItemValid = 0x8;
    private readonly NativeExports.ManagedInstance _instance;

    /// <summary>
    /// The dependencies are stored as given, with no null checks; the call context goes to the base
    /// class, which carries the native calls.
    /// </summary>
    public NativeExtensionContext(
        NativeExports.ManagedInstance instance,
        nint callContext,
        IUiDispatcher uiDispatcher,
        IWindowService windowService,
        IExtensionLifetime lifetime)
        : base(callContext)
    {
        _instance = instance;
        Ui = uiDispatcher;
        Windows = windowService;
        Lifetime = lifetime;
    }

    public IUiDispatcher Ui { get; }
    public IWindowService Windows { get; }
    public IExtensionLifetime Lifetime { get; }
    /// <summary>
    /// Every service property returns this same object, so all services share one call context and
    /// one set of host state.
    /// </summary>
    public IPanelService Panels => this;
    public IUserCommandService UserCommands => this;
    public ISettingsService Settings => this;
    public IApplicationConfigService ApplicationConfig => this;
    public ISessionConfigService SessionConfig => this;
    public IDialogService Dialogs => this;
    public IClipboardService Clipboard => this;
    public ILaunchService Launcher => this;
    public IFileOperationService FileOperations => this;
    public IFileChangeService FileChanges => this;
    public IFileAccessService Files => this;
    public IStatusService Status => this;
    public ICommandStateService CommandStates => this;

    public string? GetPath(PanelReference panel)
    {
        // A path query passes no flags, while the focused-item query below may set
        // PanelTextFullPath.
        return GetPanelText(panel, PanelTextPath, 0);
    }

    public string? GetFocusedItem(PanelReference panel, bool fullPath = true)
    {
        return GetPanelText(panel, PanelTextFocusedItem, fullPath ? PanelTextFullPath : 0);
    }

    public T Load<T>(string name, T defaultValue)
    {
        // The name is checked before any host read. A null read means no stored document, which
        // returns defaultValue; otherwise the text is JSON-deserialized, so a stored JSON null
        // yields default(T), not defaultValue.
        ValidateSettingsDocumentName(name);
        var value = ReadSettings(name);
        return value is null ? defaultValue : JsonSerializer.Deserialize<T>(value)!;
    }

    public void Refresh(PanelReference panel)
    {
        RunSimplePanelAction(panel, PanelActionRefresh, "refresh");
    }

    public void Activate(PanelReference panel)
    {
        RunSimplePanelAction(panel, PanelActionActivate, "activation");
    }

    public void SelectItems(PanelReference panel, IReadOnlyList<string> paths)
    {
        SetSelection(panel, paths, PanelSelectionSelect, "selection");
    }

    public void UnselectItems(PanelReference panel, IReadOnlyList<string> paths)
    {
        SetSelection(panel, paths, PanelSelectionUnselect, "unselection");
    }

    /// <summary>
    /// Whole-panel selection commands reuse SetSelection with an empty path list and differ only in
    /// the operation code.
    /// </summary>
    public void SelectAll(PanelReference panel) =>
        SetSelection(panel, [], PanelSelectionSelectAll, "select all");

    public void ClearSelection(PanelReference panel) =>
        SetSelection(panel, [], PanelSelectionClear, "clear selection");

    public void InvertSelection(PanelReference panel) =>
        SetSelection(panel, [], PanelSelectionInvert, "invert selection");

    public void ActivateTab(PanelReference panel, int tabIndex)
    {
        RunTabAction(panel, tabIndex, PanelActionActivateTab, "tab activation");
    }

    public void CloseTab(PanelReference panel, int tabIndex)
    {
        RunTabAction(panel, tabIndex, PanelActionCloseTab, "tab close");
    }

    public int GetInt32(
        string elementPath,
        string name,
        int defaultValue = 0,
        bool create = false)
    {
        // The default is formatted as invariant text and passed as GetString's fallback, and the
        // returned text is then parsed. For example, with default 5 a stored "-12" gives -12,
        // while a stored "abc" fails to parse and gives 5.
        var text = defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return int.TryParse(
            ((IApplicationConfigService)this).GetString(elementPath, name, text, create),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : defaultValue;
    }

    /// <summary>
    /// Implemented explicitly because the public GetUInt32 below belongs to the session
    /// configuration service. A stored negative value such as "-1" fails uint parsing and returns
    /// defaultValue.
    /// </summary>
    uint IApplicationConfigService.GetUInt32(
        string elementPath,
        string name,
        uint defaultValue,
        bool create)
    {
        var text = defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        return uint.TryParse(
            ((IApplicationConfigService)this).GetString(elementPath, name, text, create),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : defaultValue;
    }

    long IApplicationConfigService.GetInt64(
        string elementPath,
        string name,
        long defaultValue,
        bool create)
    {
        var text = defaultValue.ToString(System.Globalization.CultureInfo.InvariantCulture);
        // Uses the same fallback-text pattern as GetInt32, so an unparsable or out-of-range value
        // gives defaultValue.
        return long.TryParse(
            ((IApplicationConfigService)this).GetString(elementPath, name, text, create),
            System.Globalization.NumberStyles.Integer,
            System.Globalization.CultureInfo.InvariantCulture,
            out var value)
            ? value
            : defaultValue;
    }

    void IApplicationConfigService.SetString(string elementPath, string name, string value)
    {
        WriteApplicationConfig(elementPath, name, value);
    }

    /// <summary>
    /// Numbers are written with the invariant culture so the invariant parsing in the getters
    /// always reads them back unchanged, whatever the current culture.
    /// </summary>
    void IApplicationConfigService.SetInt32(string elementPath, string name, int value)
    {
        WriteApplicationConfig(
            elementPath,
            name,
            value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    void IApplicationConfigService.SetUInt32(string elementPath, string name, uint value)
    {
        WriteApplicationConfig(
            elementPath,
            name,
            value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    void IApplicationConfigService.SetInt64(string elementPath, string name, long value)
    {
        WriteApplicationConfig(
            elementPath,
            name,
            value.ToString(System.Globalization.CultureInfo.InvariantCulture));
    }

    /// <summary>
    /// The same native state call serves both the query and the save; the operation code picks
    /// which, and the argument carries the force flag.
    /// </summary>
    public bool IsChanged => GetApplicationConfigState(ApplicationConfigIsChanged, 0);

    public void Save(bool force = false)
    {
        GetApplicationConfigState(ApplicationConfigSave, force ? 1u : 0u);
    }

    public bool GetBoolean(
        string key,
        string name,
        bool defaultValue = false,
        bool history = false)
    {
        // The value starts as the default and is passed by ref, so whatever ReadSessionScalar
        // leaves in it is returned; any nonzero number reads as true.
        var value = defaultValue ? 1u : 0u;
        ReadSessionScalar(SessionBoolean, key, name, history, ref value);
        return value != 0;
    }

    public uint GetUInt32(
        string key,
        string name,
        uint defaultValue = 0,
        bool history = false)
    {
        var value = defaultValue;
        ReadSessionScalar(SessionUInt32, key, name, history, ref value);
        return value;
    }

    string ISessionConfigService.GetString(string key, string name, bool history)
    {
        // Both key and name must be non-empty, free of NULs and at most 32767 characters before
        // the string read is attempted.
        ValidateSessionKey(key, nameof(key));
        ValidateSessionKey(name, nameof(name));
        return ReadSessionString(key, name, history);
    }

    public void SetBoolean(string key, string name, bool value, bool history = false)
    {
        // Scalar session values travel as a uint beside an empty byte span, while binary values
        // travel in the span with a zero scalar; booleans are encoded as 1 or 0.
        WriteSessionValue(
            SessionBoolean,
            key,
            name,
            history,
            ReadOnlySpan<byte>.Empty,
            value ? 1u : 0u);
    }

    public void SetUInt32(string key, string name, uint value, bool history = false)
    {
        WriteSessionValue(SessionUInt32, key, name, history, ReadOnlySpan<byte>.Empty, value);
    }

    void ISessionConfigService.SetString(
        string key,
        string name,
        string value,
        bool history)
    {
        // An empty string is allowed here, unlike an empty binary value; the limit is 64 * 1024
        // characters with no embedded NUL.
        ArgumentNullException.ThrowIfNull(value);
        ValidateText(value, MaximumConfigurationValueCharacters, nameof(value));
        WriteSessionString(key, name, value, history);
    }

    public void SetBytes(string key, string name, ReadOnlySpan<byte> value, bool history = false)
    {
        // Binary values must hold 1 to 4 * 1024 * 1024 = 4194304 bytes; both bounds are checked
        // before anything is sent.
        if (value.IsEmpty)
        {
            throw new ArgumentException(
                "A binary session value cannot be empty.",
                nameof(value));
        }

        if (value.Length > MaximumSessionBinaryBytes)
        {
            throw new ArgumentException(
                $"Binary session values cannot exceed {MaximumSessionBinaryBytes} bytes.",
                nameof(value));
        }

        WriteSessionValue(SessionBinary, key, name, history, value, 0);
    }

    /// <summary>
    /// Checks the host's reply to a text read against the buffer that was offered. The result must
    /// be 0 or BufferTooSmall, available must be 0 or 1, and the length must lie within
    /// 0..maximumLength and be 0 whenever nothing is available. On success the text must fit the
    /// capacity; on BufferTooSmall the value must be available and longer than the capacity.
    /// </summary>
    private static void ValidateServiceTextMetadata(
        int result,
        int requiredLength,
        int available,
        int capacity,
        int maximumLength = MaximumConfigurationValueCharacters)
    {
        // For example, with capacity 1024 a reply of (3, 1500, 1) is valid and asks for a retry,
        // (0, 1500, 1) is rejected because success cannot exceed the buffer, and (3, 800, 1) is
        // rejected because the text would have fitted.
        var resultIsValid = result == 0 ||
            result == BufferTooSmall;
        var availabilityIsValid = available is 0 or 1;
        var lengthIsValid = requiredLength >= 0 && requiredLength <= maximumLength;
        var valueAvailabilityIsConsistent = available == 1 || requiredLength == 0;
        var resultMatchesCapacity = result == BufferTooSmall ||
            requiredLength <= capacity;
        var bufferTooSmallMatchesRequiredLength = result != BufferTooSmall ||
            (available == 1 &&
                requiredLength > capacity);
        if (!resultIsValid || !availabilityIsValid || !lengthIsValid ||
            !valueAvailabilityIsConsistent || !resultMatchesCapacity ||
            !bufferTooSmallMatchesRequiredLength)
        {
            // This is a service contract failure, not a normal missing-value.
            throw new InvalidOperationException("Native text service returned invalid metadata.");
        }
    }

    /// <summary>
    /// Same checks as ValidateServiceTextMetadata, with the availability flag read as success; a
    /// read that reports no value is then turned into an error instead of an empty result.
    /// </summary>
    private static void ValidateSessionTextMetadata(
        int result,
        int requiredLength,
        int succeeded,
        int capacity)
    {
        ValidateServiceTextMetadata(result, requiredLength, succeeded, capacity);
        if (succeeded == 0)
        {
            throw new InvalidOperationException("Native session configuration read failed.");
        }
    }

    /// <summary>
    /// Only 0 and 1 are accepted; any other integer from the host counts as a contract failure, not
    /// as true.
    /// </summary>
    private static void ValidateBooleanMetadata(int value, string operation)
    {
        if (value != 0 && value != 1)
        {
            throw new InvalidOperationException($"{operation} returned invalid metadata.");
        }
    }

    /// <summary>
    /// Zero means success; any other result is reported with its numeric code.
    /// </summary>
    private static void ThrowSessionFailure(string operation, int result)
    {
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native session configuration {operation} failed with result {result}.");
        }
    }

    /// <summary>
    /// Null always throws ArgumentNullException; allowEmpty only decides whether the empty string
    /// passes. Length and NUL checks apply either way.
    /// </summary>
    private static void ValidateConfigurationKey(
        string value,
        string parameterName,
        bool allowEmpty)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        if ((!allowEmpty && value.Length == 0) ||
            value.Length > MaximumConfigurationNameCharacters ||
            value.Contains('\0'))
        {
            throw new ArgumentException(
                $"Configuration names cannot contain NUL characters or exceed {MaximumConfigurationNameCharacters} characters.",
                parameterName);
        }
    }

    /// <summary>
    /// An empty element path is accepted as it stands. Otherwise every segment between slashes must
    /// be an XML NCName, so "Panels/Left" passes, while "a//b", "/a" and "x:y" fail because of an
    /// empty segment or a colon.
    /// </summary>
    private static void ValidateApplicationConfigElementPath(string value, string parameterName)
    {
        ValidateConfigurationKey(value, parameterName, allowEmpty: true);
        if (value.Length == 0)
            return;

        foreach (var element in value.Split('/'))
            ValidateXmlName(element, parameterName, "configuration element path");
    }

    private static void ValidateApplicationConfigName(string value, string parameterName)
    {
        ValidateConfigurationKey(value, parameterName, allowEmpty: false);
        ValidateXmlName(value, parameterName, "configuration attribute name");
    }

    /// <summary>
    /// VerifyNCName throws an XmlException for a malformed name; it is rethrown as an
    /// ArgumentException for the caller's parameter, with the original as the inner exception.
    /// </summary>
    private static void ValidateXmlName(string value, string parameterName, string description)
    {
        try
        {
            XmlConvert.VerifyNCName(value);
        }
        catch (XmlException exception)
        {
            throw new ArgumentException(
                $"The {description} must contain valid XML names.",
                parameterName,
                exception);
        }
    }

    private static void ValidateSessionKey(string value, string parameterName)
    {
        ValidateConfigurationKey(value, parameterName, allowEmpty: false);
    }

    /// <summary>
    /// Only the two named panel values are accepted; any other integer cast to PanelReference
    /// throws before reaching the host.
    /// </summary>
    private static void ValidatePanel(PanelReference panel)
    {
        if (panel is not (PanelReference.Source or PanelReference.Target))
            throw new ArgumentOutOfRangeException(nameof(panel));
    }

    private static void ThrowPanelActionFailure(string operation, int result)
    {
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native panel {operation} failed with result {result}.");
        }
    }

    /// <summary>
    /// Works like the text validator, but with a found flag and a 4 * 1024 * 1024 byte limit.
    /// SettingsTooLarge and unknown result codes are reported before the metadata consistency
    /// checks run.
    /// </summary>
    private static void ValidateSettingsReadMetadata(
        int result,
        int requiredLength,
        int found,
        int bufferCapacity)
    {
        if (result == SettingsTooLarge)
        {
            throw new InvalidOperationException(
                "The settings document exceeds the host size limit.");
        }

        if (result is not 0
            and not BufferTooSmall)
        {
            ThrowSettingsFailure("read", result);
        }

        var foundIsValid = found is 0 or 1;
        var lengthIsValid = requiredLength is >= 0 and <= MaximumSettingsDocumentBytes;
        var foundMatchesLength = found == 1 || requiredLength == 0;
        var successFitsBuffer = result != 0 || requiredLength <= bufferCapacity;
        var bufferTooSmallIsConsistent =
            result != BufferTooSmall || (found == 1 && requiredLength > bufferCapacity);
        if (!foundIsValid || !lengthIsValid || !foundMatchesLength || !successFitsBuffer ||
            !bufferTooSmallIsConsistent)
        {
            throw new InvalidOperationException("Native settings read returned invalid metadata.");
        }
    }

    /// <summary>
    /// The whitespace check runs first, so name[0] always exists. Names of 1 to 128 characters are
    /// allowed: "my.settings-1" passes, while ".hidden", "a/b" and "Ä" fail on the first character
    /// or on a disallowed one.
    /// </summary>
    private static void ValidateSettingsDocumentName(string name)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(name);
        if (name.Length > MaximumSettingsDocumentNameCharacters ||
            !IsAsciiLetterOrDigit(name[0]) ||
            name.Any(character => !IsSettingsDocumentNameCharacter(character)))
        {
            throw new ArgumentException(
                "Settings document names must start with an ASCII letter or digit and contain only letters, digits, dot, hyphen, or underscore.",
                nameof(name));
        }
    }

    /// <summary>
    /// Only ASCII ranges count, unlike char.IsLetterOrDigit, which also accepts letters from other
    /// scripts.
    /// </summary>
    private static bool IsAsciiLetterOrDigit(char value)
    {
        return value is >= 'A' and <= 'Z' or >= 'a' and <= 'z' or >= '0' and <= '9';
    }

    private static bool IsSettingsDocumentNameCharacter(char value)
    {
        return IsAsciiLetterOrDigit(value) || value is '-' or '.' or '_';
    }

    private static void ThrowSettingsFailure(string operation, int result)
    {
        if (result != 0)
        {
            throw new InvalidOperationException(
                $"Native settings {operation} failed with result {result}.");
        }
    }

    public string? ShowOpenFileDialog(FileDialogOptions? options = null)
    {
        // Null options are replaced with a default FileDialogOptions, so the shared helper never
        // sees null.
        return ShowFileDialog(FileDialogOpen, options ?? new FileDialogOptions());
    }

    public string? ShowSaveFileDialog(FileDialogOptions? options = null)
    {
        return ShowFileDialog(FileDialogSave, options ?? new FileDialogOptions());
    }

    public string? PromptText(TextPromptOptions options)
    {
        // Text and password prompts share one helper and differ only in the boolean passed to it.
        return ShowTextPrompt(options, false);
    }

    public string? PromptPassword(TextPromptOptions options)
    {
        return ShowTextPrompt(options, true);
    }

    public IFileOperationTicket Copy(
        IReadOnlyList<string> sourcePaths,
        string destinationDirectory,
        FileOperationOptions options = FileOperationOptions.None)
    {
        return StartFileOperation(
            FileOperationCopy,
            sourcePaths,
            destinationDirectory,
            newNames: null,
            ToNativeFileOperationFlags(options));
    }

    public IFileOperationTicket Move(
        IReadOnlyList<string> sourcePaths,
        string destinationDirectory,
        FileOperationOptions options = FileOperationOptions.None)
    {
        return StartFileOperation(
            FileOperationMove,
            sourcePaths,
            destinationDirectory,
            newNames: null,
            ToNativeFileOperationFlags(options));
    }

    /// <summary>
    /// Only CreateDestinationDirectory is accepted; any other set bit throws, and the empty set
    /// maps to 0.
    /// </summary>
    private static uint ToNativeFileOperationFlags(FileOperationOptions options)
    {
        const FileOperationOptions supportedOptions =
            FileOperationOptions.CreateDestinationDirectory;
        if ((options & ~supportedOptions) != 0)
        {
            throw new ArgumentOutOfRangeException(
                nameof(options),
                "The file-operation options are not supported.");
        }

        return options.HasFlag(FileOperationOptions.CreateDestinationDirectory)
            ? 0x10000u
            : 0;
    }

    /// <summary>
    /// Static so that disposal code can release a handle without holding a context. The posted
    /// callback casts the dispatcher's context to NativeExtensionContext and closes the handle on
    /// the UI thread. When Post throws, the handle is not closed by this call.
    /// </summary>
    internal static void ReleaseRuntimeFile(IUiDispatcher ui, ulong handle)
    {
        // The bounded UI pump may already have stopped during host shutdown;
        // that is acceptable for disposal-only cleanup.
        try
        {
            ui.Post(context => ((NativeExtensionContext)context).CloseRuntimeFile(handle));
        }
        catch (ObjectDisposedException)
        {
        }
        catch (InvalidOperationException)
        {
        }
    }

    public IFileOperationTicket Delete(IReadOnlyList<string> sourcePaths)
    {
        // Delete sends an empty destination and no flags, because the native request has the same
        // shape as copy and move.
        return StartFileOperation(
            FileOperationDelete,
            sourcePaths,
            destinationDirectory: string.Empty,
            newNames: null,
            0);
    }

    public IFileOperationTicket Rename(IReadOnlyList<FileRenameRequest> items)
    {
        ArgumentNullException.ThrowIfNull(items);
        // Copying to an array fixes the count and entries. From 1 to 1024 items are allowed, a
        // null entry throws against items, and the paths and names are split into parallel arrays
        // at the same index without checking their content here.
        var requests = items.ToArray();
        if (requests.Length is < 1 or > MaximumFileOperationItems)
        {
            throw new ArgumentException(
                $"A rename request must contain 1-{MaximumFileOperationItems} items.",
                nameof(items));
        }

        var sourcePaths = new string[requests.Length];
        var newNames = new string[requests.Length];
        for (var index = 0; index < requests.Length; index++)
        {
            var request = requests[index];
            ArgumentNullException.ThrowIfNull(request, nameof(items));
            sourcePaths[index] = request.SourcePath;
            newNames[index] = request.NewName;
        }

        return StartFileOperation(
            FileOperationRename,
            sourcePaths,
            string.Empty,
            newNames,
            0);
    }

    public void Notify(FileSystemChange change)
    {
        ArgumentNullException.ThrowIfNull(change);
        // Each known kind maps to itself, so an undefined value cast to FileSystemChangeKind is
        // rejected before it is cast to uint for the host.
        var kind = change.Kind switch
        {
            FileSystemChangeKind.Added => FileSystemChangeKind.Added,
            FileSystemChangeKind.Modified => FileSystemChangeKind.Modified,
            FileSystemChangeKind.Removed => FileSystemChangeKind.Removed,
            FileSystemChangeKind.Renamed => FileSystemChangeKind.Renamed,
            _ => throw new ArgumentOutOfRangeException(nameof(change)),
        };
        SendFileSystemChange((uint)kind, change.Path, change.NewPath);
    }

    public void RefreshPath(string path)
    {
        // Refresh and rescan carry only a path, so no new path is sent.
        SendFileSystemChange(FileSystemChangeRefreshPath, path, null);
    }

    public void RescanPath(string path)
    {
        SendFileSystemChange(FileSystemChangeRescanPath, path, null);
    }

    /// <summary>
    /// Zero or negative times mean no time and return null, as do values outside DateTimeOffset's
    /// range. The result keeps the local offset, whereas ConvertFileTime converts to UTC.
    /// </summary>
    private static DateTimeOffset? FromFileTime(long value)
    {
        if (value <= 0)
            return null;
        try
        {
            return DateTimeOffset.FromFileTime(value);
        }
        catch (ArgumentOutOfRangeException)
        {
            return null;
        }
    }

    /// <summary>
    /// Packs the strings into one NUL-separated block in two passes. The first pass checks each
    /// value (not null or whitespace, at most 4095 characters, no NUL, and no dot segment or
    /// separator when allowSeparators is false) and sums length + 1 with overflow checking, up to
    /// 1024 * 1024 characters. The second pass copies. For example, ["a", "bc"] gives 5 characters:
    /// a\0bc\0.
    /// </summary>
    private static char[] PackFileOperationValues(
        IReadOnlyList<string> values,
        bool allowSeparators,
        string parameterName)
    {
        var characterCount = 0;
        foreach (var value in values)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
            ValidateText(value, MaximumFileOperationPathCharacters, parameterName);
            if (!allowSeparators &&
                (value is "." or ".." ||
                    value.Contains('\\') || value.Contains('/')))
            {
                throw new ArgumentException(
                    "A new item name cannot be a dot segment or contain directory separators.",
                    parameterName);
            }
            characterCount = checked(characterCount + value.Length + 1);
            if (characterCount > MaximumFileOperationCharacters)
            {
                throw new ArgumentException(
                    "The file-operation request exceeds the host size limit.",
                    parameterName);
            }
        }

        // An uninitialized array is enough because the second loop writes every slot: each value
        // fills its length plus one terminator, exactly the total counted above. An empty list
        // gives an empty array.
        var packed = GC.AllocateUninitializedArray<char>(characterCount);
        var position = 0;
        foreach (var value in values)
        {
            value.CopyTo(0, packed, position, value.Length);
            position += value.Length;
            packed[position++] = '\0';
        }
        return packed;
    }

    /// <summary>
    /// The text ends at the first NUL, so a leading NUL gives an empty string; a buffer with no NUL
    /// at all is treated as a host fault.
    /// </summary>
    private static string CopyNullTerminatedText(char[] characters, string operation)
    {
        var length = Array.IndexOf(characters, '\0');
        if (length < 0)
        {
            throw new InvalidOperationException(
                $"Native {operation} returned text without a terminator.");
        }
        return new string(characters, 0, length);
    }

    /// <summary>
    /// Clipboard replies carry a path count instead of an availability flag. Zero paths must pair
    /// with zero characters, the counts are capped at 4096 paths and 4 * 1024 * 1024 characters,
    /// and success and BufferTooSmall are held to the same capacity rules as the text validators.
    /// </summary>
    private static void ValidateClipboardFileMetadata(
        int result,
        int requiredCharacters,
        int pathCount,
        int capacity)
    {
        var resultIsValid = result is 0
            or BufferTooSmall;
        var characterCountIsValid = requiredCharacters is >= 0
            and <= MaximumClipboardFileCharacters;
        var pathCountIsValid = pathCount is >= 0 and <= MaximumClipboardFiles;
        var listMatchesPathCount = (pathCount == 0) == (requiredCharacters == 0);
        var successFitsCapacity = result != 0 ||
            requiredCharacters <= capacity;
        var bufferTooSmallIsConsistent = result != BufferTooSmall ||
            requiredCharacters > capacity;
        if (!resultIsValid || !characterCountIsValid || !pathCountIsValid ||
            !listMatchesPathCount || !successFitsCapacity || !bufferTooSmallIsConsistent)
        {
            throw new InvalidOperationException(
                "Native clipboard file-list metadata is invalid or exceeds the host limits.");
        }
    }

    /// <summary>
    /// Splits exactly pathCount NUL-terminated paths from the first characterCount characters. A
    /// missing terminator (IndexOf returns -1) or an empty path (terminator at position) is
    /// malformed. For example, "ab\0c\0" with count 5 and 2 paths gives "ab" and "c", while 1 path
    /// stops at position 3 and fails the trailing check.
    /// </summary>
    private static IReadOnlyList<string> ConvertClipboardFiles(
        char[] characters,
        int characterCount,
        int pathCount)
    {
        var files = new string[pathCount];
        var position = 0;
        for (var index = 0; index < files.Length; index++)
        {
            var terminator = Array.IndexOf(characters, '\0', position, characterCount - position);
            if (terminator <= position)
            {
                throw new InvalidOperationException(
                    "Native clipboard file-list data is malformed.");
            }
            files[index] = new string(characters, position, terminator - position);
            position = terminator + 1;
        }

        if (position != characterCount)
        {
            throw new InvalidOperationException(
                "Native clipboard file-list data contains trailing characters.");
        }
        return files;
    }

    /// <summary>
    /// Callers handle null beforehand; this check only enforces the length limit and rejects
    /// embedded NULs.
    /// </summary>
    private static void ValidateText(string value, int maximumLength, string parameterName)
    {
        if (value.Length > maximumLength || value.Contains('\0'))
        {
            throw new ArgumentException(
                $"Text cannot contain embedded NUL characters or exceed {maximumLength} characters.",
                parameterName);
        }
    }

    /// <summary>
    /// The reported size may be larger than the managed struct but never smaller. The panel must
    /// echo the request, at most 1024 items may be returned, the total selection may exceed the
    /// returned count (truncation) but never fall below it, and the string data is capped at 1024 *
    /// 1024 characters.
    /// </summary>
    private static unsafe void ValidateSnapshotRequirements(
        NativePanelSnapshot snapshot,
        PanelReference requestedPanel)
    {
        var sizeIsValid = snapshot.Size >= (uint)sizeof(NativePanelSnapshot);
        var panelMatchesRequest = snapshot.Panel == (uint)requestedPanel;
        var selectedCountIsValid = snapshot.SelectedItemCount <= MaximumSelectedItems;
        var selectedMetadataIsConsistent = snapshot.TotalSelectedItemCount >=
            snapshot.SelectedItemCount;
        var characterCountIsValid = snapshot.RequiredCharacterCount <= MaximumSnapshotCharacters;
        if (!sizeIsValid || !panelMatchesRequest || !selectedCountIsValid ||
            !selectedMetadataIsConsistent || !characterCountIsValid)
        {
            throw new InvalidOperationException(
                "Native panel snapshot metadata is invalid or exceeds the host limits.");
        }
    }

    private static PanelSnapshot ConvertSnapshot(
        NativePanelSnapshot snapshot,
        NativePanelFileItemSnapshot[] nativeItems,
        char[] characters,
        PanelReference requestedPanel)
    {
        // Counts from the host are rechecked against the arrays actually supplied, so later
        // indexing and offsets cannot run past them.
        var buffersAreLargeEnough = snapshot.SelectedItemCount <= nativeItems.Length &&
            snapshot.RequiredCharacterCount <= characters.Length;
        if (!buffersAreLargeEnough)
        {
            throw new InvalidOperationException(
                "Native panel snapshot exceeded the supplied buffers.");
        }

        // The checked cast cannot overflow here, since the count is already known to be no larger
        // than nativeItems.Length.
        var items = new PanelFileItemSnapshot[checked((int)snapshot.SelectedItemCount)];
        for (var index = 0; index < items.Length; index++)
        {
            items[index] = ConvertItem(nativeItems[index], characters);
        }

        // The focused record is read only when its flag is set; otherwise its fields are ignored
        // and null is returned.
        var focusedItem = (snapshot.Flags & PanelHasFocusedItem) != 0
            ? ConvertItem(snapshot.FocusedItem, characters)
            : null;
        return new PanelSnapshot(
            requestedPanel,
            (snapshot.Flags & PanelLeft) != 0 ? PanelSide.Left : PanelSide.Right,
            (snapshot.Flags & PanelActive) != 0,
            (snapshot.Flags & PanelAvailable) != 0,
            ReadString(characters, snapshot.CurrentPathOffset, snapshot.CurrentPathLength),
            focusedItem,
            Array.AsReadOnly(items),
            snapshot.TotalSelectedItemCount,
            (snapshot.Flags & PanelSelectionTruncated) != 0);
    }

    /// <summary>
    /// Each item record is size-checked on its own. Its name and full path are taken from the
    /// shared character buffer by offset, attributes are cast directly, and times go through
    /// ConvertFileTime.
    /// </summary>
    private static unsafe PanelFileItemSnapshot ConvertItem(
        NativePanelFileItemSnapshot item,
        char[] characters)
    {
        var sizeIsValid = item.Size >= (uint)sizeof(NativePanelFileItemSnapshot);
        if (!sizeIsValid)
        {
            throw new InvalidOperationException(
                "Native panel file-item metadata has an invalid size.");
        }

        return new PanelFileItemSnapshot(
            ReadString(characters, item.NameOffset, item.NameLength),
            ReadString(characters, item.FullPathOffset, item.FullPathLength),
            item.FileSize,
            (FileAttributes)item.WindowsAttributes,
            (item.Flags & ItemDirectory) != 0,
            (item.Flags & ItemVirtual) != 0,
            (item.Flags & ItemRemote) != 0,
            ConvertFileTime(item.CreationTime),
            ConvertFileTime(item.LastAccessTime),
            ConvertFileTime(item.LastWriteTime));
    }

    /// <summary>
    /// The sum is taken in ulong so a uint overflow cannot wrap into range: offset 0xFFFFFFFF with
    /// length 2 would wrap to 1 in uint. With 100 characters, offset 90 with length 10 passes,
    /// while length 11 throws. Lengths are explicit, so no terminator is expected.
    /// </summary>
    private static string ReadString(char[] characters, uint offset, uint length)
    {
        if ((ulong)offset + length > (ulong)characters.Length)
        {
            throw new InvalidOperationException(
                "Native panel snapshot contains an invalid string range.");
        }

        return length == 0 ? string.Empty : new string(characters, checked((int)offset), checked((int)length));
    }

    /// <summary>
    /// Zero or negative file times mean the time is absent; valid values are returned in UTC so
    /// every snapshot time has the same offset.
    /// </summary>
    private static DateTimeOffset? ConvertFileTime(long fileTime)
    {
        if (fileTime <= 0)
            return null;
        try
        {
            return DateTimeOffset.FromFileTime(fileTime).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            // A malformed native metadata value should not invalidate the
            // whole panel snapshot; omit the optional scalar instead.
            return null;
        }
    }
}

/// <summary>
/// Gives command-state callbacks a host context of their own. It only passes the call context to
/// NativeHostBase and adds no state or services.
/// </summary>
internal sealed class NativeCommandStateContext
    : NativeHostBase,
      ICommandStateContext,
      IExtensionHost
{
    public NativeCommandStateContext(nint callContext)
        : base(callContext)
    {
    }
}
