/*
 * Shows a modeless WPF window that loads its layout from embedded XAML, finds its named controls
 * and sends each button's work to the host through the dispatcher's Invoke, which supplies an
 * extension context; outcomes go to a view model as status text. ShowOwnedModeless creates the
 * native handle with the host main window as owner, registers it with the window service, shows it
 * and loads both panel snapshots, undoing each step if any fails. Closing sets a flag that later
 * dispatcher callbacks and async continuations check, detaches the static SystemParameters handler
 * and disposes the registration. Colours come from the host theme, or from system brushes in high
 * contrast, and are reapplied when the host theme or high-contrast state changes.
 */
using System;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Markup;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Native WPF workspace window for the managed POC. Each instance is owned by a
/// native RalmeDor document window and runs on that document's STA UI thread.
/// </summary>
public sealed class ManagedWorkspaceWindow : Window
{
    /// <summary>
    /// LoadContent looks up the manifest resource by exactly this name and throws if it is absent.
    /// </summary>
    private const string XamlResourceName = "RalmeDor.ManagedPocSample.ManagedWorkspaceWindow.xaml";
    /// <summary>
    /// Static 0/1 flag shared by all instances, set with Interlocked so VerifyConstruction runs its
    /// check at most once, and reset to 0 when that check fails so a later call can retry.
    /// </summary>
    private static int _constructionVerified;
    private readonly IUiDispatcher _ui;
    private readonly IExtensionLogger _logger;
    private readonly ManagedWorkspaceViewModel _viewModel;
    private readonly Grid _rootGrid;
    private readonly TextBox _filterTextBox;
    private readonly DataGrid _sourceGrid;
    private readonly DataGrid _targetGrid;
    private readonly Button _fileOperationButton;
    private readonly Button _backgroundProgressButton;
    /// <summary>
    /// Assigned only after RegisterModelessWindow succeeds; OnClosed disposes it and clears it.
    /// </summary>
    private IManagedWindowRegistration? _registration;
    /// <summary>
    /// Last theme received, kept so a high-contrast change can reapply it without the host sending
    /// it again.
    /// </summary>
    private VisualThemeSnapshot _hostTheme;
    /// <summary>
    /// Guards DetachSystemEvents so the static handler is removed at most once, whichever of
    /// OnClosed or a failure path gets there first.
    /// </summary>
    private bool _systemEventsAttached;
    /// <summary>
    /// Set in OnClosed and checked by queued dispatcher work and by finished async operations, so
    /// they leave a closed window untouched.
    /// </summary>
    private bool _closed;

    /// <summary>
    /// Builds the content and wires events but creates no native handle; ShowOwnedModeless and
    /// VerifyConstruction do that afterwards.
    /// </summary>
    private ManagedWorkspaceWindow(
        IUiDispatcher ui,
        IExtensionLogger logger,
        HostInformation host,
        VisualThemeSnapshot theme)
    {
        _ui = ui;
        _logger = logger;
        _viewModel = new ManagedWorkspaceViewModel(host);
        _hostTheme = theme;
        Title = "Managed WPF panel workspace";
        Width = 1040.0;
        Height = 720.0;
        MinWidth = 780.0;
        MinHeight = 520.0;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, Title);

