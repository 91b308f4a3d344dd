// Stand-in for the RalmeDor native file manager: the typed commands, each building a native invocation and calling one export.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using RalmeDor.ManagedRuntime;
using RalmeDor.ManagedSdk;

namespace RalmeDor.Host;

internal static unsafe partial class Host
{
    private const string HelpText = """
        Commands (PATH is relative to the active panel's folder; SIDE is left or right):
          run ID                              Execute
          state ID                            QueryCommandState
          menu ID [PATH...]                   QueryContextMenuCommandState, then ExecuteContextMenuCommand
                                              when visible and enabled (no PATH: the panel background)
          tab ID SIDE INDEX                   the same for the tab context menu of that tab
          custom NS.NAME [KEY=VALUE|KEY...]   ExecuteCustomCommand; the content (focused item, selection,
                                              path) comes from the panel the definition names
          script NAME [ARG...]                ExecuteScriptFunction; ARG is 42, text, "some text" or [1,a,"b c"]
          open viewer|editor|launcher PATH... [KEY=VALUE...]   DispatchFileHandler
          event theme light|dark              DispatchHostEvent (the theme also becomes the host's)
          event settings | event active on|off | event fileop [FLAGS] | event KIND [FLAGS]
          event panel KIND[,KIND...] [SIDE|both]   KIND: path, selection, focus, active, tabs
          close [shutdown] [donotask] [many]  CanClose
          prop ID PATH                        OpenFilePropertyProvider, GetFileProperty raw and display,
                                              FormatFileProperty (numbers), CloseFilePropertyProvider
          propexec ID PATH                    ExecuteFileProperty (the column's action)
          flush PATH                          FlushFilePropertyCache
          thumb PATH W H                      GetThumbnail (size and SHA-256 of the BGRA pixels)
          cd SIDE PATH | focus SIDE [NAME] | select SIDE [NAME...] | active SIDE
          newtab SIDE PATH [locked] | panels  panel set-up, no export
          help                                this list
          quit                                Destroy every instance and provider, then exit
        A dialog that an export opens takes its answer from the next line (empty: cancel).
        """;

    private static bool Command(List<string> raw)
    {
        if (raw.Count == 0) return true;
        var a = raw.Skip(1).Select(Unquote).ToList();
        switch (raw[0].ToLowerInvariant())
        {
            case "run": ExecuteCommand(Arg(a, 0, "ID")); break;
            case "state": State(Arg(a, 0, "ID")); break;
            case "menu": Menu(Arg(a, 0, "ID"), a.Skip(1).Select(Resolve).ToList()); break;
            case "tab": Tab(Arg(a, 0, "ID"), Side(Arg(a, 1, "SIDE")), int.Parse(Arg(a, 2, "INDEX"), CultureInfo.InvariantCulture)); break;
            case "custom": Custom(Arg(a, 0, "NS.NAME"), a.Skip(1).ToList()); break;
            case "script": Script(Arg(a, 0, "NAME"), raw.Skip(2).ToList()); break;
            case "open": Open(Arg(a, 0, "viewer|editor|launcher"), a.Skip(1).ToList()); break;
            case "event": Event(Arg(a, 0, "KIND"), a.Skip(1).ToList()); break;
            case "close": Close(a); break;
            case "prop": Property(Arg(a, 0, "ID"), Resolve(Arg(a, 1, "PATH"))); break;
            case "propexec": ExecuteProperty(Arg(a, 0, "ID"), Resolve(Arg(a, 1, "PATH"))); break;
            case "flush": Flush(Resolve(Arg(a, 0, "PATH"))); break;
            case "thumb": Thumbnail(Resolve(Arg(a, 0, "PATH")), int.Parse(Arg(a, 1, "W"), CultureInfo.InvariantCulture),
                int.Parse(Arg(a, 2, "H"), CultureInfo.InvariantCulture)); break;
            case "cd" or "focus" or "select" or "active" or "newtab": SetUpPanel(raw[0].ToLowerInvariant(), a); break;
            case "panels": ShowPanels(); break;
            case "help": Print(HelpText.TrimEnd()); break;
            case "quit": Quit(); return false;
            default: Print($"error: unknown command {raw[0]}; type help"); break;
        }

        return true;
    }

