/*
 * Implements a host extension that registers menu, context-menu, tab and keyboard commands, an
 * Echo custom command, a script function and a text-file viewer. Each host callback is answered by
 * ExecuteCommand or a dedicated handler. Commands read and change panel state, prompt through host
 * dialogs, persist typed, legacy and session settings, and submit file copies whose completion is
 * awaited on tracked background tasks. Three static flags, computed once from the environment and
 * command line, choose between interactive behaviour, native smoke checks and unattended
 * acceptance checks. Instance fields are shared between command execution, state queries and
 * window Closed handlers, and workspace open and close paths request a refresh so
 * QueryCommandState answers stay current.
 */
using System;
using System.IO;
using System.Linq;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Exercises the managed HostFXR extension proof of concept. The normal prompt is modal from the
/// host window; native smoke and unattended acceptance modes construct WPF windows but never run
/// their message loop.
/// </summary>
public sealed class HostFxrPocExtension : IApplicationExtension, ICommandStateProvider,
    ICustomCommandHandler, IScriptFunctionHandler, IApplicationCloseHandler, IHostEventHandler,
    IContextMenuCommandStateProvider, ITabContextMenuCommandStateProvider, IContextMenuCommandHandler,
    ITabContextMenuCommandHandler, IFileHandler
{
    /// <summary>
    /// Read at type initialization into AutomationMode. The values "native-smoke" and "acceptance"
    /// are the only ones compared below.
    /// </summary>
    private const string AutomationEnvironmentVariable = "RALMEDOR_MANAGED_AUTOMATION";
    private const string CommandId = "managed-poc-command";
    private const string AdvancedWorkspaceCommandId = "managed-poc-advanced-workspace";
    private const string CloseWorkspaceCommandId = "managed-poc-close-workspace";
    private const string WorkspaceKeyboardContextId = "managed-poc-workspace";
    private const string InspectPanelsCommandId = "managed-poc-inspect-panels";
    private const string CopySourcePathCommandId = "managed-poc-copy-source-path";
    private const string CopyFocusedItemCommandId = "managed-poc-copy-focused-item";
    private const string ConfigureCommandId = "managed-poc-configure";
    private const string SampleStateDocument = "sample-state";
    private const string CustomCommandNamespace = "MC.ManagedPoc";
    private const string CustomCommandName = "Echo";
    private const string ScriptFunctionId = "managed-poc-describe";
    private const string ScriptFunctionName = "ManagedPocDescribe";
    /// <summary>
    /// Caps how many selected items per panel are logged and listed in the report. For example, 12
    /// selected items produce 5 item lines plus a note that only the first 5 are shown.
    /// </summary>
    private const int SelectionPreviewLimit = 5;
    /// <summary>
    /// Static readonly, so the variable is read once per type initialization. Changing it after the
    /// type is loaded has no effect on any of the flags below.
    /// </summary>
    private static readonly string? AutomationMode = Environment.GetEnvironmentVariable(AutomationEnvironmentVariable);
    /// <summary>
    /// Matches any argument that starts with this prefix, ignoring case. The text after '=' is
    /// never examined.
    /// </summary>
    private static readonly bool IsAcceptanceRun = Environment.GetCommandLineArgs()
        .Any(argument => argument.StartsWith("/ManagedExtensionAcceptance=", StringComparison.OrdinalIgnoreCase));
    /// <summary>
    /// Requires an exact, case-sensitive match with "native-smoke".
    /// </summary>
    private static readonly bool IsNativeSmokeTest = string.Equals(AutomationMode, "native-smoke", StringComparison.Ordinal);
    /// <summary>
    /// An environment value of "acceptance" suppresses UI here, but it does not set
    /// IsAcceptanceRun. Branches keyed to IsAcceptanceRun therefore need the command-line switch.
    /// </summary>
    private static readonly bool SuppressInteractiveUi = IsAcceptanceRun || IsNativeSmokeTest ||
        string.Equals(AutomationMode, "acceptance", StringComparison.Ordinal);

    /// <summary>
    /// Set after the main sample command runs once. In acceptance runs it limits panel capture and
    /// settings writes to the first run, and it drives that command's checked state.
    /// </summary>
    private bool _commandExecuted;
    /// <summary>
    /// An int, not a bool, so that Volatile.Write here pairs with Volatile.Read in
    /// QueryContextMenuCommandState. A value of 1 means a panel report has been produced.
    /// </summary>
    private int _inspectPanelsExecuted;
    /// <summary>
    /// Ensures the WPF dialog construction check in smoke and acceptance modes runs at most once
    /// per instance.
    /// </summary>
    private bool _windowConstructionVerified;
    /// <summary>
    /// The single modeless workspace window. While it is non-null, the workspace command
    /// reactivates it instead of opening a second one.
    /// </summary>
    private ManagedWorkspaceWindow? _workspaceWindow;
    /// <summary>
    /// Holds the dialog built during acceptance verification. The workspace command in acceptance
    /// mode requires it to exist.
    /// </summary>
    private ManagedPocDialog? _acceptanceKeyboardWindow;
    /// <summary>
    /// Kept so the workspace Closed handler, which runs without a context argument, can still log.
    /// </summary>
    private IExtensionLogger? _logger;
    /// <summary>
    /// Incremented atomically on each close dispatch. In acceptance runs the first dispatch closes
    /// nothing, and QueryCommandState reports that dispatch as the checked state.
    /// </summary>
    private int _closeWorkspaceDispatchCount;
    /// <summary>
    /// A 0/1 flag stored as an int so Volatile reads and writes can be used. It is read by the
    /// command-state and tab-menu queries.
    /// </summary>
    private int _workspaceOpen;

    /// <summary>
    /// Declares what this class handles: the seven Tools-menu commands, the inspect-panels context
    /// entry, the workspace tab entry, the workspace keyboard context, the Echo custom command, the
    /// script function and the file handler.
    /// </summary>
    public void Register(IExtensionRegistration registration)
    {
        // Each tuple is both defined as a command and placed on the Tools menu. An id added here
        // also needs a branch in ExecuteCommand and an answer in QueryCommandState, or it reports
        // as disabled.
        foreach ((string id, string name, string description) in new[]
        {
            (CommandId, "Managed .NET sample", "Shows the C# proof-of-concept dialog with the source and target panel paths."),
            (AdvancedWorkspaceCommandId, "Managed WPF panel workspace", "Opens the managed WPF workspace for the copied panel selections and host service examples."),
            (CloseWorkspaceCommandId, "Close managed windows", "Closes the managed WPF workspace and the keyboard sample dialog."),
            (InspectPanelsCommandId, "Inspect panels", "Reports the path, focus, selection and tabs of the source and target panels."),
            (CopySourcePathCommandId, "Copy source path", "Copies the source panel's path to the clipboard after the sample's prompt and dialog examples."),
            (CopyFocusedItemCommandId, "Copy focused item", "Copies the source panel's focused item to a chosen folder with RalmeDor's file-operation engine."),
            (ConfigureCommandId, "Configure managed .NET sample", "Sets the display label stored in this extension's typed settings.")
        })
        {
            registration.Commands.Define(new CommandDefinition(id, name, description));
            registration.Menus.Add(new MenuPlacementDefinition(id, ApplicationMenu.Tools));
        }

        // Reuses the inspect-panels id, so ExecuteContextMenuCommand forwards it to the same
        // ExecuteCommand branch.
        registration.Menus.Add(new ContextMenuPlacementDefinition(InspectPanelsCommandId, ContextMenuTarget.ExplorerPanel));
        registration.Menus.Add(new TabContextMenuPlacementDefinition(AdvancedWorkspaceCommandId));

        // This context id is passed to the workspace and dialog constructors below so the bindings
        // apply inside those windows. Ctrl+Shift+M opens the workspace and Ctrl+W closes the
        // managed windows.
        IKeyboardContextRegistration workspace = registration.Keyboard.CreateContext(new KeyboardContextDefinition(
            WorkspaceKeyboardContextId, KeyboardContextType.Dialog, "Managed WPF workspace"));
        workspace.Define(new KeyboardBindingDefinition(AdvancedWorkspaceCommandId, "Managed .NET sample",
            [new KeyboardShortcut(VirtualKeyCode.M, KeyboardModifiers.Control | KeyboardModifiers.Shift)]));
        workspace.Define(new KeyboardBindingDefinition(CloseWorkspaceCommandId, "Managed .NET sample",
            [new KeyboardShortcut(VirtualKeyCode.W, KeyboardModifiers.Control)]));

        // The Path content kind supplies command.Content.Path, which ExecuteCustomCommand appends
        // after '|'.
        registration.CustomCommands.GetOrCreateNamespace(CustomCommandNamespace).Define(new CustomCommandDefinition(
            CustomCommandName,
            "Returns TEXT, upper-cased when UPPER is set, followed by '|' and the content path.",
            CustomCommandContentKind.Path,
            Options:
            [
                new CustomCommandOptionDefinition("TEXT", CustomCommandOptionKind.Text, "Text to echo.", Required: true),
                new CustomCommandOptionDefinition("UPPER", CustomCommandOptionKind.Boolean, "Upper-case the echoed text.")
            ]));

        // The declared return type and the three parameter types match the shape that
        // ExecuteScriptFunction checks before running.
        registration.ScriptFunctions.Define(new ScriptFunctionDefinition(
            ScriptFunctionId,
            ScriptFunctionName,
            ScriptFunctionDataType.Array,
            [ScriptFunctionDataType.Number, ScriptFunctionDataType.String, ScriptFunctionDataType.Array]));

        // Invocations for matching *.txt files arrive in Open.
        registration.FileHandlers.Define(new FileHandlerDefinition(FileHandlerKind.Viewer, "Managed .NET sample viewer", "*.txt"));
    }

    /// <summary>
    /// Logs host and path details, queues a UI-thread probe, keeps the lifetime logger, runs
    /// smoke-only file and progress checks, and starts a background probe. Returns true unless a
    /// smoke check throws.
    /// </summary>
    public bool Initialize(IExtensionContext context)
    {
        HostInformation host = context.GetHostInformation();
        HostPaths paths = context.GetHostPaths();
        context.Log(ExtensionLogLevel.Information,
            $"C# POC extension instance initialized in build {host.BuildNumber}; API {host.ManagedApiVersion}; " +
            $"architecture: {host.ProcessArchitecture}; dark mode: {host.IsDarkMode}; main thread: {host.IsMainThread}.");
        context.Log(ExtensionLogLevel.Information,
            $"C# POC package: '{paths.ExtensionPackageDirectory}'; persistent data: '{paths.ExtensionDataDirectory}'; " +
            $"temporary data: '{paths.TemporaryDirectory}'.");
        // Post queues the callback. Its log line records whether the callback actually ran on the
        // main thread.
        context.Ui.Post(uiContext =>
        {
            HostInformation hostInformation = uiContext.GetHostInformation();
            uiContext.Log(ExtensionLogLevel.Information,
                $"C# POC UI dispatcher callback reached main thread: {hostInformation.IsMainThread}.");
        });
        IExtensionLifetime lifetime = context.Lifetime;
        // Stored for the workspace Closed handler, which has no context of its own.
        _logger = lifetime.Logger;

        // The fixed path is expected to be served by the native smoke provider. Missing metadata
        // throws, which makes initialization fail instead of returning false.
        if (IsNativeSmokeTest)
        {
            ProviderFileInfo info = context.Files.GetInfo(@"C:\Source\focus.txt")
                ?? throw new InvalidOperationException("The native smoke provider did not return file metadata.");
            // The read is capped at 1024 bytes, so larger files log a length of at most 1024.
            byte[] preview = context.Files.ReadAllBytes(info.Path, maximumBytes: 1024);
            context.Log(ExtensionLogLevel.Information,
                $"C# POC provider-aware read returned {preview.Length} byte(s) for '{info.Name}'.");
            // Declares a total of 10 byte units and reports 4 of them. The using block disposes
            // the progress immediately after the check.
            using (IExtensionProgress progress = lifetime.CreateProgress(new ExtensionProgressDefinition(
                       "Managed smoke progress", "Testing progress bridge", 10, ExtensionProgressUnit.Bytes)))
            {
                progress.Report(4, "four", "Still testing");
                if (progress.IsCancellationRequested)
                    throw new InvalidOperationException("The smoke progress bridge reported unexpected cancellation.");
            }
        }

        // Task.Delay observes the token. If cancellation comes first, the delay throws and the
        // debug line is not written.
        lifetime.RunBackgroundTask("startup-probe", async cancellationToken =>
        {
            await Task.Delay(10, cancellationToken);
            lifetime.Logger.Log(ExtensionLogLevel.Debug,
                "C# POC tracked background-task service completed its startup probe.");
        });
        return true;
    }

    /// <summary>
    /// Dispatches on the ordinal command id. Every recognised id returns true, and an unknown id
    /// returns false. The context-menu and tab-menu handlers also call this method.
    /// </summary>
    public bool ExecuteCommand(string commandId, IExtensionContext context)
    {
        if (string.Equals(commandId, ConfigureCommandId, StringComparison.Ordinal))
        {
            // The default record is used when no "sample-configuration" document exists yet, so
            // the prompt starts from "Managed .NET Sample".
            var current = context.Settings.Load(
                "sample-configuration",
                new SampleConfiguration("Managed .NET Sample"));
            string? entered = context.Dialogs.PromptText(new TextPromptOptions
            {
                Title = "Configure managed .NET sample",
                Prompt = "Display label stored in this extension's typed settings. Leave it blank to restore the default.",
                InitialValue = current.DisplayLabel,
                MaximumLength = 128
            });
            // A null result means the prompt was cancelled, and the stored settings are left
            // unchanged.
            if (entered is not null)
            {
                // Blank input has explicit reset semantics: remove the document so the
                // next Settings open starts from the extension's typed defaults.
                string normalized = entered.Trim();
                if (normalized.Length == 0)
                {
                    bool removed = context.Settings.Delete("sample-configuration");
                    context.Log(ExtensionLogLevel.Information,
                        $"Managed sample configuration restored to its default; stored document deleted={removed}.");
                }
                else
                {
                    // Trimmed input is saved. For example, "  Tools  " is stored as "Tools".
                    context.Settings.Save("sample-configuration", new SampleConfiguration(normalized));
                    context.Log(ExtensionLogLevel.Information,
                        $"Managed sample configuration saved with label '{normalized}'.");
                }
            }
            return true;
        }

        if (string.Equals(commandId, AdvancedWorkspaceCommandId, StringComparison.Ordinal))
        {
            // In acceptance mode no workspace is shown. The main sample command must have run
            // first to build the keyboard window, or this throws. The open flag is then set and
            // both states are refreshed.
            if (IsAcceptanceRun)
            {
                if (_acceptanceKeyboardWindow is null)
                    throw new InvalidOperationException("The scoped-keyboard acceptance window was not constructed.");
                Volatile.Write(ref _workspaceOpen, 1);
                RequestWorkspaceStateRefresh(context);
                return true;
            }

            // Smoke and other suppressed modes only verify construction. They do not touch
            // _workspaceOpen, so the workspace never reports as checked in these modes.
            if (SuppressInteractiveUi)
            {
                ManagedWorkspaceWindow.VerifyConstruction(context.Windows, context.Ui, context.Lifetime.Logger,
                    context.GetHostInformation(), context.VisualTheme.GetCurrent(),
                    WorkspaceKeyboardContextId);
                if (IsNativeSmokeTest)
                    ManagedHostServiceExamples.VerifyNativeSmokeExamples(context);
                context.Log(ExtensionLogLevel.Information, "Advanced managed WPF workspace construction verified.");
                return true;
            }

            // Keeps a single workspace; a repeated command brings the existing one forward.
            if (_workspaceWindow is not null)
            {
                _workspaceWindow.ActivateFromCommand();
                return true;
            }

            ManagedWorkspaceWindow workspace = ManagedWorkspaceWindow.ShowOwnedModeless(
                context.Windows, context.Ui, context.Lifetime.Logger, context.GetHostInformation(),
                context.VisualTheme.GetCurrent(), WorkspaceKeyboardContextId);
            // Captured locally because the Closed handler runs after this call has returned and
            // needs a dispatcher to post the refresh.
            IUiDispatcher uiDispatcher = context.Ui;
            _workspaceWindow = workspace;
            Volatile.Write(ref _workspaceOpen, 1);
            // A window opened outside normal dispatch cannot drive RalmeDor's
            // modal command-router pump. Refresh the host explicitly so its
            // secondary-window and menu-enabled state stay current.
            RequestWorkspaceStateRefresh(context);
            // Runs when the workspace closes. It clears the shared state first, then posts a
            // refresh so menu state changes after the close completes.
            workspace.Closed += (_, _) =>
            {
                // Clears the field only if it still refers to this window, so a different window
                // stored later is not forgotten.
                if (ReferenceEquals(_workspaceWindow, workspace))
                    _workspaceWindow = null;
                Volatile.Write(ref _workspaceOpen, 0);
                try
                {
                    uiDispatcher.Post(RequestWorkspaceStateRefresh);
                }
                catch (ObjectDisposedException)
                {
                    // The host context has already been dissolved during reload or shutdown.
                }
                catch (Exception exception)
                {
                    // A failure other than disposal is logged through the saved logger, which is
                    // null after Shutdown.
                    try
                    {
                        _logger?.Log(ExtensionLogLevel.Warning,
                            $"Managed workspace command-state refresh failed during close: {exception}");
                    }
                    catch
                    {
                        // Logging is diagnostic only; never allow it to mask user-window disposal.
                    }
                }
            };
            return true;
        }

        if (string.Equals(commandId, CloseWorkspaceCommandId, StringComparison.Ordinal))
        {
            // Every dispatch is counted, including the acceptance no-op, because QueryCommandState
            // checks for a count of exactly 1.
            int dispatchNumber = Interlocked.Increment(ref _closeWorkspaceDispatchCount);
            // Sampled before Close. Closing an open workspace raises its Closed handler, which
            // already posts a refresh. In acceptance runs _workspaceWindow stays null, so the
            // refresh below is always explicit there.
            bool wasOpen = _workspaceWindow is not null;
            // For example, in an acceptance run dispatch 1 closes nothing and dispatch 2 closes
            // both windows. Outside acceptance, every dispatch closes whatever is open.
            if (!IsAcceptanceRun || dispatchNumber >= 2)
            {
                // The acceptance run deliberately dispatches Close-all as the first command
                // without closing anything, to prove that state refresh never claims a
                // successful no-op. A later close command still exercises actual shutdown.
                _acceptanceKeyboardWindow?.Close();
                _workspaceWindow?.Close();
            }
            // Also needed when only the keyboard window was closed, because its Closed handler
            // clears _workspaceOpen without requesting a refresh.
            if (!wasOpen)
                RequestWorkspaceStateRefresh(context);
            return true;
        }

        if (string.Equals(commandId, InspectPanelsCommandId, StringComparison.Ordinal))
        {
            (PanelSnapshot source, PanelSnapshot target) = CapturePanels(context);
            IReadOnlyList<PanelTabSnapshot> sourceTabs = context.Panels.GetTabs(PanelReference.Source);
            IReadOnlyList<PanelTabSnapshot> targetTabs = context.Panels.GetTabs(PanelReference.Target);

            // Exercises the selection services without a user present. The snapshots above were
            // taken first, so the report shows selection state from before these calls.
            if (SuppressInteractiveUi)
            {
                if (source.FocusedItem is not null)
                {
                    context.Panels.SelectItems(PanelReference.Source, new[] { source.FocusedItem.FullPath });
                    context.Panels.UnselectItems(PanelReference.Source, new[] { source.FocusedItem.FullPath });
                }
                context.Panels.SelectAll(PanelReference.Target);
                context.Panels.ClearSelection(PanelReference.Target);
                context.Panels.InvertSelection(PanelReference.Target);
            }

            LogPanelSummary(context, source, target);
            LogPanelDetails(context, source);
            LogPanelDetails(context, target);
            // Reports the source panel's first active tab title, or "(none)" when no tab is marked
            // active.
            context.Log(ExtensionLogLevel.Information,
                $"C# POC panel tabs: source={sourceTabs.Count}, target={targetTabs.Count}; " +
                $"source active='{sourceTabs.FirstOrDefault(tab => tab.IsActive)?.Title ?? "(none)"}'.");

            // The two panel reports are separated by a blank line, each followed by its tab count.
            string report = $"{BuildPanelReport(source)}\nTabs: {sourceTabs.Count}\n\n{BuildPanelReport(target)}" +
                $"\nTabs: {targetTabs.Count}";

            // Acceptance runs log the report instead of blocking on a modal dialog.
            if (IsAcceptanceRun)
                context.Log(ExtensionLogLevel.Information, "Managed panel service example completed.\n" + report);
            else
                context.Dialogs.ShowMessage("Managed panel service example", report);
            // Publish this only after the report has been produced.
            Volatile.Write(ref _inspectPanelsExecuted, 1);
            return true;
        }

        if (string.Equals(commandId, CopySourcePathCommandId, StringComparison.Ordinal))
        {
            // A null path is treated like an empty one, and the method shows a message instead of
            // prompting.
            string path = context.Panels.GetPath(PanelReference.Source) ?? string.Empty;
            if (path.Length == 0)
            {
                context.Dialogs.ShowMessage("Managed panel service example",
                    "The source panel does not currently expose a path to copy.");
                return true;
            }

            // Only a fully qualified path is used as the dialogs' initial directory.
            string initialDirectory = Path.IsPathFullyQualified(path) ? path : string.Empty;
            // The label is only echoed in the message shown when file selection is cancelled.
            string? entered = context.Dialogs.PromptText(new TextPromptOptions
            {
                Title = "Managed text prompt example",
                Prompt = "Optional label for this clipboard operation",
                CueBanner = "Label",
                InitialValue = "Source path",
                MaximumLength = 128
            });
            // The password text is never kept; only whether a non-empty value was entered is
            // recorded.
            bool passwordEntered = !string.IsNullOrEmpty(context.Dialogs.PromptPassword(
                new TextPromptOptions
                {
                    Title = "Managed password prompt example",
                    Prompt = "Optional password (the sample only verifies that one was entered)",
                    CueBanner = "Password",
                    MaximumLength = 128
                }));
            // The chosen folder is only reported in the final message, and "(cancelled)" is shown
            // when the picker returns null.
            string? folder = context.Dialogs.ShowFolderPicker(new FolderPickerOptions
            {
                Title = "Managed folder picker example",
                InitialDirectory = initialDirectory
            });

            // Declining the confirmation skips the clipboard, file dialog and log steps, and the
            // command still returns true.
            if (context.Dialogs.Confirm("Managed dialog service example",
                    "Copy this source-panel path to the clipboard?\n\n" + path))
            {
                context.Clipboard.SetText(path);
                string? selectedFile = context.Dialogs.ShowOpenFileDialog(new FileDialogOptions
                {
                    DefaultExtension = "txt",
                    Filter = "Text files (*.txt)|*.txt",
                    InitialDirectory = initialDirectory,
                    InitialFileName = "focus.txt"
                });

                IReadOnlyList<string> clipboardFiles = Array.Empty<string>();
                if (selectedFile is not null)
                {
                    context.Clipboard.SetFiles(new[] { selectedFile });
                    // The file list is read back and its count appears in the message, giving a
                    // set-then-get round trip.
                    clipboardFiles = context.Clipboard.GetFiles();
                    context.Log(ExtensionLogLevel.Information,
                        "C# POC clipboard file list round trip: " + string.Join(", ", clipboardFiles) + ".");
                }

                // The cancelled branch shows the label, and the other branch shows the file count,
                // folder and password flag.
                context.Dialogs.ShowMessage("Managed clipboard service example",
                    selectedFile is null
                        ? "The source-panel path was copied; file selection was cancelled. Label: " + (entered ?? "(none)") + "."
                        : $"The selected file was copied as a file list ({clipboardFiles.Count} item). " +
                          $"Folder: {folder ?? "(cancelled)"}; password supplied: {passwordEntered}.");
                context.Log(ExtensionLogLevel.Information, "C# POC clipboard text saved: '" + path + "'.");
            }
            return true;
        }

        if (string.Equals(commandId, CopyFocusedItemCommandId, StringComparison.Ordinal))
        {
            // This item can be a provider/archive/server-relative token. Resolve it through
            // RalmeDor so archives and plugins work exactly like the host's own command.
            string source = context.Panels.GetFocusedItem(PanelReference.Source, fullPath: true) ?? string.Empty;
            // Whitespace-only results count as no focused item.
            if (string.IsNullOrWhiteSpace(source))
            {
                context.Dialogs.ShowMessage("Managed file operation", "The source panel has no focused item.");
                return true;
            }

            string? destination = context.Dialogs.ShowFolderPicker(new FolderPickerOptions
            {
                Title = "Copy focused item with RalmeDor"
            });
            // A cancelled picker still counts as handled, so true is returned without copying.
            if (destination is null)
                return true;

            if (!context.Dialogs.Confirm("Managed file operation",
                    "Copy this item using RalmeDor's file-operation engine?\n\n" + source + "\n\nTo:\n" + destination))
                return true;

            // Metadata is optional. A null result only skips the log line, and the copy is still
            // submitted.
            ProviderFileInfo? providerInfo = context.Files.GetInfo(source);
            if (providerInfo is not null)
            {
                context.Log(ExtensionLogLevel.Information,
                    $"Provider metadata: {providerInfo.Name}, {providerInfo.Size} bytes, " +
                    $"virtual={providerInfo.IsVirtual}, remote={providerInfo.IsRemote}.");
            }

            // Copy returns a ticket at once. Completion is observed on the background task below,
            // so this command returns before the transfer ends.
            IFileOperationTicket ticket = context.FileOperations.Copy(new[] { source }, destination);
            context.Log(ExtensionLogLevel.Information,
                $"Managed file-operation sample submitted ticket {ticket.Id} for '{source}' to '{destination}'.");

            // Wait for completion on a tracked background task; cancellation of the
            // task's token requests cancellation of the transfer.
            IExtensionLifetime lifetime = context.Lifetime;
            lifetime.RunBackgroundTask($"file-operation-{ticket.Id}", async cancellationToken =>
            {
                using CancellationTokenRegistration registration = cancellationToken.Register(() => ticket.RequestCancellation());
                // ConfigureAwait(false) lets the continuation run off the UI thread, so it logs
                // through the lifetime logger rather than the command context.
                FileOperationResult result = await ticket.Completion.ConfigureAwait(false);
                lifetime.Logger.Log(result.Outcome == FileOperationOutcome.Succeeded
                    ? ExtensionLogLevel.Information
                    : ExtensionLogLevel.Warning,
                    $"Managed file-operation ticket {ticket.Id} completed as {result.Outcome} " +
                    $"(error {result.ErrorCode}).");
            });
            return true;
        }

        // Any id that reaches here and is not the main sample command is unknown, and false tells
        // the caller it was not handled.
        if (!string.Equals(commandId, CommandId, StringComparison.Ordinal))
            return false;

        PanelSnapshot? sourcePanel = null;
        PanelSnapshot? targetPanel = null;
        // Outside acceptance, panels are captured and state is saved on every run. In acceptance
        // runs this happens only on the first run, so later runs leave the execution counters
        // unchanged.
        if (!_commandExecuted || !IsAcceptanceRun)
        {
            (sourcePanel, targetPanel) = CapturePanels(context);
            LogPanelSummary(context, sourcePanel, targetPanel);

            SaveSampleState(context, sourcePanel);
            SaveLegacyAndSessionState(context, sourcePanel);
            context.Log(ExtensionLogLevel.Information, "C# POC command executed.");
        }
        _commandExecuted = true;

        // Construction is checked once per instance in smoke and acceptance modes. Native smoke
        // always captures panels above, and in acceptance this block does its work on the first
        // run, when capture has also happened.
        if (IsNativeSmokeTest || IsAcceptanceRun)
        {
            if (!_windowConstructionVerified)
            {
                ManagedPocDialog? verificationDialog = ManagedPocDialog.VerifyConstruction(
                    context.Windows, context.GetHostInformation(), sourcePanel!.CurrentPath, targetPanel!.CurrentPath,
                    IsAcceptanceRun ? WorkspaceKeyboardContextId : null);
                if (IsAcceptanceRun && verificationDialog is not null)
                {
                    _acceptanceKeyboardWindow = verificationDialog;
                    // Runs when the acceptance dialog closes and clears the shared state that
                    // depends on it.
                    verificationDialog.Closed += (_, _) =>
                    {
                        if (ReferenceEquals(_acceptanceKeyboardWindow, verificationDialog))
                            _acceptanceKeyboardWindow = null;
                        // Closing the scoped-keyboard window also clears the workspace-open state.
                        Volatile.Write(ref _workspaceOpen, 0);
                    };
                }
                _windowConstructionVerified = true;
                context.Log(ExtensionLogLevel.Information, "C# POC WPF XAML HWND construction verified.");
            }
        }

        if (IsNativeSmokeTest)
        {
            // Keep native smoke independent of geometry/GDI resources. It still reports the
            // panel paths captured above and proves this command's modal return path.
            context.Dialogs.ShowMessage("Managed extension proof of concept",
                "This command was registered and executed by a C# extension through hostfxr.\n\n" +
                "Source: " + sourcePanel!.CurrentPath + "\nTarget: " + targetPanel!.CurrentPath);
        }
        else if (!SuppressInteractiveUi)
        {
            // The host supplies the native owner window handle for the modal WPF dialog.
            ManagedPocDialog? accepted = context.Windows.ShowModal(owner =>
                ManagedPocDialog.ShowOwned(owner, context.GetHostInformation(), sourcePanel!.CurrentPath, targetPanel!.CurrentPath));
            // Only a non-null result is logged, and only the length of the entered value, not its
            // text.
            if (accepted is not null)
                context.Log(ExtensionLogLevel.Information, $"Managed WPF dialog accepted {accepted.EnteredValue.Length} character(s).");
        }
        return true;
    }

    /// <summary>
    /// The four diagnostic commands are always enabled and unchecked. The workspace command is
    /// always enabled and checked while the workspace is open. Close is enabled only while open,
    /// and checked only in acceptance runs after exactly one dispatch. The main command is enabled
    /// and checked after its first run. Any other id is disabled and unchecked.
    /// </summary>
    public CommandState QueryCommandState(string commandId, ICommandStateContext context) =>
        // Diagnostic read-only service examples are useful before any panel is selected.
        string.Equals(commandId, InspectPanelsCommandId, StringComparison.Ordinal) ? CommandState.EnabledUnchecked :
            string.Equals(commandId, CopySourcePathCommandId, StringComparison.Ordinal) ? CommandState.EnabledUnchecked :
            string.Equals(commandId, CopyFocusedItemCommandId, StringComparison.Ordinal) ? CommandState.EnabledUnchecked :
            // Configuration operates on this extension's own settings and must remain
            // discoverable even before filesystem panels have supplied a path.
            string.Equals(commandId, ConfigureCommandId, StringComparison.Ordinal) ? CommandState.EnabledUnchecked :
            // Keep the workspace command discoverable also before panel state is captured;
            // open/close transitions refresh their state explicitly.
            string.Equals(commandId, AdvancedWorkspaceCommandId, StringComparison.Ordinal)
                ? new CommandState(true, Volatile.Read(ref _workspaceOpen) != 0)
                : string.Equals(commandId, CloseWorkspaceCommandId, StringComparison.Ordinal)
                    ? new CommandState(Volatile.Read(ref _workspaceOpen) != 0,
                        IsAcceptanceRun && Volatile.Read(ref _closeWorkspaceDispatchCount) == 1)
                    : !string.Equals(commandId, CommandId, StringComparison.Ordinal)
                        ? new CommandState(false, false)
                        : new CommandState(true, _commandExecuted);

    /// <summary>
    /// Only a theme change acts on state, by re-theming an open workspace. The other listed events
    /// are logged, and unmatched event types are ignored.
    /// </summary>
    public void OnHostEvent(HostEvent hostEvent, IExtensionContext context)
    {
        switch (hostEvent)
        {
            case HostThemeChangedEvent themeChanged:
                _workspaceWindow?.ApplyHostTheme(context.VisualTheme.GetCurrent());
                context.Log(ExtensionLogLevel.Information,
                    $"C# POC received host theme change; dark mode: {themeChanged.IsDarkMode}.");
                break;
            case HostSettingsChangedEvent:
                context.Log(ExtensionLogLevel.Information, "C# POC received a host settings change.");
                break;
            case HostActivationChangedEvent activationChanged:
                context.Log(ExtensionLogLevel.Debug,
                    $"C# POC host activation changed: {activationChanged.IsActive}.");
                break;
            case PanelStateChangedEvent panelChanged:
                context.Log(ExtensionLogLevel.Debug,
                    $"C# POC panel state changed: {panelChanged.Changes}; sides: {panelChanged.Sides}.");
                break;
        }
    }

    public ContextMenuCommandState QueryContextMenuCommandState(string commandId,
        ContextMenuInvocation invocation, ICommandStateContext context)
    {
        if (!string.Equals(commandId, InspectPanelsCommandId, StringComparison.Ordinal))
            return new ContextMenuCommandState(false, false, false);

        // Available when the menu was opened on the panel background or over at least one item.
        // For example, a background click with 0 items still qualifies.
        bool available = invocation.IsPanelBackground || invocation.TotalItemCount > 0;
        // The last flag turns on only after an inspect-panels report has been produced.
        return new ContextMenuCommandState(available, available,
            available && Volatile.Read(ref _inspectPanelsExecuted) != 0);
    }

    public ContextMenuCommandState QueryTabContextMenuCommandState(string commandId,
        TabContextMenuInvocation invocation, ICommandStateContext context)
    {
        // Only the workspace command is offered on tabs. The last flag follows _workspaceOpen
        // whatever the id.
        bool available = string.Equals(commandId, AdvancedWorkspaceCommandId, StringComparison.Ordinal);
        return new ContextMenuCommandState(available, available,
            Volatile.Read(ref _workspaceOpen) != 0);
    }

    /// <summary>
    /// Logs the invocation, then runs the same command path as the menu. The invocation's paths are
    /// not passed on, because the command reads the panels itself.
    /// </summary>
    public bool ExecuteContextMenuCommand(string commandId, ContextMenuInvocation invocation, IExtensionContext context)
    {
        context.Log(ExtensionLogLevel.Information,
            $"Managed Explorer context command '{commandId}': background={invocation.IsPanelBackground}, " +
            $"items={invocation.TotalItemCount}, copiedPaths={invocation.Paths.Count}, " +
            $"truncated={invocation.PathsTruncated}, " +
            $"firstPath='{(invocation.Paths.Count == 0 ? "(none)" : invocation.Paths[0])}'.");

        // The result mirrors ExecuteCommand, so an unknown id returns false.
        return ExecuteCommand(commandId, context);
    }

    /// <summary>
    /// Logs the tab details, then forwards to ExecuteCommand, whose result is returned unchanged.
    /// </summary>
    public bool ExecuteTabContextMenuCommand(string commandId, TabContextMenuInvocation invocation,
        IExtensionContext context)
    {
        context.Log(ExtensionLogLevel.Information,
            $"Managed tab context command '{commandId}': side={invocation.Side}, index={invocation.TabIndex}, " +
            $"title='{invocation.Title}', path='{invocation.Path}', active={invocation.IsActive}, " +
            $"locked={invocation.IsLocked}.");

        return ExecuteCommand(commandId, context);
    }

    public bool Open(FileHandlerInvocation invocation, IExtensionContext context)
    {
        // Options are flattened into "key=value" pairs joined by commas, or "(none)" when there
        // are no options.
        string diagnosticOptions = invocation.Options.Count == 0
            ? "(none)"
            : string.Join(", ", invocation.Options.Select(option => option.Key + "=" + option.Value));
        context.Log(ExtensionLogLevel.Information,
            $"C# POC {invocation.Kind} handler received {invocation.Paths.Count} path(s): " +
            $"{string.Join(", ", invocation.Paths)}; options: {diagnosticOptions}");
        // A message is shown only in interactive runs; suppressed runs just log. In both cases the
        // method returns true.
        if (!SuppressInteractiveUi)
        {
            context.Dialogs.ShowMessage("Managed file handler",
                $"{invocation.Kind}:\n{string.Join("\n", invocation.Paths)}");
        }
        return true;
    }

    public CustomCommandResult ExecuteCustomCommand(CustomCommandInvocation command,
        IExtensionContext context)
    {
        // A mismatched namespace or name returns NotHandled so another handler can take the
        // command.
        if (command.Namespace != CustomCommandNamespace || command.Name != CustomCommandName)
            return CustomCommandResult.NotHandled;
        // Fails with error code 87 when TEXT is absent.
        if (!command.Arguments.TryGetValue("TEXT", out CustomCommandArgument text))
            return new CustomCommandResult(false, 87);

        // UPPER counts as true only when present and IsTrue. For example, TEXT "abc" with UPPER
        // set and content path C:\x yields "ABC|C:\x".
        bool upper = command.Arguments.TryGetValue("UPPER", out CustomCommandArgument requestedUpper) && requestedUpper.IsTrue;
        string value = (upper ? text.Value.ToUpperInvariant() : text.Value) + "|" + command.Content.Path;
        context.Log(ExtensionLogLevel.Information, $"C# POC Custom Command returned '{value}'.");
        return new CustomCommandResult(true, 0, value);
    }

    public ScriptFunctionResult ExecuteScriptFunction(ScriptFunctionInvocation function,
        IExtensionContext context)
    {
        // Both the id and the name must match this function; otherwise NotHandled is returned.
        if (function.Id != ScriptFunctionId || function.Name != ScriptFunctionName)
            return ScriptFunctionResult.NotHandled;
        // Exactly three parameters, typed number, string and array, are required; any other shape
        // returns InvalidParameter.
        if (function.Parameters.Count != 3 ||
            function.Parameters[0].Type != ScriptFunctionDataType.Number ||
            function.Parameters[1].Type != ScriptFunctionDataType.String ||
            function.Parameters[2].Type != ScriptFunctionDataType.Array)
        {
            return new ScriptFunctionResult(false, ScriptFunctionError.InvalidParameter);
        }

        // The capacity of 2 is only a starting size; AddRange grows the list. For example, (41,
        // "hi", [a, b]) returns [42, "HI", a, b].
        var results = new List<ScriptFunctionValue>(2)
        {
            ScriptFunctionValue.FromNumber(checked(function.Parameters[0].Number + 1)),
            ScriptFunctionValue.FromString(function.Parameters[1].Text!.ToUpperInvariant())
        };
        results.AddRange(function.Parameters[2].Items);
        context.Log(ExtensionLogLevel.Information,
            $"C# POC Script Function returned {results.Count} array values.");
        return ScriptFunctionResult.Success(ScriptFunctionValue.FromArray(results));
    }

    /// <summary>
    /// Drops references without closing any window. Clearing _logger makes later Closed handlers
    /// skip their warning log, and the open flag resets to 0.
    /// </summary>
    public void Shutdown()
    {
        _acceptanceKeyboardWindow = null;
        _workspaceWindow = null;
        _logger = null;
        Volatile.Write(ref _workspaceOpen, 0);
    }

    private static void RequestWorkspaceStateRefresh(IExtensionContext context)
    {
        context.CommandStates.RequestRefresh(AdvancedWorkspaceCommandId);
        context.CommandStates.RequestRefresh(CloseWorkspaceCommandId);
    }

    /// <summary>
    /// Logs the request's flags and returns true.
    /// </summary>
    public bool CanClose(ApplicationCloseRequest request, IApplicationCloseContext context)
    {
        context.Log(ExtensionLogLevel.Information,
            $"C# POC close check: shutdown={request.IsShutdown}, doNotAsk={request.DoNotAsk}, " +
            $"closingMany={request.ClosingMany}.");

        // The sample never vetoes closing.
        return true;
    }

    /// <summary>
    /// Takes the source snapshot, then the target snapshot. Each reflects panel state at the moment
    /// of its own call.
    /// </summary>
    private static (PanelSnapshot Source, PanelSnapshot Target) CapturePanels(IExtensionContext context)
    {
        PanelSnapshot source = context.Panels.GetSnapshot(PanelReference.Source);
        PanelSnapshot target = context.Panels.GetSnapshot(PanelReference.Target);
        return (source, target);
    }

    /// <summary>
    /// Focus, first selection and counts come from the source panel only. For example,
    /// "selected=3/10" means 3 items were copied out of 10 selected.
    /// </summary>
    private static void LogPanelSummary(IExtensionContext context, PanelSnapshot source, PanelSnapshot target)
    {
        context.Log(ExtensionLogLevel.Information,
            $"C# POC panel snapshot: source='{source.CurrentPath}', target='{target.CurrentPath}', " +
            $"focus='{source.FocusedItem?.Name}', first='{source.SelectedItems.FirstOrDefault()?.Name}', " +
            $"selected={source.SelectedItems.Count}/{source.TotalSelectedItemCount}.");
    }

    /// <summary>
    /// Loads the stored state or a zeroed default, increments the count, records the source path
    /// and current UTC time, and saves. For example, a stored count of 4 becomes 5; the checked
    /// context throws rather than wrapping at int.MaxValue.
    /// </summary>
    private static void SaveSampleState(IExtensionContext context, PanelSnapshot source)
    {
        SampleState previous = context.Settings.Load(SampleStateDocument,
            new SampleState(0, string.Empty, null));
        // The with expression builds a new record, so the loaded value itself is not modified.
        SampleState state = previous with
        {
            ExecutionCount = checked(previous.ExecutionCount + 1),
            LastSourcePath = source.CurrentPath,
            LastExecutionUtc = DateTimeOffset.UtcNow
        };
        context.Settings.Save(SampleStateDocument, state);
        context.Log(ExtensionLogLevel.Information,
            $"C# POC settings saved: count={state.ExecutionCount}, lastSource='{state.LastSourcePath}'.");
    }

    private static void SaveLegacyAndSessionState(IExtensionContext context, PanelSnapshot source)
    {
        // create: true writes the default when the key is missing. Acceptance runs then require
        // IsChanged, so an initial 0 that did not mark the configuration as changed throws.
        int previousCount = context.ApplicationConfig.GetInt32("ManagedPoc", "ExecutionCount", 0, create: true);
        if (IsAcceptanceRun && previousCount == 0 && !context.ApplicationConfig.IsChanged)
            throw new InvalidOperationException("Creating the initial legacy application configuration value did not mark it as changed.");
        // The count goes up by one per run. For example, a stored 2 becomes 3.
        context.ApplicationConfig.SetInt32("ManagedPoc", "ExecutionCount", checked(previousCount + 1));
        // Legacy config normally flushes when the last configuration handle closes.
        // The POC does not retain the native handle; post an explicit UI-thread save.
        context.Ui.Post(uiContext =>
        {
            // Posted so the save runs on the UI thread.
            uiContext.ApplicationConfig.Save(force: false);
            uiContext.Log(ExtensionLogLevel.Information, "C# POC legacy application configuration flushed.");
        });

        string sourcePath = source.CurrentPath;
        uint build = context.GetHostInformation().BuildNumber;
        // Both values are written with history disabled and then read back. roundTrip is true only
        // if both reads equal what was written, and the build read falls back to 0.
        context.SessionConfig.SetString("ManagedPoc", "LastSourcePath", sourcePath, history: false);
        context.SessionConfig.SetUInt32("ManagedPoc", "LastBuild", build, history: false);
        bool roundTrip = context.SessionConfig.GetString("ManagedPoc", "LastSourcePath", history: false) == sourcePath &&
            context.SessionConfig.GetUInt32("ManagedPoc", "LastBuild", 0, history: false) == build;
        context.Log(ExtensionLogLevel.Information,
            $"C# POC legacy/session configuration updated; previous legacy count={previousCount}; " +
            $"session round-trip={roundTrip}.");
    }

    /// <summary>
    /// Writes one summary line, then one line for each of up to five selected items. An extra line
    /// appears when the host truncated the selection or more than five items were copied.
    /// </summary>
    private static void LogPanelDetails(IExtensionContext context, PanelSnapshot panel)
    {
        context.Log(ExtensionLogLevel.Information,
            $"{panel.Panel} panel: side={panel.Side}, active={panel.IsActive}, available={panel.IsAvailable}, " +
            $"path='{panel.CurrentPath}', focus='{panel.FocusedItem?.FullPath ?? "(none)"}'.");
        foreach (PanelFileItemSnapshot item in panel.SelectedItems.Take(SelectionPreviewLimit))
        {
            string kind = item.IsDirectory ? "folder" : "file";
            context.Log(ExtensionLogLevel.Information,
                $"{panel.Panel} selection: {kind}, {item.Size} bytes, '{item.FullPath}'.");
        }
        // For example, 8 copied of 8 selected, not truncated, logs "shows 5 of 8"; 3 copied of 40
        // with truncation logs "shows 3 of 40".
        if (panel.SelectionTruncated || panel.SelectedItems.Count > SelectionPreviewLimit)
        {
            context.Log(ExtensionLogLevel.Information,
                $"{panel.Panel} selection preview shows {Math.Min(panel.SelectedItems.Count, SelectionPreviewLimit)} " +
                $"of {panel.TotalSelectedItemCount} item(s); host-truncated={panel.SelectionTruncated}.");
        }
    }

    /// <summary>
    /// Builds a multi-line report of header, path, focus and selection. For example, 7 copied of 7
    /// gives "7 of 7 copied; showing first 5" followed by five item lines, with folders shown as
    /// "[folder]" instead of a size.
    /// </summary>
    private static string BuildPanelReport(PanelSnapshot panel)
    {
        string focus = panel.FocusedItem is null ? "(none)" : $"{panel.FocusedItem.Name} ({panel.FocusedItem.FullPath})";
        string selection = panel.SelectedItems.Count == 0
            ? "(none)"
            : string.Join("\n", panel.SelectedItems.Take(SelectionPreviewLimit)
                .Select(item => "  - " + (item.IsDirectory ? "[folder]" : $"{item.Size} bytes") + " " + item.Name));
        string copied = panel.SelectionTruncated
            ? $"{panel.SelectedItems.Count} of {panel.TotalSelectedItemCount} copied; truncated by host"
            : $"{panel.SelectedItems.Count} of {panel.TotalSelectedItemCount} copied";
        if (panel.SelectedItems.Count > SelectionPreviewLimit)
            copied += $"; showing first {SelectionPreviewLimit}";
        return $"{panel.Panel} panel ({panel.Side}, active: {panel.IsActive}, available: {panel.IsAvailable})\n" +
            $"Path: {panel.CurrentPath}\n" +
            $"Focus: {focus}\n" +
            $"Selection ({copied}):\n{selection}";
    }

    /// <summary>
    /// Typed settings document that holds only the display label edited by the configure command.
    /// </summary>
    private sealed record SampleConfiguration(string DisplayLabel);

    /// <summary>
    /// The defaults match the zeroed state that SaveSampleState falls back to, so a first run saves
    /// a count of 1 with the current source path and time.
    /// </summary>
    private sealed record SampleState(int ExecutionCount = 0, string LastSourcePath = "", DateTimeOffset? LastExecutionUtc = default);
}
