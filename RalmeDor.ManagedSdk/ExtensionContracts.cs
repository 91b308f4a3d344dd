/*
 * Defines the contract between a host application and managed extensions: plain enums and a theme
 * record carried as data, interfaces an extension implements, and service interfaces the host
 * hands it. An extension implements IApplicationExtension. Register receives
 * IExtensionRegistration, whose sub-registries accept definition objects. Initialize and
 * ExecuteCommand receive IExtensionContext, which gathers the runtime services. Both registration
 * and context inherit IExtensionHost, so localization, theme, logging and host information can be
 * reached in either phase. Optional behaviors are separate handler interfaces, and each call to
 * them passes the context or a state context.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace RalmeDor.ManagedSdk;

/// <summary>
/// Positional record, so equality compares all nineteen components in turn: five scalar or font
/// values and fourteen HostColor values, with HostColor's own equality deciding the colors. `with`
/// expressions give altered copies without changing the original.
/// </summary>
public sealed record VisualThemeSnapshot(
    bool IsDarkMode,
    double DpiScaleX,
    double DpiScaleY,
    string FontFamily,
    double FontSizePoints,
    HostColor WindowBackground,
    HostColor WindowText,
    HostColor DialogBackground,
    HostColor DialogText,
    HostColor ControlBackground,
    HostColor ControlText,
    HostColor Border,
    HostColor HighlightBackground,
    HostColor HighlightText,
    HostColor DisabledText,
    HostColor Accent,
    HostColor AccentText,
    HostColor TooltipBackground,
    HostColor TooltipText);

public enum ApplicationMenu
{
    Tools = 1,
    Toolbar = 2
}

/// <summary>
/// Composites are unions of the single bits. AnySelection is 1|2 = 3 and ExplorerPanel is 1|2|4 =
/// 7. A test such as (target &amp; PanelBackground) != 0 is true for ExplorerPanel but false for
/// AnySelection.
/// </summary>
[Flags]
public enum ContextMenuTarget
{
    None = 0,
    Files = 1 << 0,
    Folders = 1 << 1,
    PanelBackground = 1 << 2,
    AnySelection = Files | Folders,
    ExplorerPanel = Files | Folders | PanelBackground
}

public enum CustomCommandContentKind
{
    None = 0,
    FocusedFileItem = 1,
    SelectedFileItems = 2,
    FilePath = 3,
    FolderPath = 4,
    Path = 5
}

public enum CustomCommandContentSource
{
    Source = 0,
    Target = 1
}

/// <summary>
/// Each option is a separate bit from 1 to 16, so any mix can be combined. For example, Quiet|NoUi
/// = 8|16 = 24.
/// </summary>
[Flags]
public enum CustomCommandExecutionOptions
{
    None = 0,
    RunIndividually = 1 << 0,
    ConfirmBeforeRun = 1 << 1,
    ContinueOnError = 1 << 2,
    Quiet = 1 << 3,
    NoUi = 1 << 4
}

public enum CustomCommandOptionKind
{
    Boolean = 1,
    Text = 2,
    Number = 3,
    Color = 4
}

/// <summary>
/// Any is 0, so an unassigned or default CustomCommandTarget reads as Any.
/// </summary>
public enum CustomCommandTarget
{
    Any = 0,
    NewInstance = 1,
    ActiveInstance = 2,
    InactiveInstance = 3,
    FocusedInstance = 4
}

public enum ExtensionLogLevel
{
    Debug = 1,
    Information = 2,
    Warning = 3,
    Error = 4
}

public enum ExtensionProgressUnit
{
    Items = 1,
    Bytes = 2
}

public enum FileHandlerKind
{
    Viewer = 1,
    Editor = 2,
    Launcher = 3
}

[Flags]
public enum FileHandlerOptions
{
    None = 0,
    Recommended = 1 << 0
}

public enum FileOperationKind
{
    Copy = 1,
    Move = 2,
    Delete = 3,
    Rename = 4
}

[Flags]
public enum FileOperationOptions
{
    None = 0,
    OverwriteExisting = 1 << 0,
    CreateDestinationDirectory = 1 << 1
}

/// <summary>
/// Numbering starts at 1, so default(FileOperationOutcome), which is 0, matches no named outcome.
/// An uninitialized value falls into no case of a switch over these members. The enums above that
/// also start at 1 behave the same way.
/// </summary>
public enum FileOperationOutcome
{
    Succeeded = 1,
    PartiallySucceeded = 2,
    Failed = 3,
    Canceled = 4,
    Rejected = 5
}

public enum FilePropertyAlignment
{
    Left = 0,
    Center = 1,
    Right = 2
}

public enum FilePropertyDataType
{
    String = 1,
    Number = 2,
    Double = 3,
    DateTime = 4
}

public enum FilePropertyExecuteResult
{
    NotHandled = 0,
    Handled = 1,
    HandledAndRefreshItem = 2
}

/// <summary>
/// Eleven independent bits from 1 &lt;&lt; 0 to 1 &lt;&lt; 10, so setting all of them gives 2047.
/// FilesOnly and FoldersOnly are distinct bits and nothing here stops both from being set.
/// </summary>
[Flags]
public enum FilePropertyOptions
{
    None = 0,
    Customizable = 1 << 0,
    Asynchronous = 1 << 1,
    NotInMenu = 1 << 2,
    FilesOnly = 1 << 3,
    FoldersOnly = 1 << 4,
    ClearWhenUpdated = 1 << 5,
    ClearWhenRenamed = 1 << 6,
    DisplayDateAsUtc = 1 << 7,
    FormatAsFileSize = 1 << 8,
    CustomDisplayFormat = 1 << 9,
    Executable = 1 << 10
}

public enum FileSystemChangeKind
{
    Added = 1,
    Modified = 2,
    Removed = 3,
    Renamed = 4
}

/// <summary>
/// Backed by ulong because the bits reach 1 &lt;&lt; 45. The 1UL suffix matters: on an int, 1
/// &lt;&lt; 31 is the sign bit, and 1 &lt;&lt; 32 wraps to 1 because the int shift count is masked
/// to five bits. Without the suffix, ContextMenuState would collide with Logging.
/// </summary>
[Flags]
public enum HostCapabilities : ulong
{
    None = 0,
    Logging = 1UL << 0,
    Commands = 1UL << 1,
    GlobalKeyboard = 1UL << 2,
    ToolsMenu = 1UL << 3,
    PanelSnapshots = 1UL << 4,
    Settings = 1UL << 5,
    Dialogs = 1UL << 6,
    ClipboardText = 1UL << 7,
    UiDispatcher = 1UL << 8,
    PanelActions = 1UL << 9,
    UserCommands = 1UL << 10,
    Localization = 1UL << 11,
    CustomCommands = 1UL << 12,
    ScriptFunctions = 1UL << 13,
    FileProperties = 1UL << 14,
    LaunchTargets = 1UL << 15,
    ApplicationConfig = 1UL << 16,
    SessionConfig = 1UL << 17,
    FileDialogs = 1UL << 18,
    ClipboardFiles = 1UL << 19,
    ContextMenus = 1UL << 20,
    TextPrompts = 1UL << 21,
    FolderPicker = 1UL << 22,
    ThumbnailProviders = 1UL << 23,
    ManagedWindows = 1UL << 24,
    HostPaths = 1UL << 25,
    HostEvents = 1UL << 26,
    ScopedKeyboard = 1UL << 27,
    BackgroundTasks = 1UL << 28,
    FileHandlers = 1UL << 29,
    PanelEvents = 1UL << 30,
    MenuLayout = 1UL << 31,
    ContextMenuState = 1UL << 32,
    VisualTheme = 1UL << 33,
    PanelAutomation = 1UL << 34,
    CommandIcons = 1UL << 35,
    TabContextMenus = 1UL << 36,
    ContextMenuExecution = 1UL << 37,
    FileOperations = 1UL << 38,
    CommandStateInvalidation = 1UL << 39,
    FileSystemNotifications = 1UL << 40,
    ConfigurationCommand = 1UL << 41,
    FileAccess = 1UL << 42,
    Toolbars = 1UL << 43,
    FileOperationEvents = 1UL << 44,
    Status = 1UL << 45
}

/// <summary>
/// Unknown is 0, so a default value reads as Unknown rather than X64.
/// </summary>
public enum HostProcessArchitecture
{
    Unknown = 0,
    X64 = 1
}

public interface IApplicationCloseHandler
{
    bool CanClose(ApplicationCloseRequest request, IApplicationCloseContext context);
}

/// <summary>
/// Values are addressed by an element path plus a name. Each typed getter takes a fallback and a
/// create flag, and the setters mirror the same four types. IsChanged and Save(force) are members
/// of their own, so writing values and persisting them are separate calls.
/// </summary>
public interface IApplicationConfigService
{
    string GetString(
        string elementPath,
        string name,
        string defaultValue = "",
        bool create = false);
    int GetInt32(
        string elementPath,
        string name,
        int defaultValue = 0,
        bool create = false);
    uint GetUInt32(
        string elementPath,
        string name,
        uint defaultValue = 0,
        bool create = false);
    long GetInt64(
        string elementPath,
        string name,
        long defaultValue = 0,
        bool create = false);
    void SetString(string elementPath, string name, string value);
    void SetInt32(string elementPath, string name, int value);
    void SetUInt32(string elementPath, string name, uint value);
    void SetInt64(string elementPath, string name, long value);
    bool IsChanged { get; }
    void Save(bool force = false);
}
/// <summary>
/// Register gets definition registries such as commands, keyboard, menus and file handlers.
/// Initialize and ExecuteCommand get the service-bearing context. Both report their outcome as a
/// bool.
/// </summary>
public interface IApplicationExtension { void Register(IExtensionRegistration registration); bool Initialize(IExtensionContext context); bool ExecuteCommand(string commandId, IExtensionContext context); void Shutdown(); }
/// <summary>
/// Offers only Lifetime, Ui and Windows. It does not derive from IExtensionContext, so no other
/// context services can be reached through it.
/// </summary>
public interface IAsyncCommandContext { IExtensionLifetime Lifetime { get; } IUiDispatcher Ui { get; } IWindowService Windows { get; } }
/// <summary>
/// Text and file lists are independent get/set pairs. SetFiles accepts any enumerable of paths,
/// while GetFiles returns a read-only list.
/// </summary>
public interface IClipboardService
{
    void SetText(string text);
    string GetText();

    IReadOnlyList<string> GetFiles();
    void SetFiles(IEnumerable<string> paths);
}
public interface ICommandRegistration { void Define(CommandDefinition command); }
/// <summary>
/// The provider answers state for one commandId at a time. RequestRefresh on the state service also
/// names a single commandId.
/// </summary>
public interface ICommandStateProvider { CommandState QueryCommandState(string commandId, ICommandStateContext context); }
public interface ICommandStateService { void RequestRefresh(string commandId); }
/// <summary>
/// Context-menu variants receive the ContextMenuInvocation alongside the command id, so handlers
/// can inspect what the menu was opened on.
/// </summary>
public interface IContextMenuCommandHandler { bool ExecuteContextMenuCommand(string commandId, ContextMenuInvocation invocation, IExtensionContext context); }
public interface IContextMenuCommandStateProvider { ContextMenuCommandState QueryContextMenuCommandState(string commandId, ContextMenuInvocation invocation, ICommandStateContext context); }
public interface ICustomCommandHandler { CustomCommandResult ExecuteCustomCommand(CustomCommandInvocation command, IExtensionContext context); }
public interface ICustomCommandNamespaceRegistration { string Name { get; } void Define(CustomCommandDefinition command); }
/// <summary>
/// Custom commands are grouped by namespace. GetOrCreateNamespace returns a registration whose
/// Define adds commands under that Name.
/// </summary>
public interface ICustomCommandRegistration { ICustomCommandNamespaceRegistration GetOrCreateNamespace(string name); }
/// <summary>
/// Every picker and prompt returns string?, so callers must handle null before using the result.
/// ShowMessage has a simple title/message overload and an options overload that returns a
/// MessageDialogResult.
/// </summary>
public interface IDialogService
{
    void ShowMessage(string title, string message);
    MessageDialogResult ShowMessage(MessageDialogOptions options);
    bool Confirm(string title, string message);

    string? ShowOpenFileDialog(FileDialogOptions? options = null);

    string? ShowSaveFileDialog(FileDialogOptions? options = null);

    string? PromptText(TextPromptOptions options);

    string? PromptPassword(TextPromptOptions options);

    string? ShowFolderPicker(FolderPickerOptions? options = null);
}

/// <summary>
/// Gathers the runtime services on top of the inherited IExtensionHost members. Code that holds a
/// context can therefore also log, localize and read the theme or host paths.
/// </summary>
public interface IExtensionContext : IExtensionHost
{
    IExtensionLifetime Lifetime { get; }
    IUiDispatcher Ui { get; }
    IWindowService Windows { get; }
    IPanelService Panels { get; }
    IUserCommandService UserCommands { get; }
    ISettingsService Settings { get; }

    IApplicationConfigService ApplicationConfig { get; }

    ISessionConfigService SessionConfig { get; }

    IDialogService Dialogs { get; }
    IClipboardService Clipboard { get; }
    ILaunchService Launcher { get; }

    IFileOperationService FileOperations { get; }

    IFileChangeService FileChanges { get; }

    IFileAccessService Files { get; }

    IStatusService Status { get; }

    ICommandStateService CommandStates { get; }

    void ShowMessage(string title, string message);
}

/// <summary>
/// Shared base of both the registration object and the context, so these members are available
/// during registration as well as at run time.
/// </summary>
public interface IExtensionHost
{
    ILocalizationService Localization { get; }
    IVisualThemeService VisualTheme { get; }
    void Log(ExtensionLogLevel level, string message);
    HostInformation GetHostInformation();
    HostPaths GetHostPaths();
}

/// <summary>
/// Stopping is the token for cooperative shutdown. RunBackgroundTask passes its delegate a
/// CancellationToken and returns the resulting Task. CreateProgress builds a reporter from a
/// definition.
/// </summary>
public interface IExtensionLifetime
{
    CancellationToken Stopping { get; }
    IExtensionLogger Logger { get; }
    Task RunBackgroundTask(string name, Func<CancellationToken, Task> operation);
    IExtensionProgress CreateProgress(ExtensionProgressDefinition definition);
}
public interface IExtensionLogger { void Log(ExtensionLogLevel level, string message); }
/// <summary>
/// Report takes an absolute ulong position plus an optional item and message. The interface is
/// IDisposable, so a using block scopes the reporter's lifetime.
/// </summary>
public interface IExtensionProgress : IDisposable
{
    bool IsCancellationRequested { get; }
    void Report(ulong current, string? item = null, string? message = null);
    void ThrowIfCancellationRequested();
}

public interface IExtensionRegistration : IExtensionHost
{
    ICommandRegistration Commands { get; }
    IKeyboardRegistration Keyboard { get; }
    IMenuRegistration Menus { get; }
    ICustomCommandRegistration CustomCommands { get; }
    IScriptFunctionRegistration ScriptFunctions { get; }

    IFileHandlerRegistration FileHandlers { get; }
}

/// <summary>
/// ReadAllBytes takes an explicit size cap whose default is 16 * 1024 * 1024 = 16,777,216 bytes.
/// OpenRead returns a Stream, which the caller disposes.
/// </summary>
public interface IFileAccessService
{
    ProviderFileInfo GetInfo(string path);

    byte[] ReadAllBytes(string path, int maximumBytes = 16 * 1024 * 1024);

    Stream OpenRead(string path);
}

public interface IFileChangeService
{
    void Notify(FileSystemChange change);

    void RefreshPath(string path);

    void RescanPath(string path);
}

public interface IFileHandler
{
    bool Open(FileHandlerInvocation invocation, IExtensionContext context);
}
public interface IFileHandlerRegistration { void Define(FileHandlerDefinition handler); }

/// <summary>
/// Copy, Move, Delete and Rename return a ticket instead of a result. CreateFolder alone answers
/// synchronously with a bool. Copy and Move default their options to None.
/// </summary>
public interface IFileOperationService
{
    IFileOperationTicket Copy(
        IReadOnlyList<string> sourcePaths,
        string destinationDirectory,
        FileOperationOptions options = FileOperationOptions.None);

    IFileOperationTicket Move(
        IReadOnlyList<string> sourcePaths,
        string destinationDirectory,
        FileOperationOptions options = FileOperationOptions.None);

    bool CreateFolder(string path);

    IFileOperationTicket Delete(IReadOnlyList<string> sourcePaths);

    IFileOperationTicket Rename(IReadOnlyList<FileRenameRequest> items);
}

/// <summary>
/// Callers can await Completion to get the FileOperationResult or poll IsCompleted.
/// RequestCancellation reports through its bool whether the request was taken.
/// </summary>
public interface IFileOperationTicket
{
    ulong Id { get; }

    Task<FileOperationResult> Completion { get; }

    bool IsCompleted { get; }
    bool RequestCancellation();
}

/// <summary>
/// Mirrors the cancellation pair on IExtensionProgress: a flag for polling and a throwing check for
/// early exit.
/// </summary>
public interface IFilePropertyCancellation
{
    bool IsCancellationRequested { get; }
    void ThrowIfCancellationRequested();
}

/// <summary>
/// Extends the provider context with a Launcher, so only the execution path can open targets, while
/// both paths can log.
/// </summary>
public interface IFilePropertyExecutionContext : IFilePropertyProviderContext
{
    ILaunchService Launcher { get; }
}

public interface IFilePropertyProviderContext
{
    void Log(ExtensionLogLevel level, string message);
}

public interface IFilePropertyRegistration { void Define(FilePropertyDefinition property); }

public interface IHostEventHandler
{
    void OnHostEvent(HostEvent hostEvent, IExtensionContext context);
}
public interface IKeyboardContextRegistration
{
    string Id { get; }
    void Define(KeyboardBindingDefinition binding);
}
/// <summary>
/// Global bindings are defined directly. Scoped bindings go through CreateContext, whose returned
/// registration carries an Id and takes its own Define calls.
/// </summary>
public interface IKeyboardRegistration { void DefineGlobal(GlobalKeyboardBindingDefinition binding); IKeyboardContextRegistration CreateContext(KeyboardContextDefinition context); }

public interface ILaunchService
{
    bool Open(string target);
}
/// <summary>
/// Text and description lookups come in two forms, with or without a moduleId. PutText is the only
/// writer here and always needs a moduleId.
/// </summary>
public interface ILocalizationService
{
    string LanguageCode { get; }
    System.Globalization.CultureInfo UiCulture { get; }
    string GetText(int textId);
    string GetDescription(int textId);
    string GetText(int moduleId, int textId);
    string GetDescription(int moduleId, int textId);
    void PutText(int moduleId, int textId, string text);
    string Translate(string text);
    string Translate(string text, int moduleId);
}
/// <summary>
/// Ties a native window handle to a disposable registration object.
/// </summary>
public interface IManagedWindowRegistration : IDisposable
{
    nint WindowHandle { get; }
}
/// <summary>
/// The three Add overloads are chosen by placement type: application menu, item context menu or tab
/// context menu.
/// </summary>
public interface IMenuRegistration { void Add(MenuPlacementDefinition placement); void Add(ContextMenuPlacementDefinition placement); void Add(TabContextMenuPlacementDefinition placement); void AddGroup(MenuGroupDefinition group); void AddSeparator(MenuSeparatorDefinition separator); }

/// <summary>
/// Most members target a PanelReference, but ShowPath takes a PanelSide. Navigation defaults to
/// CurrentTab, GetFocusedItem defaults to a full path, and tabs are addressed by int index.
/// </summary>
public interface IPanelService
{
    string? GetPath(PanelReference panel);
    string? GetFocusedItem(PanelReference panel, bool fullPath = true);
    PanelSnapshot GetSnapshot(PanelReference panel);
    IReadOnlyList<PanelTabSnapshot> GetTabs(PanelReference panel);
    void Navigate(
        PanelReference panel,
        string path,
        string? focusItem = null,
        PanelNavigationMode mode = PanelNavigationMode.CurrentTab);
    void ShowPath(
        PanelSide side,
        string path,
        string? focusItem = null,
        PanelNavigationMode mode = PanelNavigationMode.CurrentTab);
    void Refresh(PanelReference panel);
    void Activate(PanelReference panel);
    void FocusItem(PanelReference panel, string itemName);
    void SelectItems(PanelReference panel, IReadOnlyList<string> paths);
    void UnselectItems(PanelReference panel, IReadOnlyList<string> paths);
    void SelectAll(PanelReference panel);
    void ClearSelection(PanelReference panel);
    void InvertSelection(PanelReference panel);
    void ActivateTab(PanelReference panel, int tabIndex);
    void CloseTab(PanelReference panel, int tabIndex);
}
public interface IScriptFunctionHandler { ScriptFunctionResult ExecuteScriptFunction(ScriptFunctionInvocation function, IExtensionContext context); }
public interface IScriptFunctionRegistration { void Define(ScriptFunctionDefinition function); }

/// <summary>
/// Entries are addressed by key plus name, and every member carries a history flag. GetString has
/// no fallback parameter, unlike GetBoolean and GetUInt32. TryGetBytes fills a caller-supplied
/// span, so the caller chooses the buffer size.
/// </summary>
public interface ISessionConfigService
{
    bool GetBoolean(string key, string name, bool defaultValue = false, bool history = false);
    uint GetUInt32(string key, string name, uint defaultValue = 0, bool history = false);
    string GetString(string key, string name, bool history = false);
    bool TryGetBytes(string key, string name, Span<byte> destination, bool history = false);

    void SetBoolean(string key, string name, bool value, bool history = false);
    void SetUInt32(string key, string name, uint value, bool history = false);

    void SetString(string key, string name, string value, bool history = false);

    void SetBytes(string key, string name, ReadOnlySpan<byte> value, bool history = false);

    bool ClearHistory(string key);
}
/// <summary>
/// Load&lt;T&gt; returns the given default when nothing can be loaded. Delete reports through its
/// bool whether anything was deleted.
/// </summary>
public interface ISettingsService { T Load<T>(string name, T defaultValue); void Save<T>(string name, T value); bool Delete(string name); }

/// <summary>
/// ShowInfoTip defaults to 3000 milliseconds, which is three seconds.
/// </summary>
public interface IStatusService
{
    void SetText(string text);

    void ShowInfoTip(string text, int durationMilliseconds = 3000);
}
/// <summary>
/// Tab context-menu handlers parallel the item context-menu pair. They take a
/// TabContextMenuInvocation but return the same ContextMenuCommandState type for state queries.
/// </summary>
public interface ITabContextMenuCommandHandler { bool ExecuteTabContextMenuCommand(string commandId, TabContextMenuInvocation invocation, IExtensionContext context); }
public interface ITabContextMenuCommandStateProvider { ContextMenuCommandState QueryTabContextMenuCommandState(string commandId, TabContextMenuInvocation invocation, ICommandStateContext context); }
