/*
 * An application extension whose Register defines two commands, places one of them on both the
 * panel and tab context menus, and adds a dialog keyboard context. Initialize keeps the first
 * context in _initial, which Shutdown and a modeless window's close callback later log through.
 * IsAsyncCommand sends own-async ids to ExecuteCommandAsync; all other ids go to ExecuteCommand,
 * whose svc-* cases each call one context service and log what it returned through Say. Track and
 * Try format file-operation tickets and thrown exceptions into the same log.
 */
using System.Text;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedTests;

/// <summary>
/// The tests' own application extension, for the runtime paths where the sample touches WPF. It
/// runs in the runtime's load context, so it reports through the host log, which the tests read.
/// Each svc-* command calls one context service and logs what it returned.
/// </summary>
public sealed class OwnExtension : IApplicationExtension, IAsyncCommandHandler, IContextMenuCommandHandler,
    ITabContextMenuCommandHandler, IHostEventHandler
{
    /// <summary>The process-wide slot (AppContext data) where a test leaves a Destroy call for own-destroy.</summary>
    public const string DestroySlot = "RalmeDorTests.Destroy";

    /// <summary>
    /// Set by Initialize and read by Shutdown and the close callback registered in svc-windows,
    /// which has no context of its own. It stays null until Initialize runs, so Shutdown logs
    /// nothing before that.
    /// </summary>
    private IExtensionContext? _initial;

    /// <summary>
    /// Saved and loaded by svc-settings. Tags is an array so the round trip also shows collection
    /// contents, logged joined with commas (for example "a,b").
    /// </summary>
    public sealed record Document(string Name, int Count, string[] Tags);

    /// <summary>
    /// Only own-plain and own-menu are defined here. The svc-* ids are still handled in
    /// ExecuteCommand by id alone. own-menu is placed on both menu kinds, so one id reaches both
    /// menu handlers.
    /// </summary>
    public void Register(IExtensionRegistration registration)
    {
        registration.Commands.Define(new CommandDefinition("own-plain", "Plain", "Logs its run."));
        registration.Commands.Define(new CommandDefinition("own-menu", "Menu", "Logs its invocation."));
        registration.Menus.Add(new ContextMenuPlacementDefinition("own-menu", ContextMenuTarget.ExplorerPanel));
        registration.Menus.Add(new TabContextMenuPlacementDefinition("own-menu"));
        registration.Keyboard.CreateContext(new KeyboardContextDefinition("own.window", KeyboardContextType.Dialog, "Own window"));
    }

    public bool Initialize(IExtensionContext context)
    {
        _initial = context;
        return true;
    }

    /// <summary>
    /// The ordinal prefix check matches both own-async and own-async-wait; every other id takes the
    /// synchronous ExecuteCommand path.
    /// </summary>
    public bool IsAsyncCommand(string commandId) => commandId.StartsWith("own-async", StringComparison.Ordinal);

    /// <summary>
    /// Logs through Lifetime.Logger because the async context is not an IExtensionContext. The
    /// first line records whether the command started on the UI thread.
    /// </summary>
    public async Task ExecuteCommandAsync(string commandId, IAsyncCommandContext context, CancellationToken cancellationToken)
    {
        var log = context.Lifetime.Logger;
        log.Log(ExtensionLogLevel.Information, $"async {commandId} on ui {context.Ui.CheckAccess()}");
        if (commandId == "own-async-wait")
        {
            try
            {
                // Waits until the token is cancelled. The catch then logs whether
                // Lifetime.Stopping is cancelled too, which shows that Destroy both cancels the
                // task and stops the lifetime.
                await Task.Delay(Timeout.Infinite, cancellationToken);
            }
            catch (OperationCanceledException)
            {
                log.Log(ExtensionLogLevel.Information, $"async wait cancelled {context.Lifetime.Stopping.IsCancellationRequested}");
            }

            return;
        }

        // ConfigureAwait(false) lets the continuation resume off the captured context, so the next
        // CheckAccess reports the thread the task really ended up on.
        await Task.Delay(1, cancellationToken).ConfigureAwait(false);
        log.Log(ExtensionLogLevel.Information, $"async continues on ui {context.Ui.CheckAccess()}");
        // InvokeAsync hands the lambda the UI-side context and returns its string, for example
        // "True " followed by the source panel path.
        var onUi = await context.Ui.InvokeAsync(ui => ui.Ui.CheckAccess() + " " + ui.Panels.GetPath(PanelReference.Source));
        log.Log(ExtensionLogLevel.Information, $"async done ui {onUi}");
    }

    /// <summary>
    /// Take(2) keeps the log short when the host passes many paths. Paths.Count and TotalItemCount
    /// are logged side by side so a truncated list stays visible.
    /// </summary>
    public bool ExecuteContextMenuCommand(string commandId, ContextMenuInvocation invocation, IExtensionContext context)
    {
        Say(context, $"menu {commandId} background {invocation.IsPanelBackground} files {invocation.ContainsFiles} " +
            $"folders {invocation.ContainsFolders} paths {invocation.Paths.Count} [{string.Join("|", invocation.Paths.Take(2))}] " +
            $"total {invocation.TotalItemCount} truncated {invocation.PathsTruncated}");
        return true;
    }

    public bool ExecuteTabContextMenuCommand(string commandId, TabContextMenuInvocation invocation, IExtensionContext context)
    {
        Say(context, $"tab {commandId} {invocation.Side} {invocation.TabIndex} \"{invocation.Title}\" {invocation.Path} " +
            $"active {invocation.IsActive} locked {invocation.IsLocked}");
        return true;
    }

    /// <summary>
    /// A FileOperationCompletedEvent is formatted field by field. Any other event uses its
    /// ToString, for a record such as "HostThemeChangedEvent { IsDarkMode = True }".
    /// </summary>
    public void OnHostEvent(HostEvent hostEvent, IExtensionContext context) =>
        Say(context, "event on ui " + context.Ui.CheckAccess() + " " + (hostEvent is FileOperationCompletedEvent done
            ? $"fileop {done.Kind} {done.Outcome} to {done.DestinationDirectory} from [{string.Join("|", done.SourcePaths)}] of {done.TotalSourceCount}"
            : hostEvent.ToString()));

    /// <summary>
    /// Both panel paths are read up front with "" as the fallback for null, so the cases can
    /// combine them freely. A known id returns true and an unknown one returns false.
    /// </summary>
    public bool ExecuteCommand(string commandId, IExtensionContext context)
    {
        var source = context.Panels.GetPath(PanelReference.Source) ?? "";
        var target = context.Panels.GetPath(PanelReference.Target) ?? "";
        switch (commandId)
        {
            case "own-plain":
                Say(context, $"own ran {commandId}");
                break;
            case "own-post":
                // Post only queues the lambda and returns at once. Invoke runs its lambda on the
                // UI thread and hands back the value. So "invoked on ui" can be logged before the
                // posted work has run.
                context.Ui.Post(ui => Say(ui, "posted work ran"));
                Say(context, "invoked on ui " + context.Ui.Invoke(ui => ui.Ui.CheckAccess()));
                break;
            case "own-destroy":
                // Destroy arrives while this callback runs: it must wait until the callback returns.
                var destroy = (Func<int>)AppContext.GetData(DestroySlot)!;
                // destroy() runs while this callback is still executing. The log shows its return
                // code and that Stopping is not yet requested at this point.
                Say(context, $"destroy returned {destroy()}; stopping {context.Lifetime.Stopping.IsCancellationRequested}");
                // Shows that the context still answers after Destroy returned, because teardown
                // waits for this callback to finish.
                Say(context, $"still served: source {context.Panels.GetPath(PanelReference.Source)}");
                break;
            case "svc-panels":
                var snapshot = context.Panels.GetSnapshot(PanelReference.Source);
                Say(context, $"path {source} focus {context.Panels.GetFocusedItem(PanelReference.Source)} " +
                    $"name {context.Panels.GetFocusedItem(PanelReference.Source, fullPath: false)} target {target}");
                Say(context, $"snapshot {snapshot.Side} active {snapshot.IsActive} {snapshot.CurrentPath} focused " +
                    $"{snapshot.FocusedItem?.Name} {snapshot.FocusedItem?.Size} selected " +
                    $"[{string.Join("|", snapshot.SelectedItems.Select(item => $"{item.Name}:{item.IsDirectory}"))}] of {snapshot.TotalSelectedItemCount}");
                foreach (var tab in context.Panels.GetTabs(PanelReference.Source))
                    Say(context, $"tab {tab.Side} {tab.Index} \"{tab.Title}\" {tab.Path} active {tab.IsActive} locked {tab.IsLocked}");
                break;
            case "svc-panel-actions":
                var panels = context.Panels;
                // Navigates with a relative name first, then opens the same folder in a new tab
                // focused on focus.txt.
                panels.Navigate(PanelReference.Source, "sub");
                panels.Navigate(PanelReference.Source, source, "focus.txt", PanelNavigationMode.NewTab);
                panels.ShowPath(PanelSide.Right, source, "sub");
                panels.Refresh(PanelReference.Target);
                panels.FocusItem(PanelReference.Source, "a.mcthumb");
                // Selects a full path, a bare name and a path outside the folder, so the log after
                // inversion reveals how each kind was treated.
                panels.SelectItems(PanelReference.Source, [Path.Combine(source, "focus.txt"), "sub", "/elsewhere/x"]);
                panels.UnselectItems(PanelReference.Source, ["sub"]);
                panels.InvertSelection(PanelReference.Source);
                Say(context, $"after invert {Selected(panels.GetSnapshot(PanelReference.Source))}");
                panels.SelectAll(PanelReference.Source);
                panels.ClearSelection(PanelReference.Source);
                panels.ActivateTab(PanelReference.Source, 0);
                panels.CloseTab(PanelReference.Source, 1);
                panels.Activate(PanelReference.Target);
                Say(context, $"now source {context.Panels.GetPath(PanelReference.Source)} focus " +
                    $"{context.Panels.GetFocusedItem(PanelReference.Source, fullPath: false)} tabs {panels.GetTabs(PanelReference.Target).Count}");
                // Try logs the exception type, or "no error", for a folder that does not exist.
                Try(context, "navigate missing", () => panels.Navigate(PanelReference.Source, "no-such-folder"));
                break;
            case "svc-settings":
                var settings = context.Settings;
                settings.Save("own-doc", new Document("own", 3, ["a", "b"]));
                // The default Document is returned only when the key is absent, so loading "own"
                // proves the save round-tripped.
                var loaded = settings.Load("own-doc", new Document("default", 0, []));
                Say(context, $"loaded {loaded.Name} {loaded.Count} {string.Join(",", loaded.Tags)}");
                // Delete is called twice so the second result shows what Delete returns for an
                // absent key. The Load that follows must fall back to the default name.
                Say(context, $"deleted {settings.Delete("own-doc")} then {settings.Delete("own-doc")}; " +
                    $"load missing {settings.Load("own-doc", new Document("default", 0, [])).Name}");
                break;
            case "svc-config":
                var config = context.ApplicationConfig;
                // Asks for a missing value with create: true and then logs IsChanged, showing
                // whether creating the value marks the config dirty.
                Say(context, $"colour {config.GetString("Own/Look", "Colour", "blue", create: true)} changed {config.IsChanged}");
                config.SetInt32("Own/Look", "Size", -42);
                // 5_000_000_000 exceeds Int32.MaxValue (2_147_483_647), hence the Int64 setter.
                config.SetInt64("Own/Look", "Big", 5_000_000_000);
                Say(context, $"size {config.GetInt32("Own/Look", "Size")} big {config.GetInt64("Own/Look", "Big")} " +
                    $"missing {config.GetString("Own/Look", "Missing", "fallback")} unsigned {config.GetUInt32("Own/Look", "Missing", 7)}");
                config.Save();
                // Logs IsChanged again after Save to show whether saving clears it.
                Say(context, $"after save changed {config.IsChanged}");
                break;
            case "svc-session":
                var session = context.SessionConfig;
                session.SetBoolean("own", "flag", true);
                // 4_000_000_000 is above Int32.MaxValue but below UInt32.MaxValue (4_294_967_295),
                // so it needs the unsigned setter.
                session.SetUInt32("own", "count", 4_000_000_000);
                session.SetString("own", "name", "Zoë");
                session.SetString("own", "recent", "first", history: true);
                session.SetBytes("own", "blob", [1, 2, 3, 250]);
                // buffer matches the four stored bytes exactly, and small is shorter than them, so
                // the two TryGetBytes calls compare an exact fit with a short buffer.
                var buffer = new byte[4];
                var small = new byte[2];
                Say(context, $"session {session.GetBoolean("own", "flag")} {session.GetUInt32("own", "count")} " +
                    $"{session.GetString("own", "name")} history {session.GetString("own", "recent", history: true)}|bytes {session.TryGetBytes("own", "blob", buffer)} " +
                    $"{Convert.ToHexString(buffer)} small {session.TryGetBytes("own", "blob", small)} " +
                    $"default {session.GetUInt32("own", "absent", 9)}");
                // The value was stored with history: true, so this plain read shows whether the
                // history and plain stores are kept apart.
                Try(context, "plain recent", () => session.GetString("own", "recent"));
                // ClearHistory is called twice to log its result both with and without a history
                // present.
                Say(context, $"cleared {session.ClearHistory("own")} again {session.ClearHistory("own")}");
                Try(context, "history after clear", () => session.GetString("own", "recent", history: true));
                break;
            case "svc-dialogs":
                var dialogs = context.Dialogs;
                dialogs.ShowMessage("Own", "Plain message");
                // Asks a three-button question with DefaultButton 1. The logged answer is whatever
                // the host's dialog returns.
                var answer = dialogs.ShowMessage(new MessageDialogOptions
                {
                    Title = "Own", Message = "Keep?", Buttons = MessageDialogButtons.YesNoCancel,
                    Severity = MessageDialogSeverity.Question, DefaultButton = 1,
                });
                Say(context, $"answers {answer} {dialogs.Confirm("Own", "Sure?")}|open {dialogs.ShowOpenFileDialog(new FileDialogOptions { Filter = "Text|*.txt" })}" +
                    $"|save {dialogs.ShowSaveFileDialog(new FileDialogOptions { DefaultExtension = "log", InitialDirectory = target })}" +
                    $"|text {dialogs.PromptText(new TextPromptOptions { Title = "Own", Prompt = "Name", InitialValue = "abc", MaximumLength = 5 })}" +
                    $"|password {dialogs.PromptPassword(new TextPromptOptions { Title = "Own", Prompt = "Secret", InitialValue = "hidden" })}" +
                    $"|folder {dialogs.ShowFolderPicker(new FolderPickerOptions { Title = "Pick" })}|");
                break;
            case "svc-clipboard":
                var clipboard = context.Clipboard;
                clipboard.SetText("own text\nline two");
                var text = clipboard.GetText();
                var focused = context.Panels.GetFocusedItem(PanelReference.Source)!;
                clipboard.SetFiles([focused, Path.Combine(source, "sub")]);
                // text is captured before SetFiles. The quoted GetText afterwards shows what text
                // reads once the clipboard holds files.
                Say(context, $"clipboard text {text.Replace("\n", "\\n")} files [{string.Join("|", clipboard.GetFiles())}] text now \"{clipboard.GetText()}\"");
                break;
            case "svc-launch":
                // Opens the focused file, a web address and a file that does not exist, logging
                // each result in order.
                Say(context, $"launch {context.Launcher.Open(context.Panels.GetFocusedItem(PanelReference.Source)!)} " +
                    $"{context.Launcher.Open("https://example.org/x")} {context.Launcher.Open(Path.Combine(source, "none.txt"))}");
                Say(context, $"user commands {context.UserCommands.RunUserCommand(Guid.Parse("8d7c6b5a-4f3e-4d2c-8b1a-0f9e8d7c6b5a"))} " +
                    $"{context.UserCommands.RunUserCommand(Guid.Parse("00000000-0000-0000-0000-000000000042"))}");
                break;
            case "svc-copy":
                Track(context, "copy", context.FileOperations.Copy([context.Panels.GetFocusedItem(PanelReference.Source)!], target));
                break;
            case "svc-fileops":
                var operations = context.FileOperations;
                Track(context, "move", operations.Move([Path.Combine(source, "move-me.txt")], Path.Combine(target, "moved"),
                    FileOperationOptions.CreateDestinationDirectory));
                Track(context, "rename", operations.Rename([new FileRenameRequest(Path.Combine(target, "keep.txt"), "renamed.txt")]));
                Track(context, "delete", operations.Delete([Path.Combine(target, "gone.txt"), Path.Combine(target, "never.txt")]));
                // Starts a copy and asks at once to cancel it, so the tracked outcome shows how a
                // cancelled ticket completes.
                var cancelled = operations.Copy([Path.Combine(source, "focus.txt")], Path.Combine(target, "cancelled"),
                    FileOperationOptions.CreateDestinationDirectory);
                Say(context, $"cancel requested {cancelled.RequestCancellation()}");
                Track(context, "cancelled", cancelled);
                // The second CreateFolder on the same path shows the result when the folder
                // already exists.
                Say(context, $"folder {operations.CreateFolder(Path.Combine(target, "made", "deep"))} again " +
                    $"{operations.CreateFolder(Path.Combine(target, "made", "deep"))}");
                break;
            case "svc-changes":
                var changes = context.FileChanges;
                changes.Notify(new FileSystemChange(FileSystemChangeKind.Added, Path.Combine(source, "new.txt")));
                changes.Notify(new FileSystemChange(FileSystemChangeKind.Renamed, Path.Combine(source, "a"), Path.Combine(source, "b")));
                changes.RefreshPath(source);
                changes.RescanPath(target);
                // A Renamed change needs a new path as well. Try logs the exception type, or "no
                // error", when only one path is given.
                Try(context, "renamed without new path", () => changes.Notify(new FileSystemChange(FileSystemChangeKind.Renamed, source)));
                break;
            case "svc-files":
                var files = context.Files;
                var file = Path.Combine(source, "focus.txt");
                var info = files.GetInfo(file);
                var folder = files.GetInfo(Path.Combine(source, "sub"));
                // LastWriteTime is nullable and is formatted as UTC round-trip ("O"); it prints
                // empty when null.
                Say(context, $"info {info.Name} {info.Size} dir {info.IsDirectory} {info.LastWriteTime?.UtcDateTime:O}; {folder.Name} dir {folder.IsDirectory}");
                Say(context, $"bytes {Encoding.UTF8.GetString(files.ReadAllBytes(file))}");
                using (var stream = files.OpenRead(file))
                using (var reader = new StreamReader(stream))
                    Say(context, $"stream {reader.ReadToEnd()}");
                // maximumBytes: 2 is below the length of focus.txt ("hello", 5 bytes, in the
                // fixture's folder), so Try shows the capped read's outcome.
                Try(context, "capped", () => files.ReadAllBytes(file, maximumBytes: 2));
                Try(context, "missing", () => files.GetInfo(Path.Combine(source, "none.txt")));
                break;
            case "svc-status":
                context.Status.SetText("Own status");
                context.Status.ShowInfoTip("Own tip", 1500);
                context.CommandStates.RequestRefresh("own-plain");
                break;
            case "svc-language":
                var language = context.Localization;
                language.PutText(7, 101, "Hallo Welt");
                // Translate is asked with the id as text under language 7, where text was put, and
                // under language 8, where none was. Id 102 was never put.
                Say(context, $"text {language.GetText(7, 101)}|translate {language.Translate("101", 7)}|plain {language.Translate("101", 8)}" +
                    $"|absent {language.GetText(7, 102)}|code {language.LanguageCode} culture {language.UiCulture.Name}");
                break;
            case "svc-theme":
                var theme = context.VisualTheme.GetCurrent();
                Say(context, $"theme dark {theme.IsDarkMode} scale {theme.DpiScaleX} {theme.DpiScaleY} font {theme.FontFamily} " +
                    $"{theme.FontSizePoints} window {theme.WindowBackground} accent {theme.Accent}");
                break;
            case "svc-lifetime":
                var logger = context.Lifetime.Logger;
                logger.Log(ExtensionLogLevel.Warning, "logger line");
                // Task.Yield makes the body go on after RunBackgroundTask has returned. The log
                // records whether the token was already cancelled by then.
                context.Lifetime.RunBackgroundTask("own-background", async token =>
                {
                    await Task.Yield();
                    logger.Log(ExtensionLogLevel.Information, $"background ran cancelled {token.IsCancellationRequested}");
                });
                break;
            case "svc-progress":
                // The using disposes the progress at the end of the block. It is defined with a
                // total of 4 bytes and reports 3 of them.
                using (var progress = context.Lifetime.CreateProgress(new ExtensionProgressDefinition("Own copy", "Starting", 4, ExtensionProgressUnit.Bytes)))
                {
                    progress.Report(3, "focus.txt", "Copying");
                    Say(context, $"progress cancelled {progress.IsCancellationRequested}");
                    Try(context, "progress check", progress.ThrowIfCancellationRequested);
                }

                break;
            case "svc-windows":
                var windows = context.Windows;
                // ShowModal passes the owner handle to the lambda and returns its result, so the
                // modal value logged is the owner plus one.
                Say(context, $"owner 0x{windows.MainWindowHandle:X} modal {windows.ShowModal(owner => owner + 1):X}");
                // The close callback logs through _initial rather than this command's context.
                // "own.window" is the keyboard context defined in Register.
                var registration = windows.RegisterModelessWindow(0x5150, () => Say(_initial!, "close asked"), "own.window");
                Say(context, $"registered 0x{registration.WindowHandle:X}");
                // Registers the same handle again while the first registration is still live,
                // logging the exception type, or "no error".
                Try(context, "twice", () => windows.RegisterModelessWindow(0x5150, () => { }));
                registration.Dispose();
                break;
            case "own-keep":
                // Leaves a window, a progress and (with own-async-wait) a task for Destroy to end.
                context.Windows.RegisterModelessWindow(0x6160, () => context.Lifetime.Logger.Log(ExtensionLogLevel.Information, "close asked"));
                // Neither this progress nor the window above is disposed, so both stay open until
                // Destroy closes them.
                context.Lifetime.CreateProgress(new ExtensionProgressDefinition("Kept", "", 2));
                break;
            default:
                return false;
        }

        return true;
    }

    /// <summary>
    /// Logs whether Stopping is already cancelled when Shutdown runs, which orders Shutdown against
    /// lifetime cancellation.
    /// </summary>
    public void Shutdown() =>
        _initial?.Lifetime.Logger.Log(ExtensionLogLevel.Information, $"own shutdown stopping {_initial.Lifetime.Stopping.IsCancellationRequested}");

    /// <summary>
    /// Joins only the names of the selected items with "|", for the "after invert" line.
    /// </summary>
    private static string Selected(PanelSnapshot snapshot) => string.Join("|", snapshot.SelectedItems.Select(item => item.Name));

    /// <summary>
    /// The continuation logs outcome and error code whenever the ticket completes, possibly later
    /// and on another thread. The immediate line records whether the ticket has an Id and whether
    /// it had already completed.
    /// </summary>
    private static void Track(IExtensionContext context, string name, IFileOperationTicket ticket)
    {
        var logger = context.Lifetime.Logger;
        ticket.Completion.ContinueWith(done =>
            logger.Log(ExtensionLogLevel.Information, $"ticket {name} {done.Result.Outcome} error {done.Result.ErrorCode}"));
        Say(context, $"ticket {name} started {ticket.Id != 0} completed {ticket.IsCompleted}");
    }

    /// <summary>
    /// Turns any exception into its type name in the log, so an expected failure leaves a readable
    /// line instead of ending the command.
    /// </summary>
    private static void Try(IExtensionContext context, string what, Action action)
    {
        try
        {
            action();
            Say(context, $"{what}: no error");
        }
        catch (Exception exception)
        {
            Say(context, $"{what}: {exception.GetType().Name}");
        }
    }

    /// <summary>
    /// Every synchronous result goes through context.Log at Information level, which the host
    /// prints and the tests read back.
    /// </summary>
    private static void Say(IExtensionContext context, string text) => context.Log(ExtensionLogLevel.Information, text);
}
