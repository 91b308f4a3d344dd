// Stand-in for the RalmeDor native file manager: start-up (service table, sample loading), the command loop and the UI pump.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeDor.ManagedRuntime;

namespace RalmeDor.Host;

internal static class Program
{
    private static int Main(string[] args)
    {
        string? left = null, right = null, data = null, sample = null;
        for (var index = 0; index + 1 < args.Length; index += 2)
        {
            switch (args[index])
            {
                case "--left": left = args[index + 1]; break;
                case "--right": right = args[index + 1]; break;
                case "--data": data = args[index + 1]; break;
                case "--sample": sample = args[index + 1]; break;
                default: Console.Error.WriteLine($"unknown option {args[index]}"); return 2;
            }
        }

        if (left is null || right is null || args.Length % 2 != 0)
        {
            Console.Error.WriteLine(
                "usage: RalmeDorHost --left DIR --right DIR [--data DIR] [--sample PATH]");
            return 2;
        }

        data ??= Path.Combine(Path.GetTempPath(), "RalmeDorHost");
        if (!Host.Start(left, right, data, sample)) return 1;
        var reader = new Thread(() =>
        {
            while (Console.ReadLine() is { } line) Host.Lines.Add(line);
            Host.InputEnded = true;
            Host.Lines.Add(null);
        }) { IsBackground = true, Name = "input reader" };
        reader.Start();
        var echo = Console.IsInputRedirected;
        // The main thread is the UI thread: it runs queued main-thread work whenever there is
        // some, and otherwise takes the next command line.
        while (!(Host.InputEnded && Host.Lines.Count == 0))
        {
            if (Host.MainThreadWork.TryTake(out var work, 10))
            {
                Host.Run(work);
                continue;
            }

            if (!Host.Lines.TryTake(out var line)) continue;
            if (line is null) break;
            if (echo) Host.Print("> " + line);
            if (!Host.Execute(line)) return 0;
        }

        Host.Execute("quit");
        return 0;
    }
}

internal static unsafe partial class Host
{
    private const uint AbiVersion = 24;
    private const nint CallContext = 1;
    private const string SampleAssemblyName = "RalmeDor.ManagedPocSample.dll";
    private const string SampleNamespace = "RalmeDor.ManagedPocSample.";
    private static bool _initialized;
    private static string? _samplePath;
    private static ulong _applicationExtension, _propertiesExtension, _thumbnailsExtension;
    private static ulong _application, _properties, _thumbnails;
    private static readonly Dictionary<string, ulong> _applications = new(StringComparer.Ordinal);
    private static nint _lastResultContext;

    /// <summary>Set by the input reader at the end of the input.</summary>
    public static bool InputEnded { get; set; }

    /// <summary>Each panel shows its folder in one unlocked tab with no focus or selection; left is active.</summary>
    public static void ResetPanels(string[] folders)
    {
        for (var side = 0; side < 2; side++)
        {
            var panel = Panels[side];
            panel.Tabs.Clear();
            panel.LockedTabs.Clear();
            panel.Tabs.Add(folders[side]);
            panel.ActiveTab = 0;
            panel.Focus = null;
            panel.Selection.Clear();
        }

        ActivePanel = 0;
    }

    /// <summary>
    /// Sets the panels and the data folder, initializes the runtime with a full service table
    /// (once per process: the runtime keeps the first table), loads the sample's three extensions
    /// (once per sample path), then registers and creates them; a second call first destroys the
    /// instances of the first. False, with the reason printed, when a step fails.
    /// </summary>
    public static bool Start(string left, string right, string data, string? samplePath)
    {
        MainThreadId = Environment.CurrentManagedThreadId;
        Quit();
        string[] folders = [Path.GetFullPath(left), Path.GetFullPath(right)];
        foreach (var folder in folders.Where(folder => !Directory.Exists(folder)))
        {
            Print($"error: the panel folder {folder} does not exist");
            return false;
        }

        ResetPanels(folders);
        DataDirectory = Directory.CreateDirectory(Path.GetFullPath(data)).FullName;
        var sample = samplePath is null ? FindSample() : Path.GetFullPath(samplePath);
        if (sample is null || !File.Exists(sample))
        {
            Print($"error: the sample assembly {sample ?? SampleAssemblyName} was not found; " +
                  "build RalmeDor.ManagedPocSample first or pass --sample PATH");
            return false;
        }

        if (!_initialized)
        {
            var table = new NativeHostServices { Size = (uint)sizeof(NativeHostServices), AbiVersion = AbiVersion };
            InstallCore(&table);
            InstallRegistration(&table);
            InstallPanels(&table);
            InstallStorage(&table);
            delegate* unmanaged[Stdcall]<NativeHostServices*, nint, int> initialize = &NativeExports.Initialize;
            if (Report("Initialize", initialize(&table, CallContext)) != 0) return false;
            _initialized = true;
        }

        if (_samplePath != sample)
        {
            if (Load(sample, SampleNamespace + "HostFxrPocExtension", 1, "application", out _applicationExtension) != 0 ||
                Load(sample, SampleNamespace + "ManagedPocFileProperties", 2, "file properties", out _propertiesExtension) != 0 ||
                Load(sample, SampleNamespace + "ManagedPocThumbnailProvider", 3, "thumbnails", out _thumbnailsExtension) != 0)
            {
                _samplePath = null;
                return false;
            }

            _samplePath = sample;
        }

        delegate* unmanaged[Stdcall]<ulong, nint, int> register = &NativeExports.Register;
        delegate* unmanaged[Stdcall]<ulong, nint, int> registerProperties = &NativeExports.RegisterFileProperties;
        delegate* unmanaged[Stdcall]<ulong, nint, ulong*, int> create = &NativeExports.Create;
        delegate* unmanaged[Stdcall]<ulong, nint, ulong*, int> createProperties = &NativeExports.CreateFilePropertyProvider;
        delegate* unmanaged[Stdcall]<ulong, nint, ulong*, int> createThumbnails = &NativeExports.CreateThumbnailProvider;
        var ok = Report("Register", register(_applicationExtension, CallContext)) == 0;
        ok &= Report("RegisterFileProperties", registerProperties(_propertiesExtension, CallContext)) == 0;
        ulong application, properties, thumbnails;
        ok &= Report("Create", create(_applicationExtension, CallContext, &application), $"instance {application}") == 0;
        ok &= Report("CreateFilePropertyProvider", createProperties(_propertiesExtension, CallContext, &properties),
            $"instance {properties}") == 0;
        ok &= Report("CreateThumbnailProvider", createThumbnails(_thumbnailsExtension, CallContext, &thumbnails),
            $"instance {thumbnails}") == 0;
        (_application, _properties, _thumbnails) = (application, properties, thumbnails);
        InstanceHandles[CallContext] = application;
        Pump();
        Print($"ready: left {folders[0]}, right {folders[1]}, data {DataDirectory}; type help for the commands");
        return ok;
    }

