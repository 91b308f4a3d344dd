// Stand-in for the RalmeDor native file manager: log, host information, UI queue, language texts, host paths, theme, windows, progress and launching.
using System.Collections.Concurrent;
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeDor.ManagedRuntime;
using RalmeDor.ManagedSdk;

namespace RalmeDor.Host;

/// <summary>A progress window the host shows: its title, maximum, unit and last position.</summary>
internal sealed class HostProgress(string title, ulong maximum, uint unit)
{
    public string Title { get; } = title;
    public ulong Maximum { get; } = maximum;
    public uint Unit { get; } = unit;
    public ulong Current { get; set; }
}

internal static unsafe partial class Host
{
    /// <summary>The host's build number, as GetHostInformation reports it.</summary>
    public static uint BuildNumber { get; set; } = 1;

    /// <summary>Set while the host is closing; GetHostInformation reports it.</summary>
    public static bool ShuttingDown { get; set; }

    /// <summary>The culture the host's UI runs in (language code and culture name queries).</summary>
    public static CultureInfo UiCulture { get; set; } = CultureInfo.CurrentUICulture;

    /// <summary>Screen DPI (96 = 100 %), font family and size in tenths of a point of the theme.</summary>
    public static uint Dpi { get; set; } = 96;
    public static string FontFamily { get; set; } = "Segoe UI";
    public static uint FontSizeTenths { get; set; } = 90;

    /// <summary>The owner window handle GetWindowOwner reports; 0 while the host has no window.</summary>
    public static nint MainWindowHandle { get; set; }

    /// <summary>When set, UpdateProgress reports the user's cancellation.</summary>
    public static bool CancelProgress { get; set; }

    /// <summary>When set, a file-property request is reported as no longer needed.</summary>
    public static bool CancelFileProperties { get; set; }

    /// <summary>
    /// Language texts by (kind, module, id): kind 1 = text, 2 = description. PutLanguageText fills
    /// it; GetLanguageText answers from it.
    /// </summary>
    public static Dictionary<(int Kind, int Module, int Id), string> LanguageTexts { get; } = [];

    /// <summary>Registered managed windows by handle, with their keyboard context id (or null).</summary>
    public static Dictionary<nint, string?> Windows { get; } = [];

    /// <summary>Open progress windows by handle.</summary>
    public static Dictionary<ulong, HostProgress> ProgressWindows { get; } = [];

    private static ulong _nextProgressHandle;

    private const int LanguageText = 1;
    private const int LanguageDescription = 2;
    private const int LanguageTranslate = 3;
    private const int LanguageUiLanguage = 4;
    private const int LanguageUiCulture = 5;

    // Theme colours as 0xAARRGGBB, in NativeVisualTheme's order: window background and text, dialog
    // background and text, control background and text, border, highlight background and text,
    // disabled text, accent and accent text, tooltip background and text.
    private static readonly uint[] LightColors =
    [
        0xFFFFFFFF, 0xFF000000, 0xFFF0F0F0, 0xFF000000, 0xFFFFFFFF, 0xFF000000, 0xFFA0A0A0,
        0xFF0078D7, 0xFFFFFFFF, 0xFF6D6D6D, 0xFF0078D7, 0xFFFFFFFF, 0xFFFFFFE1, 0xFF000000,
    ];
    private static readonly uint[] DarkColors =
    [
        0xFF1E1E1E, 0xFFF0F0F0, 0xFF2D2D30, 0xFFF0F0F0, 0xFF252526, 0xFFF0F0F0, 0xFF3F3F46,
        0xFF264F78, 0xFFFFFFFF, 0xFF808080, 0xFF3794FF, 0xFF000000, 0xFF2D2D30, 0xFFF0F0F0,
    ];