        // The content has to be loaded before any FindRequired call, because FindRequired searches
        // _rootGrid; a missing control throws and aborts construction.
        _rootGrid = LoadContent();
        Content = _rootGrid;
        // XAML bindings resolve against the view model through this DataContext.
        DataContext = _viewModel;
        _filterTextBox = FindRequired<TextBox>("FilterTextBox");
        _sourceGrid = FindRequired<DataGrid>("SourceGrid");
        _targetGrid = FindRequired<DataGrid>("TargetGrid");
        _filterTextBox.TextChanged += OnFilterChanged;
        _sourceGrid.MouseDoubleClick += OnItemDoubleClick;
        _targetGrid.MouseDoubleClick += OnItemDoubleClick;
        FindRequired<Button>("ReloadButton").Click += (_, _) => ReloadSnapshots();
        FindRequired<Button>("CopySourceButton").Click += (_, _) => CopyPanelPath(PanelReference.Source);
        FindRequired<Button>("CopyTargetButton").Click += (_, _) => CopyPanelPath(PanelReference.Target);
        FindRequired<Button>("InvertSourceButton").Click += (_, _) => ChangeSourceSelection(true);
        FindRequired<Button>("ClearSourceButton").Click += (_, _) => ChangeSourceSelection(false);
        FindRequired<Button>("FocusSelectedButton").Click += (_, _) => FocusSelectedItem();
        FindRequired<Button>("InspectProviderButton").Click += (_, _) => InspectProviderItem();
        FindRequired<Button>("NotificationExampleButton").Click += (_, _) => RunFileSystemNotificationExample();
        FindRequired<Button>("ExportReportButton").Click += (_, _) => ExportPanelReport();
        FindRequired<Button>("OpenDataFolderButton").Click += (_, _) => OpenExtensionDataDirectory();
        FindRequired<Button>("RunUserCommandButton").Click += (_, _) => RunConfiguredUserCommand();
        _fileOperationButton = FindRequired<Button>("FileOperationButton");
        _fileOperationButton.Click += OnFileOperationClicked;
        _backgroundProgressButton = FindRequired<Button>("BackgroundProgressButton");
        _backgroundProgressButton.Click += OnBackgroundProgressClicked;
        // Close raises Closed, so OnClosed disposes the registration on this path too.
        FindRequired<Button>("CloseButton").Click += (_, _) => Close();
        Closed += OnClosed;
        ApplyPalette(theme);
        // Only subscribes here, because the title bar can be changed once a native handle exists.
        ManagedWpfWindowSupport.EnableDarkTitleBar(this, theme.IsDarkMode);
        ManagedWpfWindowSupport.EnablePerMonitorLayout(this);
        // The subscription to this static event is matched by DetachSystemEvents, which runs from
        // OnClosed and from both failure paths.
        SystemParameters.StaticPropertyChanged += OnSystemParametersChanged;
        _systemEventsAttached = true;
    }

    /// <summary>
    /// Creates, registers and shows the window on the calling STA thread, returning the shown
    /// window; if any step throws, the registration is disposed, the window is closed and the
    /// original exception is rethrown.
    /// </summary>
    public static ManagedWorkspaceWindow ShowOwnedModeless(
        IWindowService windows,
        IUiDispatcher ui,
        IExtensionLogger logger,
        HostInformation host,
        VisualThemeSnapshot theme,
        string keyboardContextId)
    {
        ArgumentNullException.ThrowIfNull(windows);
        ArgumentNullException.ThrowIfNull(ui);
        ArgumentNullException.ThrowIfNull(logger);
        // Throws before any WPF object is created on a non-STA thread.
        ManagedWpfWindowSupport.EnsureStaThread();

        var window = new ManagedWorkspaceWindow(ui, logger, host, theme);
        IManagedWindowRegistration? registration = null;
        try
        {
            // EnsureHandle creates the HWND without showing it, with the host main window as
            // owner, so the handle can be registered before Show.
            var windowHandle = new WindowInteropHelper(window) { Owner = windows.MainWindowHandle }.EnsureHandle();
            if (windowHandle == nint.Zero)
            {
                throw new InvalidOperationException("WPF did not create a native workspace window.");
            }

            // The host gets window.Close as its way to close this window.
            registration = windows.RegisterModelessWindow(windowHandle, window.Close, keyboardContextId);
            window._registration = registration;
            window.Show();
            // Runs after Show; host failures inside it are caught by TryRunHostAction and shown as
            // status text.
            window.ReloadSnapshots();
            return window;
        }
        catch
        {
            // Each cleanup step has its own try so one failure does not skip the rest, and the
            // original exception still reaches the throw below.
            try { registration?.Dispose(); }
            catch { }
            // Cleared after disposal so the OnClosed raised by Close does not dispose the
            // registration a second time.
            window._registration = null;
            try { window.Close(); }
            catch { }
            // Covers a Close that threw before OnClosed ran; when it is already detached the flag
            // makes this do nothing.
            window.DetachSystemEvents();

            throw;
        }
    }

    /// <summary>
    /// Constructs the workspace window once, registers it with the host, closes it,
    /// and unregisters the keyboard context. This proves the embedded XAML and WPF
    /// interop path without creating a visible temporary window.
    /// </summary>
    internal static void VerifyConstruction(
        IWindowService windows,
        IUiDispatcher ui,
        IExtensionLogger logger,
        HostInformation host,
        VisualThemeSnapshot theme,
        string keyboardContextId)
    {
        // Only the caller whose exchange sees 0 goes on; later or concurrent callers return at
        // once, even while the first check is still running.
        if (Interlocked.CompareExchange(ref _constructionVerified, 1, 0) != 0)
        {
            return;
        }

        ManagedWorkspaceWindow? window = null;
        try
        {
            ManagedWpfWindowSupport.EnsureStaThread();
            window = new ManagedWorkspaceWindow(ui, logger, host, theme);
            var windowHandle = new WindowInteropHelper(window) { Owner = windows.MainWindowHandle }.EnsureHandle();
            // The using disposes the registration when the try block ends, after Close; OnClosed
            // cannot do it because _registration is never set here.
            using var registration = windows.RegisterModelessWindow(windowHandle, window.Close, keyboardContextId);
            window.Close();
            // Cleared so that if disposing the registration at block exit throws, the catch does
            // not close the window again.
            window = null;
        }
        catch
        {
            try { window?.Close(); }
            catch { }
            window?.DetachSystemEvents();
            Volatile.Write(ref _constructionVerified, 0);
            throw;
        }
    }

    public void ActivateFromCommand()
    {
        // Restores a minimized window first; otherwise Activate would focus it but leave it
        // minimized.
        if (WindowState == WindowState.Minimized)
        {
            WindowState = WindowState.Normal;
        }
        Activate();
    }

    public void ApplyHostTheme(VisualThemeSnapshot theme)
    {
        // Stored so OnSystemParametersChanged reapplies this theme rather than the one given to
        // the constructor.
        _hostTheme = theme;
        ApplyPalette(theme);
        ManagedWpfWindowSupport.UpdateDarkTitleBar(this, theme.IsDarkMode);
    }

    private static Grid LoadContent()
    {
        using var stream = typeof(ManagedWorkspaceWindow).Assembly.GetManifestResourceStream(XamlResourceName) ??
            throw new InvalidOperationException($"The embedded WPF resource '{XamlResourceName}' was not found.");
        // The resource's root element must be a Grid; any other root throws rather than returning
        // null.
        return XamlReader.Load(stream) as Grid ??
            throw new InvalidOperationException($"The embedded WPF resource '{XamlResourceName}' must contain a Grid.");
    }

    private T FindRequired<T>(string name) where T : FrameworkElement
    {
        // A missing name and a control of another type both throw, so the constructor fails at
        // once if the XAML and code disagree.
        return _rootGrid.FindName(name) as T ??
            throw new InvalidOperationException($"The embedded WPF resource does not define {typeof(T).Name} '{name}'.");
    }

    /// <summary>
    /// Reads both snapshots in one host Invoke; if the call fails TryRunHostAction has already
    /// reported it, and a null snapshot replaces the success text with a warning instead of
    /// updating the view model.
    /// </summary>
    private void ReloadSnapshots()
    {
        PanelSnapshot? source = null;
        PanelSnapshot? target = null;
        var loaded = TryRunHostAction("Reloaded source and target snapshots.", context =>
        {
            source = context.Panels.GetSnapshot(PanelReference.Source);
            target = context.Panels.GetSnapshot(PanelReference.Target);
        });
        if (!loaded)
        {
            return;
        }
        if (source is null || target is null)
        {
            _viewModel.ReportAction("The host did not return both panel snapshots.");
            return;
        }

        _viewModel.UpdateSnapshots(source, target);
    }

    private void CopyPanelPath(PanelReference panel)
    {
        var path = panel == PanelReference.Source ? _viewModel.SourcePath : _viewModel.TargetPath;
        // A blank path and the literal "(unavailable)" text are both rejected before any host
        // call.
        if (string.IsNullOrWhiteSpace(path) || path == "(unavailable)")
        {
            _viewModel.ReportAction($"The {panel.ToString().ToLowerInvariant()} panel has no path to copy.");
            return;
        }

        TryRunHostAction(
            $"Copied the {panel.ToString().ToLowerInvariant()} path to the clipboard.",
            context => context.Clipboard.SetText(path));
    }

    private void FocusSelectedItem()
    {
        var selected = GetSelectedItem();
        if (selected is null)
        {
            _viewModel.ReportAction("Select an item in the source or target table first.");
            return;
        }

        // FocusItem and then Activate run in one Invoke, so the item is focused before its panel
        // becomes active.
        TryRunHostAction($"Focused '{selected.Name}' in the {selected.Panel.ToString().ToLowerInvariant()} panel.", context =>
        {
            context.Panels.FocusItem(selected.Panel, selected.Name);
            context.Panels.Activate(selected.Panel);
        });
    }

    private ManagedWorkspaceItem? GetSelectedItem()
    {
        // Chooses the grid holding keyboard focus first; when neither does, the source selection
        // wins over the target's. For example, with no grid focused and rows selected in both, the
        // source row is returned.
        if (_targetGrid.IsKeyboardFocusWithin)
        {
            return _targetGrid.SelectedItem as ManagedWorkspaceItem;
        }
        if (_sourceGrid.IsKeyboardFocusWithin)
        {
            return _sourceGrid.SelectedItem as ManagedWorkspaceItem;
        }
        return _sourceGrid.SelectedItem as ManagedWorkspaceItem ?? _targetGrid.SelectedItem as ManagedWorkspaceItem;
    }

    private void InspectProviderItem()
    {
        // Read before the host call; it is null when nothing is selected and is passed on
        // unchanged.
        var preferredPath = GetSelectedItem()?.FullPath;
        RunHostExample("Provider inspection", context =>
            ManagedHostServiceExamples.InspectProviderItem(context, preferredPath));
    }

    private void RunFileSystemNotificationExample()
    {
        RunHostExample(
            "Filesystem-notification example",
            ManagedHostServiceExamples.RunFileSystemNotificationExample);
    }

    private void ExportPanelReport()
    {
        // Built from view-model state before the host call, so the host only receives the finished
        // report.
        var report = _viewModel.BuildExportReport();
        RunHostExample("Panel-report export", context =>
            ManagedHostServiceExamples.ExportPanelReport(context, report));
    }

    private void OpenExtensionDataDirectory()
    {
        RunHostExample(
            "Launch-service example",
            ManagedHostServiceExamples.OpenExtensionDataDirectory);
    }

    private void RunConfiguredUserCommand()
    {
        RunHostExample(
            "User Command example",
            ManagedHostServiceExamples.RunConfiguredUserCommand);
    }

    /// <summary>
    /// RunTrackedExampleAsync keeps the button disabled while the workflow runs, so a second click
    /// cannot start an overlapping run; ReportApiResult is the callback for progress messages.
    /// </summary>
    private async void OnFileOperationClicked(object sender, RoutedEventArgs e)
    {
        _viewModel.ReportApiResult(
            "Starting a sample-owned copy, rename, move, and delete workflow. RalmeDor retains ownership of each operation.");
        await RunTrackedExampleAsync(
            _fileOperationButton,
            "Sample file-operation workflow",
            () => ManagedHostServiceExamples.StartSampleOwnedFileOperationWorkflow(_ui, ReportApiResult));
    }

    private async void OnBackgroundProgressClicked(object sender, RoutedEventArgs e)
    {
        _viewModel.ReportApiResult(
            "Starting a host-tracked background task with a cancellable native progress window.");
        await RunTrackedExampleAsync(
            _backgroundProgressButton,
            "Background-progress example",
            () => ManagedHostServiceExamples.StartBackgroundProgressExample(_ui, ReportApiResult));
    }

    /// <summary>
    /// Start failures are logged and reported; failures of the awaited task are caught without a
    /// report here, leaving messages to the callback the task was given.
    /// </summary>
    private async Task RunTrackedExampleAsync(Button button, string operationName, Func<Task> start)
    {
        button.IsEnabled = false;
        try
        {
            Task operation;
            try
            {
                // start runs synchronously here, so an exception thrown before the task is
                // returned lands in the catches below.
                operation = start();
            }
            catch (OperationCanceledException)
            {
                ReportApiResult($"{operationName} was cancelled.");
                return;
            }
            catch (Exception exception)
            {
                LogFailure(operationName, exception);
                ReportApiResult($"{operationName} failed: {exception.Message}");
                return;
            }

            try
            {
                await operation;
            }
            catch (OperationCanceledException)
            {
            }
            catch (Exception)
            {
            }
        }
        finally
        {
            // Re-enables the button on every path, including early returns, unless the window has
            // closed meanwhile.
            if (!_closed)
            {
                button.IsEnabled = true;
            }
        }
    }

    /// <summary>
    /// Can be called from any thread: on the window's thread it updates at once, otherwise it
    /// queues the update with BeginInvoke.
    /// </summary>
    private void ReportApiResult(string message)
    {
        if (_closed || Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        if (Dispatcher.CheckAccess())
        {
            _viewModel.ReportApiResult(message);
            return;
        }

        try
        {
            Dispatcher.BeginInvoke(new Action(() =>
            {
                // Checked again inside the callback because the window can close between queuing
                // and running.
                if (!_closed)
                {
                    _viewModel.ReportApiResult(message);
                }
            }));
        }
        catch (InvalidOperationException)
        {
            // Dispatcher shut down between the cheap checks and the enqueue.
        }
    }

    /// <summary>
    /// The success message is reported only after Invoke returns; on any exception it logs, shows
    /// the message and returns false, so callers skip follow-up work such as a reload.
    /// </summary>
    private bool TryRunHostAction(string successMessage, Action<IExtensionContext> action)
    {
        try
        {
            _ui.Invoke(action);
            _viewModel.ReportAction(successMessage);
            return true;
        }
        catch (Exception exception)
        {
            LogFailure(successMessage, exception);
            _viewModel.ReportAction($"Host action failed: {exception.Message}");
            return false;
        }
    }

    private void RunHostExample(string operationName, Func<IExtensionContext, string> action)
    {
        try
        {
            string? result = null;
            // The result is captured through the closure because Invoke takes an Action; a null
            // result gets a fallback message.
            _ui.Invoke(context => result = action(context));
            _viewModel.ReportApiResult(result ?? $"{operationName} returned no result.");
        }
        catch (Exception exception)
        {
            LogFailure(operationName, exception);
            _viewModel.ReportApiResult($"{operationName} failed: {exception.Message}");
        }
    }

    private void LogFailure(string operationName, Exception exception)
    {
        try
        {
            // Logs the exception's full ToString, stack trace included, not only its Message.
            _logger.Log(ExtensionLogLevel.Error, $"Managed workspace {operationName} failed: {exception}");
        }
        catch
        {
            // Logging is best-effort while control may return to native host code.
        }
    }

    private void OnFilterChanged(object sender, TextChangedEventArgs e)
    {
        // Runs on every text change, so the filter follows each keystroke.
        _viewModel.SetFilter(_filterTextBox.Text);
    }

    private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
    {
        FocusSelectedItem();
    }

    private void OnClosed(object? sender, EventArgs e)
    {
        _closed = true;
        DetachSystemEvents();
        // The field is copied and cleared before Dispose, so anything reading _registration during
        // disposal sees null.
        var registration = _registration;
        _registration = null;
        registration?.Dispose();
    }

    private void ApplyPalette(VisualThemeSnapshot theme)
    {
        FontFamily = new FontFamily(theme.FontFamily);
        // Converts points to device-independent pixels at 96 per inch; for example 9 pt × 96 / 72
        // = 12.
        FontSize = theme.FontSizePoints * 96.0 / 72.0;

        // High contrast uses system brushes and ignores the theme's colours; the theme font set
        // above still applies.
        if (SystemParameters.HighContrast)
        {
            _rootGrid.Resources["WindowBackgroundBrush"] = SystemColors.WindowBrush;
            _rootGrid.Resources["CardBackgroundBrush"] = SystemColors.ControlBrush;
            _rootGrid.Resources["ControlBackgroundBrush"] = SystemColors.WindowBrush;
            _rootGrid.Resources["ControlBorderBrush"] = SystemColors.ActiveBorderBrush;
            _rootGrid.Resources["PrimaryTextBrush"] = SystemColors.WindowTextBrush;
            _rootGrid.Resources["SecondaryTextBrush"] = SystemColors.GrayTextBrush;
            _rootGrid.Resources["AccentBrush"] = SystemColors.HighlightBrush;
            _rootGrid.Resources["AccentTextBrush"] = SystemColors.HighlightTextBrush;
            _rootGrid.Resources["TabHeaderBackgroundBrush"] = SystemColors.ControlBrush;
            _rootGrid.Resources["TabHeaderHoverBackgroundBrush"] = SystemColors.HighlightBrush;
            return;
        }

        // Replaces the root grid's resource entries under the same keys as the high-contrast
        // branch; note the window background comes from DialogBackground and cards from
        // WindowBackground.
        _rootGrid.Resources["WindowBackgroundBrush"] = Brush(theme.DialogBackground);
        _rootGrid.Resources["CardBackgroundBrush"] = Brush(theme.WindowBackground);
        _rootGrid.Resources["ControlBackgroundBrush"] = Brush(theme.ControlBackground);
        _rootGrid.Resources["ControlBorderBrush"] = Brush(theme.Border);
        _rootGrid.Resources["PrimaryTextBrush"] = Brush(theme.DialogText);
        _rootGrid.Resources["SecondaryTextBrush"] = Brush(theme.DisabledText);
        _rootGrid.Resources["AccentBrush"] = Brush(theme.Accent);
        _rootGrid.Resources["AccentTextBrush"] = Brush(theme.AccentText);
        _rootGrid.Resources["TabHeaderBackgroundBrush"] = Brush(theme.ControlBackground);
        _rootGrid.Resources["TabHeaderHoverBackgroundBrush"] = Brush(theme.HighlightBackground);
    }

    private void OnSystemParametersChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (_closed)
        {
            return;
        }
        // A null or empty property name counts as all properties changed and still reapplies; any
        // other named property is ignored.
        if (!string.IsNullOrEmpty(e.PropertyName) && e.PropertyName != nameof(SystemParameters.HighContrast))
        {
            return;
        }
        if (Dispatcher.HasShutdownStarted || Dispatcher.HasShutdownFinished)
        {
            return;
        }
        if (!Dispatcher.CheckAccess())
        {
            // The static event can be raised on another thread, so the call is requeued on this
            // window's dispatcher and re-enters with the same arguments.
            Dispatcher.BeginInvoke(new Action(() =>
            {
                if (!_closed)
                {
                    OnSystemParametersChanged(this, e);
                }
            }));
            return;
        }

        // Runs on every high-contrast change, so the title bar is also turned off or on again as
        // needed.
        ApplyPalette(_hostTheme);
        ManagedWpfWindowSupport.UpdateDarkTitleBar(this, _hostTheme.IsDarkMode);
    }

    private void DetachSystemEvents()
    {
        if (!_systemEventsAttached)
        {
            return;
        }
        SystemParameters.StaticPropertyChanged -= OnSystemParametersChanged;
        _systemEventsAttached = false;
    }

    private void ChangeSourceSelection(bool invert)
    {
        var action = invert ? "Inverted" : "Cleared";
        var changed = TryRunHostAction(
            $"{action} the source-panel selection.",
            context =>
            {
                if (invert)
                {
                    context.Panels.InvertSelection(PanelReference.Source);
                }
                else
                {
                    context.Panels.ClearSelection(PanelReference.Source);
                }
            });
        if (changed)
        {
            // Reloads only after the host call succeeds, so the tables show the new selection.
            ReloadSnapshots();
        }
    }

    private static SolidColorBrush Brush(HostColor color)
        => new(Color.FromArgb(color.Alpha, color.Red, color.Green, color.Blue));
}