    /// <summary>
    /// Runs one command line on the calling thread (the UI thread from now on), then the
    /// main-thread work it left pending. False after quit.
    /// </summary>
    public static bool Execute(string line)
    {
        MainThreadId = Environment.CurrentManagedThreadId;
        var more = true;
        try
        {
            more = Command(Tokenize(line));
        }
        catch (Exception exception)
        {
            Print($"error: {exception.Message}");
        }

        Pump();
        return more;
    }

    /// <summary>
    /// Runs queued main-thread work until none arrives within waitMilliseconds (0: only what is
    /// queued now); the tests wait for asynchronous work with it.
    /// </summary>
    public static void Pump(int waitMilliseconds = 0)
    {
        MainThreadId = Environment.CurrentManagedThreadId;
        while (MainThreadWork.TryTake(out var work, waitMilliseconds)) Run(work);
    }

    public static void Run(Action work)
    {
        try
        {
            work();
        }
        catch (Exception exception)
        {
            Print($"error: main-thread work failed: {exception.Message}");
        }
    }

    /// <summary>Destroys the application instance and both providers that are alive.</summary>
    private static void Quit()
    {
        delegate* unmanaged[Stdcall]<ulong, nint, int> destroy = &NativeExports.Destroy;
        delegate* unmanaged[Stdcall]<ulong, nint, int> destroyProperties = &NativeExports.DestroyFilePropertyProvider;
        delegate* unmanaged[Stdcall]<ulong, nint, int> destroyThumbnails = &NativeExports.DestroyThumbnailProvider;
        CancelUiWork();
        if (_application != 0) Report("Destroy", destroy(_application, CallContext));
        if (_properties != 0) Report("DestroyFilePropertyProvider", destroyProperties(_properties, CallContext));
        if (_thumbnails != 0) Report("DestroyThumbnailProvider", destroyThumbnails(_thumbnails, CallContext));
        _application = _properties = _thumbnails = 0;
        Pump();
    }

    /// <summary>
    /// Makes another application extension the instance that the typed commands drive (the tests'
    /// own): loaded, registered and created on first use or when fresh, otherwise the instance
    /// created before. The sample's instance stays alive and is taken back with its type name.
    /// </summary>
    internal static bool UseApplication(string assembly, string typeName, bool fresh = false)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, int> register = &NativeExports.Register;
        delegate* unmanaged[Stdcall]<ulong, nint, ulong*, int> create = &NativeExports.Create;
        _applications.TryAdd(SampleNamespace + "HostFxrPocExtension", _application);
        if (fresh || !_applications.TryGetValue(typeName, out var instance))
        {
            instance = 0;
            var ok = Load(assembly, typeName, 1, "application", out var extension) == 0 &&
                Report("Register", register(extension, CallContext)) == 0 &&
                Report("Create", create(extension, CallContext, &instance), $"instance {instance}") == 0;
            if (!ok) return false;
            _applications[typeName] = instance;
        }

        _application = InstanceHandles[CallContext] = instance;
        Pump();
        return true;
    }

    private static int Load(string assembly, string typeName, uint kind, string kindName, out ulong handle)
    {
        delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, uint, ulong*, int> load = &NativeExports.LoadExtension;
        var type = typeName[(typeName.LastIndexOf('.') + 1)..];
        ulong loaded;
        fixed (char* path = assembly)
        fixed (char* name = typeName)
        {
            var result = Report($"LoadExtension {type} ({kindName})",
                load(CallContext, path, assembly.Length, name, typeName.Length, kind, &loaded), $"extension {loaded}");
            handle = loaded;
            return result;
        }
    }

    /// <summary>The built sample, looked up from the program's folder and the current one upwards.</summary>
    private static string? FindSample()
    {
        foreach (var start in new[] { AppContext.BaseDirectory, Environment.CurrentDirectory })
        {
            for (var folder = new DirectoryInfo(start); folder is not null; folder = folder.Parent)
            {
                var candidate = Path.Combine(folder.FullName, "RalmeDor.ManagedPocSample", "bin", "Debug",
                    "net10.0-windows", SampleAssemblyName);
                if (File.Exists(candidate)) return candidate;
            }
        }

        return null;
    }

    /// <summary>Prints "what -> code[: detail]" and returns the code.</summary>
    private static int Report(string what, int code, string? detail = null)
    {
        Print(detail is null ? $"{what} -> {code}" : $"{what} -> {code}: {detail}");
        return code;
    }

    private static nint NextResultContext() => ++_lastResultContext;
}
