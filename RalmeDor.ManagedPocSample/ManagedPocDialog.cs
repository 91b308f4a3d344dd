/*
 * Builds a fixed-width window from an embedded XAML Grid, looks up its named controls and fills
 * them with the host build details and the two panel paths. The palette is chosen at construction
 * from the system high-contrast setting and the host dark-mode flag. ShowOwned shows the dialog
 * modally over a native owner window and returns it only when OK was pressed. VerifyConstruction
 * instead creates the native window without showing it and registers it with the window service as
 * an owned modeless window. Only the first successful call to VerifyConstruction gets a dialog
 * back.
 */
using System.Threading;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Markup;
using System.Windows.Media;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Sample WPF dialog that shows host information and the source and target panel paths and lets
/// the user enter a value. It can be shown modally or created once as an owned modeless window.
/// </summary>
public sealed class ManagedPocDialog : Window
{
    /// <summary>
    /// Manifest resource name that LoadContent reads; a mismatch with the embedded XAML makes every
    /// construction throw.
    /// </summary>
    private const string XamlResourceName = "RalmeDor.ManagedPocSample.ManagedPocDialog.xaml";

    /// <summary>
    /// Set to 1 when VerifyConstruction claims it through Interlocked.CompareExchange, and reset to
    /// 0 when construction fails so that a later call can try again.
    /// </summary>
    private static int _constructionVerified;

    private readonly Grid _rootGrid;
    private readonly TextBlock _hostText;
    private readonly TextBlock _sourcePathText;
    private readonly TextBlock _targetPathText;
    private readonly TextBox _valueTextBox;

    /// <summary>
    /// Builds the whole window eagerly, so a missing resource or named control throws here, before
    /// any caller receives a window.
    /// </summary>
    public ManagedPocDialog(HostInformation host, string sourcePath, string targetPath)
    {
        Title = "Managed WPF dialog";
        Width = 600;
        SizeToContent = SizeToContent.Height;
        ResizeMode = ResizeMode.NoResize;
        ShowInTaskbar = false;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        UseLayoutRounding = true;
        SnapsToDevicePixels = true;
        AutomationProperties.SetName(this, Title);

        // _rootGrid must be assigned before the FindRequired calls below, because they search its
        // name scope.
        _rootGrid = LoadContent();
        Content = _rootGrid;

        _hostText = FindRequired<TextBlock>("HostText");
        _sourcePathText = FindRequired<TextBlock>("SourcePathText");
        _targetPathText = FindRequired<TextBlock>("TargetPathText");
        _valueTextBox = FindRequired<TextBox>("ValueTextBox");
        FindRequired<Button>("OkButton").Click += OnOkClick;

        _hostText.Text = $"Build {host.BuildNumber}; managed API {host.ManagedApiVersion}; {host.ProcessArchitecture}";
        _sourcePathText.Text = sourcePath;
        _targetPathText.Text = targetPath;
        // High contrast takes precedence over the host dark-mode flag; when neither applies, the
        // colors from the XAML stay in place.
        if (SystemParameters.HighContrast)
        {
            ApplyHighContrastPalette();
        }
        else if (host.IsDarkMode)
        {
            ApplyDarkPalette();
        }
        // Runs whichever palette was applied and passes the host dark-mode flag unchanged.
        ManagedWpfWindowSupport.EnableDarkTitleBar(this, host.IsDarkMode);
        ManagedWpfWindowSupport.EnablePerMonitorLayout(this);
    }

    /// <summary>
    /// Read from the text box each time it is accessed, not cached.
    /// </summary>
    public string EnteredValue => _valueTextBox.Text;

    /// <summary>
    /// Returns a dialog only to the caller that wins the flag; every later call returns null
    /// without building anything. The window gets a native handle and a modeless registration but
    /// is not shown here.
    /// </summary>
    internal static ManagedPocDialog? VerifyConstruction(
        IWindowService windows,
        HostInformation host,
        string sourcePath,
        string targetPath,
        string? keyboardContextId = null)
    {
        // Construction is a one-shot proof, not an everyday option. This avoids allocating a dormant
        // WPF top-level window while still exercising the HWND and ownership lifecycle.
        if (Interlocked.CompareExchange(ref _constructionVerified, 1, 0) != 0)
        {
            return null;
        }

        try
        {
            ManagedWpfWindowSupport.EnsureStaThread();
            var dialog = new ManagedPocDialog(host, sourcePath, targetPath);
            IManagedWindowRegistration? registration = null;
            try
            {
                var helper = new WindowInteropHelper(dialog)
                {
                    Owner = windows.MainWindowHandle
                };
                // EnsureHandle creates the native window without showing it; a zero handle means
                // creation failed.
                var handle = helper.EnsureHandle();
                if (handle == default)
                {
                    throw new InvalidOperationException("WPF did not create a native dialog window.");
                }

                // The host receives dialog.Close as its way to close the window, and the Closed
                // handler below releases the registration whenever the window closes, whoever
                // closes it.
                registration = windows.RegisterModelessWindow(handle, dialog.Close, keyboardContextId);
                dialog.Closed += (_, _) =>
                {
                    registration?.Dispose();
                    registration = null;
                };
                return dialog;
            }
            catch
            {
                // Undoes the work in reverse order: release any registration, then close the
                // half-built window. A failure while closing is swallowed so that the rethrow
                // reports the first error.
                registration?.Dispose();
                try
                {
                    dialog.Close();
                }
                catch
                {
                    // The original failure is the exception that should be reported.
                }

                throw;
            }
        }
        catch
        {
            // Allow a later retry after a construction failure.
            Volatile.Write(ref _constructionVerified, 0);
            throw;
        }
    }