/// <summary>
/// Helpers for the window's thread check, its per-monitor DPI relayout and its dark title bar
/// through the DWM attribute call.
/// </summary>
internal static class ManagedWpfWindowSupport
{
    private const int DwmUseImmersiveDarkMode = 20;
    /// <summary>
    /// Used only when setting the first attribute id returns a nonzero result.
    /// </summary>
    private const int DwmUseImmersiveDarkModeBefore20H1 = 19;

    public static void EnsureStaThread()
    {
        if (Thread.CurrentThread.GetApartmentState() != ApartmentState.STA)
        {
            throw new InvalidOperationException("WPF windows must be created on an STA thread.");
        }
    }

    public static void EnableDarkTitleBar(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);
        // The enabled value is captured now and applied when the HWND source is initialized, since
        // no handle exists before then.
        window.SourceInitialized += (_, _) => UpdateDarkTitleBar(window, enabled);
    }

    public static void EnablePerMonitorLayout(Window window)
    {
        ArgumentNullException.ThrowIfNull(window);
        // On a DPI change the window is measured and drawn again.
        window.DpiChanged += (_, _) =>
        {
            window.InvalidateMeasure();
            window.InvalidateVisual();
        };
    }

    public static void UpdateDarkTitleBar(Window window, bool enabled)
    {
        ArgumentNullException.ThrowIfNull(window);
        // High contrast always forces 0, turning immersive dark mode off.
        var immersiveDarkMode = enabled && !SystemParameters.HighContrast ? 1 : 0;
        var handle = new WindowInteropHelper(window).Handle;
        // Before the handle exists there is nothing to change, so this returns without error.
        if (handle == nint.Zero)
        {
            return;
        }

        if (DwmSetWindowAttribute(
                handle,
                DwmUseImmersiveDarkMode,
                ref immersiveDarkMode,
                sizeof(int)) != 0)
        {
            // The result of this second attempt is ignored.
            DwmSetWindowAttribute(
                handle,
                DwmUseImmersiveDarkModeBefore20H1,
                ref immersiveDarkMode,
                sizeof(int));
        }
    }

    /// <summary>
    /// Returns an HRESULT, where 0 means success; value is an int, so valueSize is sizeof(int).
    /// </summary>
    [DllImport("dwmapi.dll")]
    private static extern int DwmSetWindowAttribute(
        nint window,
        int attribute,
        ref int value,
        int valueSize);
}
