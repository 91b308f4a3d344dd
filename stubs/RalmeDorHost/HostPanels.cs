// Stand-in for the RalmeDor native file manager: panels and tabs over real folders, user commands, clipboard, dialogs, status and command-state refresh.
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeDor.ManagedRuntime;

namespace RalmeDor.Host;

internal static unsafe partial class Host
{
    /// <summary>The configured user commands by GUID (InstallPanels adds the starting ones).</summary>
    public static Dictionary<Guid, string> UserCommands { get; } = [];

    /// <summary>The in-memory clipboard: text or a file list (setting one clears the other).</summary>
    public static string? ClipboardText { get; set; }
    public static List<string>? ClipboardFiles { get; set; }

    private static readonly StringComparison PanelPathComparison =
        OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal;

    public static void InstallPanels(NativeHostServices* table)
    {
        table->ShowMessage = &ShowMessage;
        table->GetPanelSnapshot = &GetPanelSnapshot;
        table->Confirm = &Confirm;
        table->SetClipboardText = &SetClipboardText;
        table->PanelAction = &PanelAction;
        table->RunUserCommand = &RunUserCommand;
        table->GetPanelText = &GetPanelText;
        table->ShowPanelPath = &ShowPanelPath;
        table->ShowFileDialog = &ShowFileDialog;
        table->GetClipboardFiles = &GetClipboardFiles;
        table->SetClipboardFiles = &SetClipboardFiles;
        table->ShowTextPrompt = &ShowTextPrompt;
        table->ShowFolderPicker = &ShowFolderPicker;
        table->GetPanelTabs = &GetPanelTabs;
        table->SetPanelSelection = &SetPanelSelection;
        table->RequestCommandStateRefresh = &RequestCommandStateRefresh;
        table->GetClipboardText = &GetClipboardText;
        table->ShowMessageBox = &ShowMessageBox;
        table->SetStatusText = &SetStatusText;
        table->ShowInfoTip = &ShowInfoTip;
        UserCommands.TryAdd(Guid.Parse("3f2b8c1e-6a4d-4e9b-9c7a-1d2e3f4a5b6c"), "Open terminal here");
        UserCommands.TryAdd(Guid.Parse("8d7c6b5a-4f3e-4d2c-8b1a-0f9e8d7c6b5a"), "Compare folders");
    }

    // ---- helpers ----

    private static string PanelSideName(int index) => index == 0 ? "left" : "right";

    private static string PanelQuote(string text) => "\"" + text.Replace("\r", "").Replace("\n", "\\n") + "\"";

    private static int PanelFailure(string what, Exception exception)
    {
        Print($"{what} failed: {exception.Message}");
        return Failure;
    }

    /// <summary>The names of the real entries of the panel's folder (none when it is gone).</summary>
    private static List<string> PanelEntries(HostPanel panel) =>
        Directory.Exists(panel.Path)
            ? Directory.EnumerateFileSystemEntries(panel.Path).Select(entry => Path.GetFileName(entry)).ToList()
            : [];

    /// <summary>
    /// The entry name that a name or path denotes when it is an existing entry of the panel's
    /// folder; null otherwise.
    /// </summary>
    private static string? PanelEntryName(HostPanel panel, string item)
    {
        if (item.Length == 0) return null;
        var full = Path.GetFullPath(Path.Combine(panel.Path, item));
        var folder = Path.TrimEndingDirectorySeparator(Path.GetFullPath(panel.Path));
        return Path.Exists(full) && string.Equals(Path.GetDirectoryName(full), folder, PanelPathComparison)
            ? Path.GetFileName(full)
            : null;
    }

    /// <summary>The focused entry while it still exists.</summary>
    private static string? PanelFocus(HostPanel panel) =>
        panel.Focus is { } focus && Path.Exists(Path.Combine(panel.Path, focus)) ? focus : null;

    /// <summary>Splits count NUL-terminated texts packed in characters; null when malformed.</summary>
    private static string[]? PanelUnpack(char* characters, int characterCount, int count)
    {
        if (characterCount < 0 || count < 0) return null;
        var parts = Text(characters, characterCount).Split('\0');
        return parts.Length == count + 1 && parts[^1].Length == 0 ? parts[..count] : null;
    }