    private static void ExecuteCommand(string id)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, int> execute = &NativeExports.Execute;
        fixed (char* text = id) Report($"Execute {id}", execute(_application, CallContext, text, id.Length));
    }

    private static void State(string id)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, uint*, int> query = &NativeExports.QueryCommandState;
        uint state;
        fixed (char* text = id)
        {
            Report($"QueryCommandState {id}", query(_application, CallContext, text, id.Length, &state),
                $"{((state & 1) != 0 ? "enabled" : "disabled")}, {((state & 2) != 0 ? "checked" : "unchecked")}" +
                ((state & 0x80000000) != 0 ? ", provided" : ""));
        }
    }

    private static string MenuState(uint state) =>
        $"{((state & 1) != 0 ? "visible" : "hidden")}, {((state & 2) != 0 ? "enabled" : "disabled")}, " +
        $"{((state & 4) != 0 ? "checked" : "unchecked")}" + ((state & 0x80000000) != 0 ? ", provided" : "");

    /// <summary>A right click on the paths (none: the panel background); at most 256 paths are passed.</summary>
    private static void Menu(string id, List<string> paths)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeContextMenuInvocation*, uint*, int> query =
            &NativeExports.QueryContextMenuCommandState;
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeContextMenuInvocation*, int> execute =
            &NativeExports.ExecuteContextMenuCommand;
        var passed = paths.Take(256).ToList();
        var flags = (paths.Count == 0 ? 1u : 0) | (paths.Any(path => !Directory.Exists(path)) ? 2u : 0) |
                    (paths.Any(Directory.Exists) ? 4u : 0) | (passed.Count < paths.Count ? 8u : 0);
        var block = MultiString(passed);
        uint state;
        fixed (char* text = id)
        fixed (char* characters = block)
        {
            var invocation = new NativeContextMenuInvocation
            {
                Size = (uint)sizeof(NativeContextMenuInvocation), Flags = flags, TotalItemCount = (uint)paths.Count,
                PathCount = (uint)passed.Count, Paths = characters, PathCharacterCount = (uint)block.Length,
            };
            Report($"QueryContextMenuCommandState {id}",
                query(_application, CallContext, text, id.Length, &invocation, &state), MenuState(state));
            if ((state & 3) != 3) Print($"ExecuteContextMenuCommand {id}: not called, the entry is hidden or disabled");
            else Report($"ExecuteContextMenuCommand {id}", execute(_application, CallContext, text, id.Length, &invocation));
        }
    }

    /// <summary>A right click on a panel's tab; flags: active tab (1), locked tab (2).</summary>
    private static void Tab(string id, int side, int index)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeTabContextMenuInvocation*, uint*, int> query =
            &NativeExports.QueryTabContextMenuCommandState;
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeTabContextMenuInvocation*, int> execute =
            &NativeExports.ExecuteTabContextMenuCommand;
        var panel = Panels[side];
        var path = index >= 0 && index < panel.Tabs.Count ? panel.Tabs[index] : "";
        var title = Path.GetFileName(Path.TrimEndingDirectorySeparator(path)) is { Length: > 0 } name ? name : path;
        uint state;
        fixed (char* text = id)
        fixed (char* titleText = title)
        fixed (char* pathText = path)
        {
            var invocation = new NativeTabContextMenuInvocation
            {
                Size = (uint)sizeof(NativeTabContextMenuInvocation),
                Flags = (index == panel.ActiveTab ? 1u : 0) | (panel.LockedTabs.Contains(index) ? 2u : 0),
                PanelSide = (uint)side + 1, TabIndex = index, Title = titleText, TitleLength = title.Length,
                Path = pathText, PathLength = path.Length,
            };
            Report($"QueryTabContextMenuCommandState {id}",
                query(_application, CallContext, text, id.Length, &invocation, &state), MenuState(state));
            if ((state & 3) != 3) Print($"ExecuteTabContextMenuCommand {id}: not called, the entry is hidden or disabled");
            else Report($"ExecuteTabContextMenuCommand {id}", execute(_application, CallContext, text, id.Length, &invocation));
        }
    }

    /// <summary>
    /// The content follows the definition's flags: kind 0x10..0x100 (focused item, selection, file
    /// path, folder path, path) and 0x1 for the target panel instead of the source one.
    /// </summary>
    private static void Custom(string command, List<string> arguments)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeCustomCommandInvocation*, int> execute =
            &NativeExports.ExecuteCustomCommand;
        var dot = command.LastIndexOf('.');
        if (dot <= 0) throw new FormatException("the command is named NS.NAME");
        var definition = CustomCommands.FirstOrDefault(known => $"{known.Namespace}.{known.Name}" == command);
        var description = definition?.Description ?? "";
        var kind = (uint)(definition?.ContentKind ?? CustomCommandContentKind.None);
        var panel = Panels[PanelIndex((int)(definition?.ContentSource ?? CustomCommandContentSource.Source))];
        var focus = panel.Focus is null ? null : Path.Combine(panel.Path, panel.Focus);
        var itemPaths = kind switch
        {
            1 => focus is null ? [] : [focus],
            2 => panel.Selection.Select(name => Path.Combine(panel.Path, name)).ToList(),
            _ => new List<string>(),
        };
        var contentPath = kind switch
        {
            3 => focus is not null && File.Exists(focus) ? focus : "",
            4 => panel.Path,
            5 => focus ?? panel.Path,
            _ => "",
        };
        var itemCharacters = new List<char>();
        var items = itemPaths.Take(1024).Select(path => Item(path, itemCharacters)).ToArray();
        var characters = itemCharacters.ToArray();
        var block = new StringBuilder();
        var (space, name, about, content) = (Append(block, command[..dot]), Append(block, command[(dot + 1)..]),
            Append(block, description), Append(block, contentPath));
        var pairs = arguments.Select(argument => argument.Split('=', 2)).Select(parts =>
            (Name: Append(block, parts[0]), Value: Append(block, parts.Length > 1 ? parts[1] : ""), True: parts.Length == 1)).ToList();
        var text = block.ToString();
        var nativeArguments = new NativeCustomCommandArgument[pairs.Count];
        fixed (char* t = text)
        fixed (char* itemText = characters)
        fixed (NativePanelFileItemSnapshot* itemList = items)
        fixed (NativeCustomCommandArgument* argumentList = nativeArguments)
        {
            for (var index = 0; index < pairs.Count; index++)
            {
                nativeArguments[index] = new NativeCustomCommandArgument
                {
                    Size = (uint)sizeof(NativeCustomCommandArgument), Flags = pairs[index].True ? 1u : 0,
                    Name = t + pairs[index].Name.Offset, NameLength = pairs[index].Name.Length,
                    Value = t + pairs[index].Value.Offset, ValueLength = pairs[index].Value.Length,
                };
            }

            var invocation = new NativeCustomCommandInvocation
            {
                Size = (uint)sizeof(NativeCustomCommandInvocation), ContentKind = kind,
                Flags = items.Length < itemPaths.Count ? 1u : 0, ArgumentCount = (uint)pairs.Count,
                NamespaceName = t + space.Offset, NamespaceNameLength = space.Length,
                CommandName = t + name.Offset, CommandNameLength = name.Length,
                Description = t + about.Offset, DescriptionLength = about.Length,
                ContentPath = t + content.Offset, ContentPathLength = content.Length,
                Arguments = argumentList, ContentItems = itemList, ItemCharacters = itemText,
                ContentItemCount = (uint)items.Length, TotalContentItemCount = (uint)itemPaths.Count,
                ItemCharacterCount = (uint)characters.Length,
            };
            Report($"ExecuteCustomCommand {command}",
                execute(_application, CallContext, NextResultContext(), &invocation));
        }
    }

    /// <summary>
    /// Each raw argument becomes a value: [..] an array (one level, elements pooled in order),
    /// "quoted" a string, an integer a number, anything else a string.
    /// </summary>
    private static void Script(string function, List<string> rawArguments)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeScriptFunctionInvocation*, int> execute =
            &NativeExports.ExecuteScriptFunction;
        var definition = ScriptFunctions.FirstOrDefault(known => known.Id == function || known.Name == function);
        var (id, name, returnType) = (definition?.Id ?? function, definition?.Name ?? function,
            (uint)(definition?.ReturnType ?? ScriptFunctionDataType.None));
        var characters = new StringBuilder();
        var elements = new List<NativeScriptValue>();
        var parameters = rawArguments.Select(raw =>
        {
            if (!raw.StartsWith('[') || !raw.EndsWith(']')) return ScriptValue(raw, characters);
            var first = elements.Count;
            elements.AddRange(SplitArray(raw[1..^1]).Select(element => ScriptValue(element, characters)));
            return new NativeScriptValue
            {
                Size = (uint)sizeof(NativeScriptValue), Type = 4,
                FirstArrayElement = (uint)first, ArrayElementCount = (uint)(elements.Count - first),
            };
        }).ToArray();
        var text = characters.ToString();
        var pool = elements.ToArray();
        fixed (char* idText = id)
        fixed (char* nameText = name)
        fixed (char* t = text)
        fixed (NativeScriptValue* parameterList = parameters)
        fixed (NativeScriptValue* elementList = pool)
        {
            var invocation = new NativeScriptFunctionInvocation
            {
                Size = (uint)sizeof(NativeScriptFunctionInvocation), ParameterCount = (uint)parameters.Length,
                FunctionId = idText, FunctionIdLength = id.Length, FunctionName = nameText, FunctionNameLength = name.Length,
                Parameters = parameterList, ArrayElements = elementList, ArrayElementCount = (uint)pool.Length,
                Characters = t, CharacterCount = (uint)text.Length, ReturnType = returnType,
            };
            Report($"ExecuteScriptFunction {name}", execute(_application, CallContext, NextResultContext(), &invocation));
        }
    }

    private static NativeScriptValue ScriptValue(string raw, StringBuilder characters)
    {
        var value = new NativeScriptValue { Size = (uint)sizeof(NativeScriptValue), Type = 1 };
        if (!raw.StartsWith('"') && long.TryParse(raw, NumberStyles.AllowLeadingSign, CultureInfo.InvariantCulture, out var number))
            return value with { Type = 2, Number = number };
        var (offset, length) = Append(characters, Unquote(raw));
        return value with { TextOffset = (uint)offset, TextLength = (uint)length };
    }

    private static void Open(string kindName, List<string> arguments)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFileHandlerInvocation*, int> dispatch = &NativeExports.DispatchFileHandler;
        var kind = kindName.ToLowerInvariant() switch
        {
            "viewer" => 1u, "editor" => 2u, "launcher" => 3u,
            _ => throw new FormatException("the handler kind is viewer, editor or launcher"),
        };
        var pathList = arguments.Where(argument => !argument.Contains('=')).Select(Resolve).ToList();
        var paths = MultiString(pathList);
        var options = arguments.Where(argument => argument.Contains('=')).Select(argument => argument.Split('=', 2)).ToList();
        var optionBlock = MultiString(options.SelectMany(option => option).ToList());
        fixed (char* pathText = paths)
        fixed (char* optionText = optionBlock)
        {
            var invocation = new NativeFileHandlerInvocation
            {
                Size = (uint)sizeof(NativeFileHandlerInvocation), Kind = kind,
                PathCount = (uint)pathList.Count, Paths = pathText,
                PathCharacterCount = (uint)paths.Length, OptionCount = (uint)options.Count, Options = optionText,
                OptionCharacterCount = (uint)optionBlock.Length,
            };
            Report($"DispatchFileHandler {kindName}", dispatch(_application, CallContext, &invocation));
        }
    }

    private static void Event(string kindName, List<string> a)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeHostEvent*, int> dispatch = &NativeExports.DispatchHostEvent;
        var (kind, flags) = kindName.ToLowerInvariant() switch
        {
            "theme" => (1u, (DarkMode = Arg(a, 0, "light|dark").ToLowerInvariant() switch
            {
                "light" => false, "dark" => true, _ => throw new FormatException("the theme is light or dark"),
            }) ? 1u : 0),
            "settings" => (2u, 0u),
            "active" => (3u, Arg(a, 0, "on|off").ToLowerInvariant() is "on" or "true" or "yes" or "1" ? 1u : 0),
            "panel" => (4u, PanelEventFlags(Arg(a, 0, "KIND"), a.Count > 1 ? a[1] : null)),
            "fileop" => (5u, a.Count > 0 ? Number(a[0]) : FileOperationEventFlags),
            _ => (Number(kindName), a.Count > 0 ? Number(a[0]) : 0),
        };
        var hostEvent = new NativeHostEvent { Size = (uint)sizeof(NativeHostEvent), Kind = kind, Flags = flags };
        Report($"DispatchHostEvent {kindName} 0x{flags:X}", dispatch(_application, CallContext, &hostEvent));
    }

    /// <summary>Change kinds in the low bits, sides in bits 16 (left) and 17 (right); no side given: the active one.</summary>
    private static uint PanelEventFlags(string kinds, string? side)
    {
        var flags = kinds.Split(',').Aggregate(0u, (sum, kind) => sum | kind.ToLowerInvariant() switch
        {
            "path" => 1u, "selection" => 2u, "focus" => 4u, "active" => 8u, "tabs" => 16u, _ => Number(kind),
        });
        return flags | side?.ToLowerInvariant() switch
        {
            null => ActivePanel == 0 ? 0x10000u : 0x20000u,
            "both" => 0x30000u,
            _ => Side(side) == 0 ? 0x10000u : 0x20000u,
        };
    }

    private static void Close(List<string> words)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeCloseInvocation*, int*, int> canClose = &NativeExports.CanClose;
        var flags = words.Aggregate(0u, (sum, word) => sum | word.ToLowerInvariant() switch
        {
            "shutdown" => 1u, "donotask" => 2u, "many" => 4u, _ => Number(word),
        });
        var invocation = new NativeCloseInvocation { Size = (uint)sizeof(NativeCloseInvocation), Flags = flags };
        int answer;
        Report("CanClose", canClose(_application, CallContext, &invocation, &answer), answer != 0 ? "may close" : "vetoed");
    }

    /// <summary>What a column shows for one item: open it, get the raw and display values, format a number, close.</summary>
    private static void Property(string id, string path)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFilePropertyOpenInvocation*, int*, int> open =
            &NativeExports.OpenFilePropertyProvider;
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeFilePropertyInvocation*, int> get = &NativeExports.GetFileProperty;
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeFilePropertyFormatInvocation*, int> format =
            &NativeExports.FormatFileProperty;
        delegate* unmanaged[Stdcall]<ulong, nint, int> close = &NativeExports.CloseFilePropertyProvider;
        var (item, characters) = ItemOf(path);
        int opened, cancelled = 0;
        fixed (char* itemText = characters)
        fixed (char* idText = id)
        {
            var openInvocation = new NativeFilePropertyOpenInvocation
            {
                Size = (uint)sizeof(NativeFilePropertyOpenInvocation), Item = item, ItemCharacters = itemText,
                ItemCharacterCount = (uint)characters.Length,
            };
            if (Report($"OpenFilePropertyProvider {path}", open(_properties, CallContext, &openInvocation, &opened),
                    opened != 0 ? "opened" : "not opened") != 0 || opened == 0) return;
            var request = new NativeFilePropertyInvocation
            {
                Size = (uint)sizeof(NativeFilePropertyInvocation), RequestKind = 1,
                ExpectedType = (uint)(FileProperties.FirstOrDefault(known => known.Id == id)?.Type ?? 0), PropertyId = idText, PropertyIdLength = id.Length,
                Item = item, ItemCharacters = itemText, ItemCharacterCount = (uint)characters.Length,
                CancellationContext = (nint)(&cancelled),
            };
            var resultContext = NextResultContext();
            Report($"GetFileProperty {id} raw", get(_properties, CallContext, resultContext, &request));
            var value = FilePropertyResults.LastOrDefault(result => result.ResultContext == resultContext)?.Value;
            var (payload, number, real) = value?.DataType switch
            {
                FilePropertyDataType.Number => (2u, value.Number, 0d),
                FilePropertyDataType.Double => (3u, 0L, value.Double),
                _ => (0u, 0L, 0d),
            };
            request.RequestKind = 2;
            Report($"GetFileProperty {id} display", get(_properties, CallContext, NextResultContext(), &request));
            if (payload is 2 or 3)
            {
                var formatInvocation = new NativeFilePropertyFormatInvocation
                {
                    Size = (uint)sizeof(NativeFilePropertyFormatInvocation), ValueType = payload,
                    PropertyId = idText, PropertyIdLength = id.Length, Number = number, Real = real,
                };
                Report($"FormatFileProperty {id} {(payload == 2 ? number : real.ToString(CultureInfo.InvariantCulture))}",
                    format(_properties, CallContext, NextResultContext(), &formatInvocation));
            }

            Report("CloseFilePropertyProvider", close(_properties, CallContext));
        }
    }

    private static void ExecuteProperty(string id, string path)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFilePropertyExecuteInvocation*, uint*, int> execute =
            &NativeExports.ExecuteFileProperty;
        var (item, characters) = ItemOf(path);
        uint result;
        fixed (char* itemText = characters)
        fixed (char* idText = id)
        {
            var invocation = new NativeFilePropertyExecuteInvocation
            {
                Size = (uint)sizeof(NativeFilePropertyExecuteInvocation), PropertyId = idText, PropertyIdLength = id.Length,
                Item = item, ItemCharacters = itemText, ItemCharacterCount = (uint)characters.Length,
            };
            Report($"ExecuteFileProperty {id} {path}", execute(_properties, CallContext, &invocation, &result), result switch
            {
                0 => "not handled", 1 => "handled", 3 => "handled, refresh item", _ => $"result {result}",
            });
        }
    }

    private static void Flush(string path)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFilePropertyOpenInvocation*, int> flush = &NativeExports.FlushFilePropertyCache;
        var (item, characters) = ItemOf(path);
        fixed (char* itemText = characters)
        {
            var invocation = new NativeFilePropertyOpenInvocation
            {
                Size = (uint)sizeof(NativeFilePropertyOpenInvocation), Item = item, ItemCharacters = itemText,
                ItemCharacterCount = (uint)characters.Length,
            };
            Report($"FlushFilePropertyCache {path}", flush(_properties, CallContext, &invocation));
        }
    }

    private static void Thumbnail(string path, int width, int height)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeThumbnailInvocation*, byte*, uint, NativeThumbnailResult*, int> get =
            &NativeExports.GetThumbnail;
        var pixels = new byte[width is >= 1 and <= 2048 && height is >= 1 and <= 2048 ? width * height * 4 : 4];
        NativeThumbnailResult result;
        fixed (char* pathText = path)
        fixed (byte* buffer = pixels)
        {
            var invocation = new NativeThumbnailInvocation
            {
                Size = (uint)sizeof(NativeThumbnailInvocation), MaximumWidth = width, MaximumHeight = height,
                FullPath = pathText, FullPathLength = path.Length,
            };
            var code = get(_thumbnails, CallContext, &invocation, buffer, (uint)pixels.Length, &result);
            Report($"GetThumbnail {path} {width}x{height}", code, result.Width == 0 ? "no thumbnail" :
                $"{result.Width}x{result.Height}, stride {result.Stride}, {result.RequiredBytes} bytes, sha256 " +
                Convert.ToHexStringLower(SHA256.HashData(pixels.AsSpan(0, (int)result.RequiredBytes))));
        }
    }

    private static void SetUpPanel(string command, List<string> a)
    {
        var side = Side(Arg(a, 0, "SIDE"));
        var panel = Panels[side];
        string Existing(string name) => File.Exists(Path.Combine(panel.Path, name)) ||
            Directory.Exists(Path.Combine(panel.Path, name)) ? name : throw new FileNotFoundException($"no {name} in {panel.Path}");
        switch (command)
        {
            case "cd":
                var folder = Path.GetFullPath(Arg(a, 1, "PATH"), panel.Path);
                if (!Directory.Exists(folder)) throw new DirectoryNotFoundException($"no folder {folder}");
                panel.Path = folder;
                panel.Focus = null;
                panel.Selection.Clear();
                break;
            case "focus":
                panel.Focus = a.Count > 1 ? Existing(a[1]) : null;
                break;
            case "select":
                var names = a.Skip(1).Select(Existing).ToList();
                panel.Selection.Clear();
                panel.Selection.UnionWith(names);
                break;
            case "active":
                ActivePanel = side;
                break;
            case "newtab":
                var tab = Path.GetFullPath(Arg(a, 1, "PATH"), panel.Path);
                if (!Directory.Exists(tab)) throw new DirectoryNotFoundException($"no folder {tab}");
                panel.Tabs.Add(tab);
                panel.ActiveTab = panel.Tabs.Count - 1;
                if (a.Count > 2 && a[2].Equals("locked", StringComparison.OrdinalIgnoreCase)) panel.LockedTabs.Add(panel.ActiveTab);
                panel.Focus = null;
                panel.Selection.Clear();
                break;
        }

        ShowPanels();
    }

    private static void ShowPanels()
    {
        for (var side = 0; side < 2; side++)
        {
            var panel = Panels[side];
            var tabs = string.Join(", ", panel.Tabs.Select((tab, index) =>
                (index == panel.ActiveTab ? "*" : "") + tab + (panel.LockedTabs.Contains(index) ? " (locked)" : "")));
            Print($"{(side == 0 ? "left" : "right")}{(side == ActivePanel ? " (active)" : "")}: {panel.Path}; " +
                  $"focus {panel.Focus ?? "(none)"}; selected [{string.Join(", ", panel.Selection)}]; tabs [{tabs}]");
        }
    }

    /// <summary>One item and the characters its name and path offsets point into.</summary>
    private static (NativePanelFileItemSnapshot Item, char[] Characters) ItemOf(string path)
    {
        var characters = new List<char>();
        var item = Item(path, characters);
        return (item, characters.ToArray());
    }

    private static string Arg(List<string> a, int index, string name) =>
        index < a.Count ? a[index] : throw new FormatException($"missing {name}; type help");

    private static int Side(string side) => side.ToLowerInvariant() switch
    {
        "left" => 0, "right" => 1, _ => throw new FormatException("SIDE is left or right"),
    };

    private static uint Number(string text) => text.StartsWith("0x", StringComparison.OrdinalIgnoreCase)
        ? uint.Parse(text[2..], NumberStyles.HexNumber, CultureInfo.InvariantCulture)
        : uint.Parse(text, CultureInfo.InvariantCulture);

    private static string Resolve(string path) => Path.GetFullPath(path, Panels[ActivePanel].Path);

    /// <summary>Every value followed by a NUL, the last one included.</summary>
    private static string MultiString(List<string> values) => string.Concat(values.Select(value => value + "\0"));

    private static (int Offset, int Length) Append(StringBuilder block, string text)
    {
        block.Append(text);
        return (block.Length - text.Length, text.Length);
    }

    private static string Unquote(string text) => text.Replace("\"", "");

    /// <summary>Splits at blanks outside double quotes and brackets; quotes stay in the words.</summary>
    private static List<string> Tokenize(string line) => Split(line, char.IsWhiteSpace);

    private static List<string> SplitArray(string inner) => Split(inner, character => character == ',');

    private static List<string> Split(string text, Func<char, bool> separator)
    {
        var words = new List<string>();
        var word = new StringBuilder();
        bool quoted = false, any = false;
        var depth = 0;
        foreach (var character in text)
        {
            if (!quoted && depth == 0 && separator(character))
            {
                if (any) words.Add(word.ToString().Trim());
                word.Clear();
                any = false;
                continue;
            }

            quoted ^= character == '"';
            depth += quoted ? 0 : character == '[' ? 1 : character == ']' ? -1 : 0;
            word.Append(character);
            any |= !char.IsWhiteSpace(character);
        }

        if (any) words.Add(word.ToString().Trim());
        return words;
    }
}