    public static void InstallCore(NativeHostServices* table)
    {
        table->Log = &Log;
        table->GetHostInformation = &GetHostInformation;
        table->PostUiWorkItem = &PostUiWorkItem;
        table->TranslateText = &TranslateText;
        table->GetLanguageText = &GetLanguageText;
        table->PutLanguageText = &PutLanguageText;
        table->IsFilePropertyCancellationRequested = &IsFilePropertyCancellationRequested;
        table->LaunchTarget = &LaunchTarget;
        table->GetWindowOwner = &GetWindowOwner;
        table->RegisterWindow = &RegisterWindow;
        table->UnregisterWindow = &UnregisterWindow;
        table->RegisterWindowWithKeyboardContext = &RegisterWindowWithKeyboardContext;
        table->GetHostPath = &GetHostPath;
        table->CreateProgress = &CreateProgress;
        table->UpdateProgress = &UpdateProgress;
        table->CloseProgress = &CloseProgress;
        table->GetVisualTheme = &GetVisualTheme;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static void Log(nint context, int level, char* text, int length)
    {
        try
        {
            var name = Enum.IsDefined((ExtensionLogLevel)level) ? ((ExtensionLogLevel)level).ToString() : level.ToString(CultureInfo.InvariantCulture);
            Print($"log [{name}] {Text(text, length)}");
        }
        catch
        {
            // A log line that cannot be written is dropped.
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetHostInformation(nint context, NativeHostInformation* information)
    {
        try
        {
            if (information == null || information->Size < (uint)sizeof(NativeHostInformation)) return Failure;
            // The stand-in serves every service the SDK names, so it reports every capability.
            var capabilities = Enum.GetValues<HostCapabilities>().Aggregate(HostCapabilities.None, (all, one) => all | one);
            var sdkVersion = typeof(HostCapabilities).Assembly.GetName().Version ?? new Version(1, 0);
            *information = new NativeHostInformation
            {
                Size = (uint)sizeof(NativeHostInformation),
                BuildNumber = BuildNumber,
                IsMainThread = Environment.CurrentManagedThreadId == MainThreadId ? 1 : 0,
                IsShuttingDown = ShuttingDown ? 1 : 0,
                ManagedApiVersionMajor = (uint)sdkVersion.Major,
                ManagedApiVersionMinor = (uint)sdkVersion.Minor,
                ProcessArchitecture = RuntimeInformation.ProcessArchitecture == Architecture.X64 ? 1u : 0u,
                Flags = DarkMode ? 1u : 0u,
                Capabilities = (ulong)capabilities,
            };
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    /// <summary>Queues the work item for the main thread, which runs it through ExecuteUiWorkItem.</summary>
    /// <summary>The posted UI work items that have not run yet.</summary>
    private static readonly ConcurrentDictionary<ulong, byte> PendingUiWork = new();

    /// <summary>Cancels every UI work item that has not run yet, as the host does when it stops.</summary>
    public static void CancelUiWork()
    {
        delegate* unmanaged[Stdcall]<ulong, int> cancel = &NativeExports.CancelUiWorkItem;
        foreach (var workItemId in PendingUiWork.Keys.Order())
        {
            if (PendingUiWork.TryRemove(workItemId, out _))
                Print($"ui work item {workItemId} canceled -> {cancel(workItemId)}");
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int PostUiWorkItem(nint context, ulong workItemId)
    {
        try
        {
            PendingUiWork.TryAdd(workItemId, 0);
            MainThreadWork.Add(() =>
            {
                if (!PendingUiWork.TryRemove(workItemId, out _)) return;
                delegate* unmanaged[Stdcall]<ulong, int> execute = &NativeExports.ExecuteUiWorkItem;
                var result = execute(workItemId);
                if (result != 0) Print($"ui work item {workItemId} failed with {result}");
            });
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int TranslateText(nint context, char* text, int length, char* buffer, int capacity, int* required)
    {
        try
        {
            return Reply(Translate(Text(text, length), -1), buffer, capacity, required);
        }
        catch
        {
            return Failure;
        }
    }

    /// <summary>
    /// Query 1 (text) and 2 (description) answer the table's entry for (module, id), else the input
    /// text; 3 translates the input; 4 and 5 give the UI language code and culture name.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetLanguageText(nint context, int query, int module, int id, char* text, int length,
        char* buffer, int capacity, int* required)
    {
        try
        {
            var input = Text(text, length);
            string? value;
            switch (query)
            {
                case LanguageText or LanguageDescription:
                    lock (LanguageTexts) value = LanguageTexts.GetValueOrDefault((query, module, id), input);
                    break;
                case LanguageTranslate:
                    value = Translate(input, module);
                    break;
                case LanguageUiLanguage:
                    value = UiCulture.Name.Length == 0 ? "" : UiCulture.TwoLetterISOLanguageName;
                    break;
                case LanguageUiCulture:
                    value = UiCulture.Name;
                    break;
                default:
                    return Failure;
            }

            return Reply(value, buffer, capacity, required);
        }
        catch
        {
            return Failure;
        }
    }

    /// <summary>
    /// A text to translate that is a text id (decimal) of the module answers with that id's text;
    /// anything else is returned as it came.
    /// </summary>
    private static string Translate(string text, int module)
    {
        lock (LanguageTexts)
        {
            return int.TryParse(text, NumberStyles.None, CultureInfo.InvariantCulture, out var id)
                && LanguageTexts.TryGetValue((LanguageText, module, id), out var value) ? value : text;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int PutLanguageText(nint context, int module, int id, char* text, int length, int kind)
    {
        try
        {
            if (kind is not (LanguageText or LanguageDescription)) return Failure;
            var value = Text(text, length);
            lock (LanguageTexts) LanguageTexts[(kind, module, id)] = value;
            Print($"language text {module}/{id} \"{value}\"");
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int IsFilePropertyCancellationRequested(nint cancellationContext, int* requested)
    {
        if (requested == null) return Failure;
        *requested = CancelFileProperties ? 1 : 0;
        return Success;
    }

    /// <summary>
    /// Accepts an existing file or folder (full path) or an http, https, mailto or ftp URL, prints
    /// it and reports it launched; anything else is declined (launched = 0). Nothing is started.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int LaunchTarget(nint context, char* target, int length, int* launched)
    {
        try
        {
            if (launched == null) return Failure;
            var text = Text(target, length);
            var accepted = Path.IsPathFullyQualified(text)
                ? File.Exists(text) || Directory.Exists(text)
                : Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https" or "mailto" or "ftp";
            *launched = accepted ? 1 : 0;
            Print(accepted ? $"launch {text}" : $"launch declined {text}");
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetWindowOwner(nint context, nint* owner)
    {
        if (owner == null) return Failure;
        *owner = MainWindowHandle;
        return Success;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int RegisterWindow(nint context, nint window) => AddWindow(window, null);

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int RegisterWindowWithKeyboardContext(nint context, nint window, char* contextId, int length)
    {
        try
        {
            var id = Text(contextId, length);
            return id.Length == 0 ? Failure : AddWindow(window, id);
        }
        catch
        {
            return Failure;
        }
    }

    /// <summary>A handle is registered once; a zero or already registered handle is refused.</summary>
    private static int AddWindow(nint window, string? keyboardContext)
    {
        lock (Windows)
        {
            if (window == 0 || !Windows.TryAdd(window, keyboardContext)) return Failure;
        }

        Print(keyboardContext is null
            ? $"register window 0x{window:X}"
            : $"register window 0x{window:X} context {keyboardContext}");
        return Success;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int UnregisterWindow(nint context, nint window)
    {
        lock (Windows)
        {
            if (!Windows.Remove(window)) return Failure;
        }

        Print($"unregister window 0x{window:X}");
        return Success;
    }

    /// <summary>
    /// Kinds 1-5 are the application, configuration, extension package, extension data and
    /// temporary folders, all under the data folder and created when asked for.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetHostPath(nint context, int kind, char* buffer, int capacity, int* required)
    {
        try
        {
            string? name = kind switch
            {
                1 => "Application",
                2 => "Config",
                3 => "Extensions",
                4 => "ExtensionData",
                5 => "Temp",
                _ => null,
            };
            if (name is null) return Failure;
            var path = Directory.CreateDirectory(Path.GetFullPath(Path.Combine(DataDirectory, name))).FullName;
            return Reply(path, buffer, capacity, required);
        }
        catch
        {
            return Failure;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CreateProgress(nint context, char* title, int titleLength, char* message, int messageLength,
        ulong maximum, uint unit, ulong* handle)
    {
        try
        {
            if (handle == null) return Failure;
            *handle = 0;
            var name = Text(title, titleLength);
            if (name.Length == 0 || maximum == 0 || unit is not (1 or 2)) return Failure;
            ulong id;
            lock (ProgressWindows)
            {
                id = ++_nextProgressHandle;
                ProgressWindows.Add(id, new HostProgress(name, maximum, unit));
            }

            *handle = id;
            Print($"progress {id} open \"{name}\" \"{Text(message, messageLength)}\" 0/{maximum} {UnitName(unit)}");
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    /// <summary>
    /// A current of ulong.MaxValue keeps the position and a null text keeps that text; a call that
    /// changes nothing only polls for cancellation and prints nothing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int UpdateProgress(nint context, ulong handle, ulong current, char* item, int itemLength,
        char* message, int messageLength, int* cancelled)
    {
        try
        {
            if (cancelled == null) return Failure;
            HostProgress? progress;
            lock (ProgressWindows)
            {
                if (!ProgressWindows.TryGetValue(handle, out progress)) return Failure;
                if (current != ulong.MaxValue)
                {
                    if (current > progress.Maximum) return Failure;
                    progress.Current = current;
                }
            }

            if (current != ulong.MaxValue || item != null || message != null)
            {
                var line = $"progress {handle} {progress.Current}/{progress.Maximum} {UnitName(progress.Unit)}";
                if (item != null) line += $" item \"{Text(item, itemLength)}\"";
                if (message != null) line += $" message \"{Text(message, messageLength)}\"";
                Print(line);
            }

            *cancelled = CancelProgress ? 1 : 0;
            if (CancelProgress) Print($"progress {handle} cancelled");
            return Success;
        }
        catch
        {
            return Failure;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CloseProgress(nint context, ulong handle)
    {
        lock (ProgressWindows)
        {
            if (!ProgressWindows.Remove(handle)) return Failure;
        }

        Print($"progress {handle} close");
        return Success;
    }

    private static string UnitName(uint unit) => unit == 2 ? "bytes" : "items";

    /// <summary>
    /// Fills the light or dark theme (Host.DarkMode) and copies the font family name; when the
    /// buffer is too small it reports the characters needed and answers BufferTooSmall.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetVisualTheme(nint context, NativeVisualTheme* theme, char* fontFamily, int capacity)
    {
        try
        {
            if (theme == null) return Failure;
            var dark = DarkMode;
            var family = FontFamily;
            *theme = new NativeVisualTheme
            {
                Size = (uint)sizeof(NativeVisualTheme),
                Flags = dark ? 1u : 0u,
                DpiX = Dpi,
                DpiY = Dpi,
                FontPointSizeTenths = FontSizeTenths,
                RequiredFontFamilyCharacters = (uint)family.Length,
            };
            (dark ? DarkColors : LightColors).CopyTo(new Span<uint>(&theme->WindowBackground, LightColors.Length));
            return Reply(family, fontFamily, capacity, null);
        }
        catch
        {
            return Failure;
        }
    }
}