    /// <summary>Navigation shared by PanelAction (by panel reference) and ShowPanelPath (by side).</summary>
    private static int PanelNavigate(string verb, int index, string path, string focus, bool newTab)
    {
        var panel = Panels[index];
        var full = Path.GetFullPath(Path.Combine(panel.Path, path));
        if (!Directory.Exists(full))
        {
            Print($"{verb} {PanelSideName(index)} {full} failed: no such folder");
            return Failure;
        }

        // A locked tab keeps its folder: the navigation opens a new tab instead.
        newTab |= panel.LockedTabs.Contains(panel.ActiveTab);
        if (newTab)
        {
            panel.Tabs.Add(full);
            panel.ActiveTab = panel.Tabs.Count - 1;
        }
        else
        {
            panel.Path = full;
        }

        panel.Selection.Clear();
        panel.Focus = PanelEntryName(panel, focus);
        Print($"{verb} {PanelSideName(index)} {full}{(newTab ? " in new tab" : "")}" +
            (panel.Focus is null ? "" : $" focus {panel.Focus}"));
        return Success;
    }

    // ---- panels ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetPanelSnapshot(
        nint context,
        int panelReference,
        NativePanelSnapshot* snapshot,
        NativePanelFileItemSnapshot* items,
        int itemCapacity,
        char* characters,
        int characterCapacity)
    {
        try
        {
            if (panelReference is not (0 or 1) || snapshot == null || itemCapacity < 0 ||
                (items == null && itemCapacity > 0))
            {
                return Failure;
            }

            var index = PanelIndex(panelReference);
            var panel = Panels[index];
            var text = new List<char>();
            var result = new NativePanelSnapshot
            {
                Size = (uint)sizeof(NativePanelSnapshot),
                Panel = (uint)panelReference,
                Flags = (Directory.Exists(panel.Path) ? 1u : 0u) | (index == ActivePanel ? 2u : 0u) |
                    (index == 0 ? 4u : 0u),
                CurrentPathOffset = 0,
                CurrentPathLength = (uint)panel.Path.Length,
            };
            text.AddRange(panel.Path);
            if (PanelFocus(panel) is { } focus)
            {
                result.FocusedItem = Item(Path.Combine(panel.Path, focus), text);
                result.Flags |= 8;
            }

            // Selected entries that still exist, as many as the item buffer holds.
            var selected = panel.Selection.Where(name => Path.Exists(Path.Combine(panel.Path, name))).ToList();
            var kept = selected.Take(itemCapacity).Select(name => Item(Path.Combine(panel.Path, name), text)).ToArray();
            if (kept.Length < selected.Count) result.Flags |= 16;
            result.SelectedItemCount = (uint)kept.Length;
            result.TotalSelectedItemCount = (uint)selected.Count;
            result.RequiredCharacterCount = (uint)text.Count;
            *snapshot = result;
            if (characters == null || text.Count > characterCapacity) return BufferTooSmall;
            kept.AsSpan().CopyTo(new Span<NativePanelFileItemSnapshot>(items, itemCapacity));
            CollectionsMarshal.AsSpan(text).CopyTo(new Span<char>(characters, characterCapacity));
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("panel snapshot", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetPanelText(
        nint context,
        int panelReference,
        int kind,
        uint flags,
        char* buffer,
        int capacity,
        int* requiredLength,
        int* available)
    {
        try
        {
            if (panelReference is not (0 or 1) || requiredLength == null || available == null) return Failure;
            var panel = Panels[PanelIndex(panelReference)];
            // Kind 1 is the folder path, 2 the focused item (its full path with flag 1).
            string? value;
            switch (kind)
            {
                case 1:
                    value = panel.Path;
                    break;
                case 2:
                    value = PanelFocus(panel) is { } focus
                        ? (flags & 1) != 0 ? Path.Combine(panel.Path, focus) : focus
                        : null;
                    break;
                default:
                    return Failure;
            }

            *available = value is null ? 0 : 1;
            *requiredLength = 0;
            return value is null ? Success : Reply(value, buffer, capacity, requiredLength);
        }
        catch (Exception exception)
        {
            return PanelFailure("panel text", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetPanelTabs(
        nint context,
        int panelReference,
        NativePanelTabSnapshot* tabs,
        int tabCapacity,
        char* characters,
        int characterCapacity,
        int* tabCount,
        int* requiredCharacters)
    {
        try
        {
            if (panelReference is not (0 or 1) || tabCount == null || requiredCharacters == null) return Failure;
            var index = PanelIndex(panelReference);
            var panel = Panels[index];
            var text = new List<char>();
            var list = new NativePanelTabSnapshot[panel.Tabs.Count];
            for (var tab = 0; tab < list.Length; tab++)
            {
                var path = panel.Tabs[tab];
                var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path;
                list[tab] = new NativePanelTabSnapshot
                {
                    Size = (uint)sizeof(NativePanelTabSnapshot),
                    Flags = (tab == panel.ActiveTab ? 1u : 0u) | (panel.LockedTabs.Contains(tab) ? 2u : 0u),
                    Index = (uint)tab,
                    Side = (uint)index + 1,
                    TitleOffset = (uint)text.Count,
                    TitleLength = (uint)title.Length,
                    PathOffset = (uint)(text.Count + title.Length),
                    PathLength = (uint)path.Length,
                };
                text.AddRange(title);
                text.AddRange(path);
            }

            *tabCount = list.Length;
            *requiredCharacters = text.Count;
            if (list.Length > tabCapacity || (tabs == null && list.Length > 0)) return Failure;
            if (characters == null || text.Count > characterCapacity) return BufferTooSmall;
            list.AsSpan().CopyTo(new Span<NativePanelTabSnapshot>(tabs, tabCapacity));
            CollectionsMarshal.AsSpan(text).CopyTo(new Span<char>(characters, characterCapacity));
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("panel tabs", exception);
        }
    }

    /// <summary>
    /// Actions: 1 navigate (path, focus item; flags 1 = new tab), 2 refresh, 3 activate, 4 focus
    /// item (item), 6 activate tab and 7 close tab (tab index in flags).
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int PanelAction(
        nint context,
        int panelReference,
        int action,
        char* path,
        int pathLength,
        char* item,
        int itemLength,
        uint flags)
    {
        try
        {
            if (panelReference is not (0 or 1)) return Failure;
            var index = PanelIndex(panelReference);
            var panel = Panels[index];
            var side = PanelSideName(index);
            switch (action)
            {
                case 1:
                    return PanelNavigate("navigate", index, Text(path, pathLength), Text(item, itemLength), (flags & 1) != 0);
                case 2:
                    // The folder is read again: entries that went away lose focus and selection.
                    panel.Focus = PanelFocus(panel);
                    panel.Selection.IntersectWith(PanelEntries(panel));
                    Print($"refresh {side} {panel.Path}");
                    return Success;
                case 3:
                    ActivePanel = index;
                    Print($"activate {side}");
                    return Success;
                case 4:
                    var name = PanelEntryName(panel, Text(item, itemLength));
                    if (name is null)
                    {
                        Print($"focus {side} {Text(item, itemLength)} failed: no such item");
                        return Failure;
                    }

                    panel.Focus = name;
                    Print($"focus {side} {name}");
                    return Success;
                case 6:
                case 7:
                    var tab = (int)flags;
                    var shown = panel.Path;
                    if (flags >= (uint)panel.Tabs.Count ||
                        (action == 7 && (panel.Tabs.Count == 1 || panel.LockedTabs.Contains(tab))))
                    {
                        Print($"{(action == 6 ? "activate" : "close")} tab {side} {flags} failed");
                        return Failure;
                    }

                    if (action == 6)
                    {
                        panel.ActiveTab = tab;
                        Print($"activate tab {side} {tab} {panel.Path}");
                    }
                    else
                    {
                        var closed = panel.Tabs[tab];
                        panel.Tabs.RemoveAt(tab);
                        var locked = panel.LockedTabs.Select(value => value > tab ? value - 1 : value).ToList();
                        panel.LockedTabs.Clear();
                        panel.LockedTabs.UnionWith(locked);
                        if (panel.ActiveTab > tab || panel.ActiveTab == panel.Tabs.Count) panel.ActiveTab--;
                        Print($"close tab {side} {tab} {closed}");
                    }

                    // Focus and selection belong to the folder shown; a change of folder drops them.
                    if (!string.Equals(panel.Path, shown, PanelPathComparison))
                    {
                        panel.Focus = null;
                        panel.Selection.Clear();
                    }

                    return Success;
                default:
                    return Failure;
            }
        }
        catch (Exception exception)
        {
            return PanelFailure("panel action", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowPanelPath(
        nint context,
        int side,
        char* path,
        int pathLength,
        char* item,
        int itemLength,
        uint flags)
    {
        try
        {
            // Side 1 is the left panel, 2 the right one.
            return side is 1 or 2
                ? PanelNavigate("show path", side - 1, Text(path, pathLength), Text(item, itemLength), (flags & 1) != 0)
                : Failure;
        }
        catch (Exception exception)
        {
            return PanelFailure("show path", exception);
        }
    }

    /// <summary>Modes: 1 select, 2 unselect (the packed paths), 3 select all, 4 clear, 5 invert.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int SetPanelSelection(
        nint context,
        int panelReference,
        uint mode,
        char* paths,
        int characterCount,
        int pathCount)
    {
        try
        {
            var values = PanelUnpack(paths, characterCount, pathCount);
            if (panelReference is not (0 or 1) || values is null) return Failure;
            var index = PanelIndex(panelReference);
            var panel = Panels[index];
            var side = PanelSideName(index);
            // Paths outside the panel's folder name nothing there and are skipped.
            var names = values.Select(value => PanelEntryName(panel, value)).OfType<string>().ToList();
            switch (mode)
            {
                case 1:
                    panel.Selection.UnionWith(names);
                    Print($"select {side} {string.Join(" ", names)}".TrimEnd());
                    break;
                case 2:
                    panel.Selection.ExceptWith(names);
                    Print($"unselect {side} {string.Join(" ", names)}".TrimEnd());
                    break;
                case 3:
                    panel.Selection.UnionWith(PanelEntries(panel));
                    Print($"select all {side} ({panel.Selection.Count} selected)");
                    break;
                case 4:
                    panel.Selection.Clear();
                    Print($"clear selection {side}");
                    break;
                case 5:
                    var inverted = PanelEntries(panel).Where(name => !panel.Selection.Contains(name)).ToList();
                    panel.Selection.Clear();
                    panel.Selection.UnionWith(inverted);
                    Print($"invert selection {side} ({panel.Selection.Count} selected)");
                    break;
                default:
                    return Failure;
            }

            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("panel selection", exception);
        }
    }

    // ---- user commands ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int RunUserCommand(nint context, char* commandId, int commandIdLength, int* found)
    {
        try
        {
            if (found == null || !Guid.TryParse(Text(commandId, commandIdLength), out var id)) return Failure;
            var known = UserCommands.TryGetValue(id, out var name);
            *found = known ? 1 : 0;
            Print(known ? $"user command {id:D} {name}" : $"user command {id:D} not found");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("user command", exception);
        }
    }

    // ---- clipboard ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int SetClipboardText(nint context, char* text, int length)
    {
        try
        {
            ClipboardText = Text(text, length);
            ClipboardFiles = null;
            Print($"clipboard text {PanelQuote(ClipboardText)}");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("clipboard text", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetClipboardText(nint context, char* buffer, int capacity, int* requiredLength, int* available)
    {
        try
        {
            if (requiredLength == null || available == null) return Failure;
            *available = ClipboardText is null ? 0 : 1;
            *requiredLength = 0;
            return ClipboardText is null ? Success : Reply(ClipboardText, buffer, capacity, requiredLength);
        }
        catch (Exception exception)
        {
            return PanelFailure("clipboard text", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int SetClipboardFiles(nint context, char* paths, int characterCount, int pathCount)
    {
        try
        {
            var values = PanelUnpack(paths, characterCount, pathCount);
            if (values is null || values.Any(value => value.Length == 0)) return Failure;
            ClipboardFiles = [.. values];
            ClipboardText = null;
            Print($"clipboard files {string.Join(" ", values.Select(PanelQuote))}".TrimEnd());
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("clipboard files", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int GetClipboardFiles(nint context, char* buffer, int capacity, int* requiredCharacters, int* pathCount)
    {
        try
        {
            if (requiredCharacters == null || pathCount == null) return Failure;
            var files = ClipboardFiles ?? [];
            *pathCount = files.Count;
            return Reply(string.Concat(files.Select(file => file + "\0")), buffer, capacity, requiredCharacters);
        }
        catch (Exception exception)
        {
            return PanelFailure("clipboard files", exception);
        }
    }

    // ---- dialogs ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowMessage(nint context, char* title, int titleLength, char* message, int messageLength)
    {
        try
        {
            Print($"message {PanelQuote(Text(title, titleLength))} {PanelQuote(Text(message, messageLength))}");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("message", exception);
        }
    }

    /// <summary>
    /// Style: buttons in bits 0-3 (0 ok, 1 ok/cancel, 2 yes/no, 3 yes/no/cancel), severity in bits
    /// 4-7 (information, warning, error, question), default button index in bits 8-11. The answer
    /// is IDOK 1, IDCANCEL 2, IDYES 6 or IDNO 7.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowMessageBox(
        nint context,
        char* title,
        int titleLength,
        char* message,
        int messageLength,
        uint style,
        int* answer)
    {
        try
        {
            string[]? buttons = (style & 0xF) switch
            {
                0 => ["ok"],
                1 => ["ok", "cancel"],
                2 => ["yes", "no"],
                3 => ["yes", "no", "cancel"],
                _ => null,
            };
            string? severity = (style >> 4 & 0xF) switch
            {
                0 => "Information",
                1 => "Warning",
                2 => "Error",
                3 => "Question",
                _ => null,
            };
            var defaultButton = (int)(style >> 8 & 0xF);
            if (answer == null || buttons is null || severity is null || style >> 12 != 0 ||
                defaultButton >= buttons.Length)
            {
                return Failure;
            }

            var prompt = $"messagebox [{severity}] {PanelQuote(Text(title, titleLength))} " +
                $"{PanelQuote(Text(message, messageLength))} ({string.Join("/", buttons)}, default {buttons[defaultButton]})";
            while (true)
            {
                var line = Ask(prompt);
                var typed = line?.Trim().ToLowerInvariant() ?? "";
                // An empty answer cancels where the box has Cancel; a lone OK box closes with OK.
                if (typed.Length == 0)
                    typed = buttons.Contains("cancel") ? "cancel" : buttons.Length == 1 ? "ok" : "";
                if (buttons.Contains(typed))
                {
                    *answer = typed switch { "ok" => 1, "cancel" => 2, "yes" => 6, _ => 7 };
                    return Success;
                }

                if (line is null) return Failure;
            }
        }
        catch (Exception exception)
        {
            return PanelFailure("message box", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int Confirm(nint context, char* title, int titleLength, char* message, int messageLength, int* confirmed)
    {
        try
        {
            if (confirmed == null) return Failure;
            var answer = Ask($"confirm {PanelQuote(Text(title, titleLength))} {PanelQuote(Text(message, messageLength))} [y/n]");
            *confirmed = answer?.Trim().ToLowerInvariant() is "y" or "yes" ? 1 : 0;
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("confirm", exception);
        }
    }

    /// <summary>
    /// Kind 1 open, 2 save; flags 1 hide read-only, 2 confirm overwrite, 4 add "All files". The
    /// typed path is taken relative to the initial folder (the active panel's when none is given);
    /// the chosen path is written NUL-terminated.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowFileDialog(
        nint context,
        int kind,
        char* defaultExtension,
        int defaultExtensionLength,
        char* filter,
        int filterLength,
        char* initialDirectory,
        int initialDirectoryLength,
        char* initialFileName,
        int initialFileNameLength,
        uint flags,
        char* buffer,
        int capacity,
        int* selected)
    {
        try
        {
            if (kind is not (1 or 2) || selected == null) return Failure;
            var verb = kind == 1 ? "open" : "save";
            var extension = Text(defaultExtension, defaultExtensionLength).TrimStart('.');
            var folder = Text(initialDirectory, initialDirectoryLength) is { Length: > 0 } given ? given : Panels[ActivePanel].Path;
            var prompt = $"{verb} file dialog in {folder} name {PanelQuote(Text(initialFileName, initialFileNameLength))} " +
                $"filter {PanelQuote(Text(filter, filterLength))}{((flags & 4) != 0 ? " +all files" : "")}";
            while (true)
            {
                var answer = Ask(prompt);
                if (string.IsNullOrEmpty(answer))
                {
                    *selected = 0;
                    return Success;
                }

                var path = Path.GetFullPath(Path.Combine(folder, answer));
                if (extension.Length > 0 && !Path.HasExtension(path)) path += "." + extension;
                if (kind == 1 && !File.Exists(path))
                {
                    Print($"open file dialog: no such file {path}");
                    continue;
                }

                if (kind == 2 && (flags & 2) != 0 && File.Exists(path) &&
                    Ask($"confirm overwrite {path} [y/n]")?.Trim().ToLowerInvariant() is not ("y" or "yes"))
                {
                    continue;
                }

                *selected = 1;
                return Reply(path, buffer, capacity, null, terminate: true);
            }
        }
        catch (Exception exception)
        {
            return PanelFailure("file dialog", exception);
        }
    }

    /// <summary>
    /// The typed text is the answer (an empty line cancels), cut to the buffer's capacity less the
    /// terminator as an edit box limits it; a password prompt shows neither initial value nor answer.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowTextPrompt(
        nint context,
        int password,
        char* title,
        int titleLength,
        char* prompt,
        int promptLength,
        char* initialValue,
        int initialValueLength,
        char* cueBanner,
        int cueBannerLength,
        char* buffer,
        int capacity,
        int* accepted)
    {
        try
        {
            if (accepted == null || capacity < 1) return Failure;
            var initial = Text(initialValue, initialValueLength);
            var cue = Text(cueBanner, cueBannerLength);
            var answer = Ask($"{(password != 0 ? "password prompt" : "prompt")} {PanelQuote(Text(title, titleLength))} " +
                $"{PanelQuote(Text(prompt, promptLength))}" +
                (password == 0 && initial.Length > 0 ? $" initial {PanelQuote(initial)}" : "") +
                (cue.Length > 0 ? $" cue {PanelQuote(cue)}" : ""));
            if (string.IsNullOrEmpty(answer))
            {
                *accepted = 0;
                return Success;
            }

            *accepted = 1;
            return Reply(answer[..Math.Min(answer.Length, capacity - 1)], buffer, capacity, null, terminate: true);
        }
        catch (Exception exception)
        {
            return PanelFailure("text prompt", exception);
        }
    }

    /// <summary>The typed folder, relative to the initial one, must exist; an empty line cancels.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowFolderPicker(
        nint context,
        char* title,
        int titleLength,
        char* initialDirectory,
        int initialDirectoryLength,
        char* buffer,
        int capacity,
        int* selected)
    {
        try
        {
            if (selected == null) return Failure;
            var folder = Text(initialDirectory, initialDirectoryLength) is { Length: > 0 } given ? given : Panels[ActivePanel].Path;
            while (true)
            {
                var answer = Ask($"folder picker {PanelQuote(Text(title, titleLength))} in {folder}");
                if (string.IsNullOrEmpty(answer))
                {
                    *selected = 0;
                    return Success;
                }

                var path = Path.GetFullPath(Path.Combine(folder, answer));
                if (!Directory.Exists(path))
                {
                    Print($"folder picker: no such folder {path}");
                    continue;
                }

                *selected = 1;
                return Reply(path, buffer, capacity, null, terminate: true);
            }
        }
        catch (Exception exception)
        {
            return PanelFailure("folder picker", exception);
        }
    }

    // ---- status and command state ----

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int SetStatusText(nint context, char* text, int length)
    {
        try
        {
            Print($"status {PanelQuote(Text(text, length))}");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("status text", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int ShowInfoTip(nint context, char* text, int length, uint durationMilliseconds)
    {
        try
        {
            Print($"info tip {PanelQuote(Text(text, length))} {durationMilliseconds} ms");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("info tip", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int RequestCommandStateRefresh(nint context, char* commandId, int length)
    {
        try
        {
            Print($"refresh command state {Text(commandId, length)}");
            return Success;
        }
        catch (Exception exception)
        {
            return PanelFailure("command-state refresh", exception);
        }
    }
}
