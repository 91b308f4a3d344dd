// Stand-in for the RalmeDor native file manager: the state that its service callbacks share.
using System.Collections.Concurrent;
using RalmeDor.ManagedRuntime;

namespace RalmeDor.Host;

/// <summary>
/// One panel over a real folder: its tabs (each a folder path), the active tab, the focused
/// item's name and the selected items' names.
/// </summary>
internal sealed class HostPanel
{
    public List<string> Tabs { get; } = [];
    public HashSet<int> LockedTabs { get; } = [];
    public int ActiveTab { get; set; }
    public string Path
    {
        get => Tabs[ActiveTab];
        set => Tabs[ActiveTab] = value;
    }
    public string? Focus { get; set; }
    public SortedSet<string> Selection { get; } = new(StringComparer.Ordinal);
}

internal static unsafe partial class Host
{
    public const int Success = 0;
    public const int Failure = 1;
    public const int BufferTooSmall = 3;

    /// <summary>Where everything the host prints goes; the tests swap it.</summary>
    public static TextWriter Out { get; set; } = Console.Out;

    /// <summary>Input lines: typed commands and dialog answers, in order.</summary>
    public static BlockingCollection<string?> Lines { get; } = new();

    /// <summary>Work for the main (UI) thread: posted UI work items and deferred completions.</summary>
    public static BlockingCollection<Action> MainThreadWork { get; } = new();

    public static int MainThreadId { get; set; } = Environment.CurrentManagedThreadId;
    public static string DataDirectory { get; set; } = "";

    /// <summary>Index 0 is the left panel, 1 the right one.</summary>
    public static HostPanel[] Panels { get; } = [new(), new()];

    /// <summary>The active (source) panel's index; the other is the target.</summary>
    public static int ActivePanel { get; set; }

    public static bool DarkMode { get; set; }

    public static void Print(string text)
    {
        lock (Out) Out.WriteLine(text);
    }

    /// <summary>Prints a dialog's prompt and answers it from the next input line (null at the end).</summary>
    public static string? Ask(string prompt)
    {
        Print(prompt);
        return Lines.Take();
    }

    /// <summary>Runs work on the main thread after the current call returns.</summary>
    public static void Defer(Action work) => MainThreadWork.Add(work);

    public static string Text(char* text, int length) =>
        text == null || length <= 0 ? string.Empty : new string(text, 0, length);

    /// <summary>Panel index for a PanelReference value (0 = source = active, 1 = target).</summary>
    public static int PanelIndex(int panelReference) => panelReference == 0 ? ActivePanel : 1 - ActivePanel;

    /// <summary>
    /// Copies value into buffer when it fits (with a terminating NUL when terminate is set) and
    /// reports the characters it needs in *required; BufferTooSmall when it does not fit.
    /// </summary>
    public static int Reply(string value, char* buffer, int capacity, int* required, bool terminate = false)
    {
        var needed = value.Length + (terminate ? 1 : 0);
        if (required != null) *required = needed;
        if (buffer == null || capacity < needed) return BufferTooSmall;
        value.CopyTo(new Span<char>(buffer, capacity));
        if (terminate) buffer[value.Length] = '\0';
        return Success;
    }

    /// <summary>
    /// Describes a real file or folder as the runtime reads it: name and full path are appended to
    /// characters and referenced by offset; flags are Directory (1) and Valid (8).
    /// </summary>
    public static NativePanelFileItemSnapshot Item(string fullPath, List<char> characters)
    {
        FileSystemInfo info = Directory.Exists(fullPath) ? new DirectoryInfo(fullPath) : new FileInfo(fullPath);
        var item = new NativePanelFileItemSnapshot
        {
            Size = (uint)sizeof(NativePanelFileItemSnapshot),
            Flags = (info is DirectoryInfo ? 1u : 0u) | 8u,
            WindowsAttributes = info.Exists ? (uint)info.Attributes : 0,
            FileSize = info is FileInfo { Exists: true } file ? (ulong)file.Length : 0,
            CreationTime = info.Exists ? info.CreationTimeUtc.ToFileTimeUtc() : 0,
            LastAccessTime = info.Exists ? info.LastAccessTimeUtc.ToFileTimeUtc() : 0,
            LastWriteTime = info.Exists ? info.LastWriteTimeUtc.ToFileTimeUtc() : 0,
        };
        item.NameOffset = (uint)characters.Count;
        item.NameLength = (uint)info.Name.Length;
        characters.AddRange(info.Name);
        item.FullPathOffset = (uint)characters.Count;
        item.FullPathLength = (uint)info.FullName.Length;
        characters.AddRange(info.FullName);
        return item;
    }
}