    /// <summary>
    /// The owner is set through WindowInteropHelper so that CenterOwner centers over a native
    /// window. The dialog is returned only when ShowDialog returns true, which only the OK handler
    /// sets; otherwise the method returns null.
    /// </summary>
    public static ManagedPocDialog? ShowOwned(
        nint ownerWindow,
        HostInformation host,
        string sourcePath,
        string targetPath)
    {
        ManagedWpfWindowSupport.EnsureStaThread();

        var dialog = new ManagedPocDialog(host, sourcePath, targetPath);
        var helper = new WindowInteropHelper(dialog)
        {
            Owner = ownerWindow
        };
        return dialog.ShowDialog() == true ? dialog : null;
    }

    /// <summary>
    /// Parses the embedded XAML and requires its root to be a Grid; the stream is disposed once
    /// parsing finishes.
    /// </summary>
    private static Grid LoadContent()
    {
        using var stream = typeof(ManagedPocDialog).Assembly
            .GetManifestResourceStream(XamlResourceName)
            ?? throw new InvalidOperationException($"The embedded WPF resource '{XamlResourceName}' was not found.");
        return XamlReader.Load(stream) as Grid
            ?? throw new InvalidOperationException($"The embedded WPF resource '{XamlResourceName}' must contain a Grid.");
    }

    /// <summary>
    /// Throws if the name is missing or names an element of another type, so a XAML edit that
    /// renames a control fails at construction rather than at first use.
    /// </summary>
    private T FindRequired<T>(string name)
        where T : FrameworkElement
    {
        return _rootGrid.FindName(name) as T
            ?? throw new InvalidOperationException($"The embedded WPF resource does not define {typeof(T).Name} '{name}'.");
    }

    private void OnOkClick(object sender, RoutedEventArgs e)
    {
        // In a window shown with ShowDialog, setting DialogResult closes the window and makes
        // ShowDialog return true.
        DialogResult = true;
    }

    // WPF controls in this sample do not automatically follow the host's native theme, so apply a
    // custom dark palette.
    private void ApplyDarkPalette()
    {
        var background = new SolidColorBrush(Color.FromRgb(32, 32, 32));
        var controlBackground = new SolidColorBrush(Color.FromRgb(50, 50, 50));
        var border = new SolidColorBrush(Color.FromRgb(96, 96, 96));
        var foreground = new SolidColorBrush(Color.FromRgb(240, 240, 240));
        Background = background;
        Foreground = foreground;
        _valueTextBox.Background = controlBackground;
        _valueTextBox.BorderBrush = border;
        _valueTextBox.Foreground = foreground;
        _valueTextBox.CaretBrush = foreground;

        // Stored under the Button type key in the grid's resources, so the style applies
        // implicitly to every Button in the grid that has no Style of its own.
        var buttonStyle = new Style(typeof(Button));
        buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty, controlBackground));
        buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, foreground));
        buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, border));
        _rootGrid.Resources[typeof(Button)] = buttonStyle;
    }

    private void ApplyHighContrastPalette()
    {
        // Match standard WPF high-contrast semantics rather than the dark palette.
        Background = SystemColors.WindowBrush;
        Foreground = SystemColors.WindowTextBrush;
        _valueTextBox.Background = SystemColors.WindowBrush;
        _valueTextBox.BorderBrush = SystemColors.ActiveBorderBrush;
        _valueTextBox.Foreground = SystemColors.WindowTextBrush;
        _valueTextBox.CaretBrush = SystemColors.WindowTextBrush;

        var buttonStyle = new Style(typeof(Button));
        buttonStyle.Setters.Add(new Setter(Control.BackgroundProperty, SystemColors.ControlBrush));
        buttonStyle.Setters.Add(new Setter(Control.ForegroundProperty, SystemColors.ControlTextBrush));
        buttonStyle.Setters.Add(new Setter(Control.BorderBrushProperty, SystemColors.ActiveBorderBrush));
        _rootGrid.Resources[typeof(Button)] = buttonStyle;
    }
}
