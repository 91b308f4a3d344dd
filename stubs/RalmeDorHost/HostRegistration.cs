// Stand-in for the RalmeDor native file manager: the registration callbacks and the result completions.
using System.Globalization;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using RalmeDor.ManagedRuntime;
using RalmeDor.ManagedSdk;

namespace RalmeDor.Host;

internal sealed record HostCommand(string Id, string DisplayName, string Description, string Category,
    int VirtualKey, KeyboardModifiers Modifiers);

internal sealed record HostCommandIcon(string CommandId, string Path, int IconIndex);

internal sealed record HostMenuPlacement(string CommandId, ApplicationMenu Menu);

/// <summary>Kind: 1 command placement, 2 group, 3 separator, 4 context menu, 5 tab context menu.</summary>
internal sealed record HostMenuEntry(int Kind, ApplicationMenu Menu, string Identity, string Text, string Group,
    ContextMenuTarget Targets);

internal sealed record HostKeyboardContext(string Id, KeyboardContextType Type, string DisplayName, string Description);

/// <summary>ContextId is null for a global binding.</summary>
internal sealed record HostKeyboardBinding(string? ContextId, string CommandId, string Category,
    IReadOnlyList<KeyboardShortcut> Shortcuts);

internal sealed record HostCustomCommand(string Namespace, string Name, string Description,
    CustomCommandContentKind ContentKind, CustomCommandContentSource ContentSource,
    CustomCommandExecutionOptions ExecutionOptions, CustomCommandTarget Target);

internal sealed record HostCustomCommandOption(string Namespace, string CommandName, string Name, string Description,
    CustomCommandOptionKind Kind, bool Required);

internal sealed record HostScriptFunction(string Id, string Name, ScriptFunctionDataType ReturnType,
    IReadOnlyList<ScriptFunctionDataType> ParameterTypes);

internal sealed record HostFileHandler(FileHandlerKind Kind, string DisplayName, string Filter, FileHandlerOptions Options);

internal sealed record HostFileProperty(string Id, string DisplayName, string Category, string ColumnName,
    string Description, FilePropertyDataType Type, FilePropertyOptions Options, int IdealWidth,
    FilePropertyAlignment Alignment, uint Subcategory);

/// <summary>One finished command registration and the extra dispatch kinds its extension handles.</summary>
internal sealed record HostCommandRegistration(nint CallContext, bool CustomCommands, bool ScriptFunctions,
    bool FileHandlers);

internal sealed record HostCustomCommandResult(nint ResultContext, bool Handled, uint ErrorCode, string Text);

internal sealed record HostScriptFunctionResult(nint ResultContext, bool Succeeded, ScriptFunctionError Error,
    ScriptFunctionValue? Value);

internal sealed record HostFilePropertyResult(nint ResultContext, FilePropertyValue? Value);

internal static unsafe partial class Host
{
    // The runtime's native numbers for custom commands (NativeRegistrationHost), decoded back to names.
    private const uint CustomContentKindMask = 0x1F0;
    private const uint CustomContentFromTarget = 0x1;
    private const uint CustomOptionRequired = 0x1000;
    private static readonly (uint Value, CustomCommandContentKind Kind)[] CustomContentKinds =
    [
        (0x0, CustomCommandContentKind.None), (0x10, CustomCommandContentKind.FocusedFileItem),
        (0x20, CustomCommandContentKind.SelectedFileItems), (0x40, CustomCommandContentKind.FilePath),
        (0x80, CustomCommandContentKind.FolderPath), (0x100, CustomCommandContentKind.Path),
    ];
    private static readonly (uint Value, CustomCommandExecutionOptions Option)[] CustomExecutionOptions =
    [
        (0x1000, CustomCommandExecutionOptions.RunIndividually), (0x2000, CustomCommandExecutionOptions.ConfirmBeforeRun),
        (0x4000, CustomCommandExecutionOptions.ContinueOnError), (0x100000, CustomCommandExecutionOptions.Quiet),
        (0x200000, CustomCommandExecutionOptions.NoUi),
    ];
    private static readonly (uint Value, CustomCommandTarget Target)[] CustomTargets =
    [
        (0x800, CustomCommandTarget.NewInstance), (0x200, CustomCommandTarget.InactiveInstance),
        (0x100, CustomCommandTarget.ActiveInstance), (0x400, CustomCommandTarget.Any),
        (0x1000, CustomCommandTarget.FocusedInstance),
    ];
    private static readonly (uint Value, CustomCommandOptionKind Kind)[] CustomOptionKinds =
    [
        (0x10, CustomCommandOptionKind.Text), (0x20, CustomCommandOptionKind.Color),
        (0x40, CustomCommandOptionKind.Boolean), (0x80, CustomCommandOptionKind.Number),
    ];

    private static bool _commandRegistrationOpen;
    private static bool _filePropertyRegistrationOpen;
    private static int _filePropertiesSinceBegin;

    public static List<HostCommand> Commands { get; } = [];
    public static List<HostCommandIcon> CommandIcons { get; } = [];
    public static List<HostMenuPlacement> MenuPlacements { get; } = [];
    public static List<HostMenuEntry> MenuEntries { get; } = [];
    public static List<HostKeyboardContext> KeyboardContexts { get; } = [];
    public static List<HostKeyboardBinding> KeyboardBindings { get; } = [];
    public static List<HostCustomCommand> CustomCommands { get; } = [];
    public static List<HostCustomCommandOption> CustomCommandOptions { get; } = [];
    public static List<HostScriptFunction> ScriptFunctions { get; } = [];
    public static List<HostFileHandler> FileHandlers { get; } = [];
    public static List<HostFileProperty> FileProperties { get; } = [];
    public static List<HostCommandRegistration> CommandRegistrations { get; } = [];
    public static List<HostCustomCommandResult> CustomCommandResults { get; } = [];
    public static List<HostScriptFunctionResult> ScriptFunctionResults { get; } = [];
    public static List<HostFilePropertyResult> FilePropertyResults { get; } = [];

    public static void InstallRegistration(NativeHostServices* table)
    {
        table->BeginCommandRegistration = &BeginCommandRegistration;
        table->DefineCommand = &DefineCommand;
        table->EndCommandRegistration = &EndCommandRegistration;
        table->DefineGlobalKeyboardBinding = &DefineGlobalKeyboardBinding;
        table->DefineMenuPlacement = &DefineMenuPlacement;
        table->DefineCustomCommand = &DefineCustomCommand;
        table->DefineCustomCommandOption = &DefineCustomCommandOption;
        table->CompleteCustomCommand = &CompleteCustomCommand;
        table->DefineScriptFunction = &DefineScriptFunction;
        table->CompleteScriptFunction = &CompleteScriptFunction;
        table->BeginFilePropertyRegistration = &BeginFilePropertyRegistration;
        table->DefineFileProperty = &DefineFileProperty;
        table->EndFilePropertyRegistration = &EndFilePropertyRegistration;
        table->CompleteFileProperty = &CompleteFileProperty;
        table->DefineKeyboardContext = &DefineKeyboardContext;
        table->DefineScopedKeyboardBinding = &DefineScopedKeyboardBinding;
        table->DefineFileHandler = &DefineFileHandler;
        table->DefineMenuEntry = &DefineMenuEntry;
        table->DefineCommandIcon = &DefineCommandIcon;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int BeginCommandRegistration(nint callContext)
    {
        if (_commandRegistrationOpen) Print("begin commands (the unfinished registration is dropped)");
        else Print("begin commands");
        _commandRegistrationOpen = true;
        return Success;
    }

    /// <summary>
    /// Category, virtual key and modifiers are those of the command's global keyboard binding and
    /// its first default shortcut (empty and zero when it has none).
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineCommand(nint callContext, char* id, int idLength, char* displayName,
        int displayNameLength, char* description, int descriptionLength, char* category, int categoryLength,
        int virtualKey, int modifiers)
    {
        try
        {
            RequireCommandRegistration();
            var command = new HostCommand(ReadId(id, idLength), ReadRequired(displayName, displayNameLength),
                Read(description, descriptionLength), Read(category, categoryLength), virtualKey,
                CheckShortcut(virtualKey, modifiers, allowNone: true));
            Commands.Add(command);
            Print($"define command {command.Id} \"{command.DisplayName}\"" + (command.VirtualKey == 0 ? "" :
                $" category=\"{command.Category}\" {FormatShortcut(new KeyboardShortcut(command.VirtualKey, command.Modifiers))}"));
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("command", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineCommandIcon(nint callContext, char* commandId, int commandIdLength, char* path,
        int pathLength, int iconIndex)
    {
        try
        {
            RequireCommandRegistration();
            var icon = new HostCommandIcon(ReadId(commandId, commandIdLength), ReadRequired(path, pathLength), iconIndex);
            if (iconIndex < 0) throw new ArgumentException("the icon index is negative");
            CommandIcons.Add(icon);
            Print($"icon {icon.CommandId} \"{icon.Path}\" index={icon.IconIndex}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("command icon", exception);
        }
    }

    /// <summary>dispatchKinds: 1 Custom Commands, 2 Script Functions, 4 file handlers.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int EndCommandRegistration(nint callContext, int dispatchKinds)
    {
        try
        {
            RequireCommandRegistration();
            if ((dispatchKinds & ~7) != 0) throw new ArgumentException($"unknown dispatch kinds 0x{dispatchKinds:X}");
            var registration = new HostCommandRegistration(callContext, (dispatchKinds & 1) != 0,
                (dispatchKinds & 2) != 0, (dispatchKinds & 4) != 0);
            _commandRegistrationOpen = false;
            CommandRegistrations.Add(registration);
            Print($"end commands custom-commands={registration.CustomCommands} " +
                $"script-functions={registration.ScriptFunctions} file-handlers={registration.FileHandlers}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("end of the command registration", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineMenuPlacement(nint callContext, char* commandId, int commandIdLength, int menu)
    {
        try
        {
            RequireCommandRegistration();
            var placement = new HostMenuPlacement(ReadId(commandId, commandIdLength), ReadMenu(menu));
            MenuPlacements.Add(placement);
            Print($"menu {placement.Menu} {placement.CommandId}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("menu placement", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineMenuEntry(nint callContext, int kind, int menu, char* identity, int identityLength,
        char* text, int textLength, char* group, int groupLength, uint targets)
    {
        try
        {
            RequireCommandRegistration();
            if (kind is < 1 or > 5) throw new ArgumentException($"unknown menu entry kind {kind}");
            if ((targets & ~(uint)ContextMenuTarget.ExplorerPanel) != 0 || (kind == 4) != (targets != 0))
                throw new ArgumentException($"invalid context-menu targets 0x{targets:X}");
            var entry = new HostMenuEntry(kind, ReadMenu(menu),
                kind == 3 ? Read(identity, identityLength) : ReadId(identity, identityLength),
                Read(text, textLength), Read(group, groupLength), (ContextMenuTarget)targets);
            MenuEntries.Add(entry);
            var groupText = entry.Group.Length == 0 ? "" : $" group={entry.Group}";
            var nameText = entry.Text.Length == 0 ? "" : $" group-name=\"{entry.Text}\"";
            Print(kind switch
            {
                1 => $"menu-entry command {entry.Menu} {entry.Identity}{groupText}",
                2 => $"menu-entry group {entry.Menu} {entry.Identity} \"{entry.Text}\"",
                3 => $"menu-entry separator {entry.Menu}{groupText}",
                4 => $"menu-entry context {entry.Identity} targets={Flags(entry.Targets)}{nameText}",
                _ => $"menu-entry tab-context {entry.Identity}{nameText}",
            });
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("menu entry", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineKeyboardContext(nint callContext, char* id, int idLength, uint type, char* displayName,
        int displayNameLength, char* description, int descriptionLength)
    {
        try
        {
            RequireCommandRegistration();
            if (!Enum.IsDefined((KeyboardContextType)type)) throw new ArgumentException($"unknown context type {type}");
            var context = new HostKeyboardContext(ReadId(id, idLength), (KeyboardContextType)type,
                ReadRequired(displayName, displayNameLength), Read(description, descriptionLength));
            KeyboardContexts.Add(context);
            Print($"keyboard-context {context.Id} {context.Type} \"{context.DisplayName}\"");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("keyboard context", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineGlobalKeyboardBinding(nint callContext, char* commandId, int commandIdLength,
        char* category, int categoryLength, NativeKeyboardShortcut* shortcuts, int shortcutCount)
    {
        try
        {
            RequireCommandRegistration();
            return AddBinding(null, ReadId(commandId, commandIdLength), ReadRequired(category, categoryLength),
                shortcuts, shortcutCount);
        }
        catch (Exception exception)
        {
            return Refuse("global keyboard binding", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineScopedKeyboardBinding(nint callContext, char* contextId, int contextIdLength,
        char* commandId, int commandIdLength, char* category, int categoryLength, NativeKeyboardShortcut* shortcuts,
        int shortcutCount)
    {
        try
        {
            RequireCommandRegistration();
            var context = ReadId(contextId, contextIdLength);
            if (!KeyboardContexts.Any(known => known.Id == context))
                throw new ArgumentException($"keyboard context '{context}' is not defined");
            return AddBinding(context, ReadId(commandId, commandIdLength), ReadRequired(category, categoryLength),
                shortcuts, shortcutCount);
        }
        catch (Exception exception)
        {
            return Refuse("scoped keyboard binding", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineCustomCommand(nint callContext, char* namespaceName, int namespaceLength, char* name,
        int nameLength, char* description, int descriptionLength, uint flags, uint target)
    {
        try
        {
            RequireCommandRegistration();
            var kind = CustomContentKinds.Where(known => known.Value == (flags & CustomContentKindMask))
                .Select(known => (CustomCommandContentKind?)known.Kind).FirstOrDefault()
                ?? throw new ArgumentException($"unknown content kind 0x{flags & CustomContentKindMask:X}");
            var options = CustomCommandExecutionOptions.None;
            var remaining = flags & ~(CustomContentKindMask | CustomContentFromTarget);
            foreach (var (value, option) in CustomExecutionOptions)
            {
                if ((remaining & value) == 0) continue;
                options |= option;
                remaining &= ~value;
            }

            if (remaining != 0) throw new ArgumentException($"unknown custom-command flags 0x{remaining:X}");
            var targetName = CustomTargets.Where(known => known.Value == target)
                .Select(known => (CustomCommandTarget?)known.Target).FirstOrDefault()
                ?? throw new ArgumentException($"unknown custom-command target 0x{target:X}");
            var command = new HostCustomCommand(ReadId(namespaceName, namespaceLength), ReadId(name, nameLength),
                Read(description, descriptionLength), kind,
                (flags & CustomContentFromTarget) != 0 ? CustomCommandContentSource.Target : CustomCommandContentSource.Source,
                options, targetName);
            CustomCommands.Add(command);
            Print($"custom {command.Namespace}.{command.Name} \"{command.Description}\" content={command.ContentKind} " +
                $"source={command.ContentSource} target={command.Target} options={Flags(command.ExecutionOptions)}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("custom command", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineCustomCommandOption(nint callContext, char* namespaceName, int namespaceLength,
        char* commandName, int commandNameLength, char* name, int nameLength, char* description,
        int descriptionLength, uint flags)
    {
        try
        {
            RequireCommandRegistration();
            var ns = ReadId(namespaceName, namespaceLength);
            var command = ReadId(commandName, commandNameLength);
            if (!CustomCommands.Any(known => known.Namespace == ns && known.Name == command))
                throw new ArgumentException($"custom command '{ns}.{command}' is not defined");
            var kind = CustomOptionKinds.Where(known => known.Value == (flags & ~CustomOptionRequired))
                .Select(known => (CustomCommandOptionKind?)known.Kind).FirstOrDefault()
                ?? throw new ArgumentException($"unknown option flags 0x{flags:X}");
            var option = new HostCustomCommandOption(ns, command, ReadId(name, nameLength),
                Read(description, descriptionLength), kind, (flags & CustomOptionRequired) != 0);
            CustomCommandOptions.Add(option);
            Print($"option {ns}.{command} {option.Name} kind={option.Kind} required={option.Required} " +
                $"\"{option.Description}\"");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("custom command option", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineScriptFunction(nint callContext, char* id, int idLength, char* name, int nameLength,
        uint returnType, uint* parameterTypes, int parameterCount)
    {
        try
        {
            RequireCommandRegistration();
            if (returnType is not (0 or 1 or 2 or 4)) throw new ArgumentException($"unknown return type {returnType}");
            if (parameterCount is < 0 or > 32 || (parameterTypes == null && parameterCount > 0))
                throw new ArgumentException("invalid parameter list");
            var parameters = new ScriptFunctionDataType[parameterCount];
            for (var index = 0; index < parameterCount; index++)
            {
                if (parameterTypes[index] is not (1 or 2 or 4))
                    throw new ArgumentException($"unknown parameter type {parameterTypes[index]}");
                parameters[index] = (ScriptFunctionDataType)parameterTypes[index];
            }

            var function = new HostScriptFunction(ReadId(id, idLength), ReadId(name, nameLength),
                (ScriptFunctionDataType)returnType, parameters);
            ScriptFunctions.Add(function);
            Print($"script {function.Id} {function.Name} returns={function.ReturnType} " +
                $"params={(parameters.Length == 0 ? "none" : string.Join(",", parameters))}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("script function", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineFileHandler(nint callContext, uint kind, char* displayName, int displayNameLength,
        char* filter, int filterLength, uint options)
    {
        try
        {
            RequireCommandRegistration();
            if (!Enum.IsDefined((FileHandlerKind)kind)) throw new ArgumentException($"unknown handler kind {kind}");
            if ((options & ~(uint)FileHandlerOptions.Recommended) != 0)
                throw new ArgumentException($"unknown handler options 0x{options:X}");
            var handler = new HostFileHandler((FileHandlerKind)kind, ReadRequired(displayName, displayNameLength),
                ReadRequired(filter, filterLength), (FileHandlerOptions)options);
            FileHandlers.Add(handler);
            Print($"file-handler {handler.Kind} \"{handler.DisplayName}\" filter=\"{handler.Filter}\" " +
                $"options={handler.Options}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("file handler", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int BeginFilePropertyRegistration(nint callContext)
    {
        Print(_filePropertyRegistrationOpen
            ? "begin file properties (the unfinished registration is dropped)"
            : "begin file properties");
        _filePropertyRegistrationOpen = true;
        _filePropertiesSinceBegin = 0;
        return Success;
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int DefineFileProperty(nint callContext, NativeFilePropertyDefinition* definition)
    {
        try
        {
            if (!_filePropertyRegistrationOpen) throw new InvalidOperationException("no file-property registration is open");
            if (definition == null || definition->Size < sizeof(NativeFilePropertyDefinition) ||
                definition->PropertyIdReserved != 0 || definition->DisplayNameReserved != 0 ||
                definition->CategoryReserved != 0 || definition->ColumnNameReserved != 0 ||
                definition->DescriptionReserved != 0)
                throw new ArgumentException("invalid definition header");
            if (!Enum.IsDefined((FilePropertyDataType)definition->Type) ||
                !Enum.IsDefined((FilePropertyAlignment)definition->Alignment) ||
                (definition->Options & ~2047u) != 0 || definition->IdealWidth is < 16 or > 4096 ||
                definition->Subcategory > 8)
                throw new ArgumentException("invalid type, alignment, options, width or subcategory");
            var property = new HostFileProperty(ReadId(definition->PropertyId, definition->PropertyIdLength),
                ReadRequired(definition->DisplayName, definition->DisplayNameLength),
                ReadRequired(definition->Category, definition->CategoryLength),
                Read(definition->ColumnName, definition->ColumnNameLength),
                Read(definition->Description, definition->DescriptionLength),
                (FilePropertyDataType)definition->Type, (FilePropertyOptions)definition->Options,
                definition->IdealWidth, (FilePropertyAlignment)definition->Alignment, definition->Subcategory);
            FileProperties.Add(property);
            _filePropertiesSinceBegin++;
            Print($"property {property.Id} \"{property.DisplayName}\" type={property.Type} " +
                $"options={Flags(property.Options)} width={property.IdealWidth} align={property.Alignment}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("file property", exception);
        }
    }

    /// <summary>propertyCount must be the number of properties defined since the Begin call.</summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int EndFilePropertyRegistration(nint callContext, int propertyCount)
    {
        try
        {
            if (!_filePropertyRegistrationOpen) throw new InvalidOperationException("no file-property registration is open");
            if (propertyCount != _filePropertiesSinceBegin)
                throw new ArgumentException($"{propertyCount} properties announced, {_filePropertiesSinceBegin} received");
            _filePropertyRegistrationOpen = false;
            Print($"end file properties {propertyCount}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("end of the file-property registration", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CompleteCustomCommand(nint resultContext, int handled, uint errorCode, char* text, int textLength)
    {
        try
        {
            if (resultContext == 0 || handled is not (0 or 1)) throw new ArgumentException("invalid result context or flag");
            var result = new HostCustomCommandResult(resultContext, handled == 1, errorCode,
                Read(text, textLength, 65536));
            CustomCommandResults.Add(result);
            Print($"custom result handled={result.Handled} error={result.ErrorCode} \"{result.Text}\"");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("custom command result", exception);
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CompleteScriptFunction(nint resultContext, int succeeded, uint error, NativeScriptValue* value,
        NativeScriptValue* arrayElements, uint arrayElementCount, char* characters, uint characterCount)
    {
        try
        {
            if (resultContext == 0 || succeeded is not (0 or 1)) throw new ArgumentException("invalid result context or flag");
            if ((arrayElements == null && arrayElementCount != 0) || (characters == null && characterCount != 0) ||
                arrayElementCount > 4096 || characterCount > 1024 * 1024)
                throw new ArgumentException("invalid value buffers");
            var decoded = value == null ? null : DecodeScriptValue(*value, arrayElements, arrayElementCount,
                characters, characterCount, allowArray: true);
            var result = new HostScriptFunctionResult(resultContext, succeeded == 1, (ScriptFunctionError)error, decoded);
            ScriptFunctionResults.Add(result);
            Print($"script result ok={result.Succeeded} error={result.Error} value={FormatScriptValue(decoded)}");
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("script function result", exception);
        }
    }

    /// <summary>
    /// found 0: no value (the other arguments are zero). found 1: type is a FilePropertyDataType;
    /// String uses the text, Number the number, Double the real, DateTime a UTC FILETIME in number.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    private static int CompleteFileProperty(nint resultContext, int found, uint type, long number, double real,
        char* text, int textLength)
    {
        try
        {
            if (resultContext == 0 || found is not (0 or 1) || (found == 0 && type != 0))
                throw new ArgumentException("invalid result context, flag or type");
            FilePropertyValue? value = found == 0 ? null : (FilePropertyDataType)type switch
            {
                FilePropertyDataType.String => FilePropertyValue.FromString(Read(text, textLength, 511)),
                FilePropertyDataType.Number => FilePropertyValue.FromNumber(number),
                FilePropertyDataType.Double => FilePropertyValue.FromDouble(real),
                FilePropertyDataType.DateTime => FilePropertyValue.FromDateTime(
                    DateTimeOffset.FromFileTime(number).ToUniversalTime()),
                _ => throw new ArgumentException($"unknown value type {type}"),
            };
            FilePropertyResults.Add(new HostFilePropertyResult(resultContext, value));
            Print(value is null ? "property result none" : $"property result {value.DataType} " + value.DataType switch
            {
                FilePropertyDataType.String => $"\"{value.Text}\"",
                FilePropertyDataType.Number => value.Number.ToString(CultureInfo.InvariantCulture),
                FilePropertyDataType.Double => value.Double.ToString("R", CultureInfo.InvariantCulture),
                _ => value.DateTime.ToString("O", CultureInfo.InvariantCulture),
            });
            return Success;
        }
        catch (Exception exception)
        {
            return Refuse("file property result", exception);
        }
    }

    private static int AddBinding(string? contextId, string commandId, string category, NativeKeyboardShortcut* shortcuts,
        int shortcutCount)
    {
        if (shortcutCount is < 0 or > 16 || (shortcuts == null && shortcutCount > 0))
            throw new ArgumentException("invalid shortcut list");
        var list = new KeyboardShortcut[shortcutCount];
        for (var index = 0; index < shortcutCount; index++)
        {
            var shortcut = shortcuts[index];
            if (shortcut.Size < sizeof(NativeKeyboardShortcut) || shortcut.Flags != 0)
                throw new ArgumentException("invalid shortcut header");
            list[index] = new KeyboardShortcut((int)shortcut.VirtualKey,
                CheckShortcut((int)shortcut.VirtualKey, (int)shortcut.Modifiers, allowNone: false));
        }

        var binding = new HostKeyboardBinding(contextId, commandId, category, list);
        KeyboardBindings.Add(binding);
        Print($"binding {contextId ?? "global"} {commandId} category=\"{category}\"" +
            (list.Length == 0 ? " (no default shortcut)" : " " + string.Join(" ", list.Select(FormatShortcut))));
        return Success;
    }

    private static KeyboardModifiers CheckShortcut(int virtualKey, int modifiers, bool allowNone)
    {
        const int known = (int)(KeyboardModifiers.Control | KeyboardModifiers.Alt | KeyboardModifiers.Shift);
        if (virtualKey is < 0 or > 255 || (virtualKey == 0 && (!allowNone || modifiers != 0)) || (modifiers & ~known) != 0)
            throw new ArgumentException($"invalid shortcut key={virtualKey} modifiers={modifiers}");
        return (KeyboardModifiers)modifiers;
    }

    private static string FormatShortcut(KeyboardShortcut shortcut) =>
        $"key={(Enum.IsDefined((VirtualKeyCode)shortcut.VirtualKey) ? ((VirtualKeyCode)shortcut.VirtualKey).ToString() : $"0x{shortcut.VirtualKey:X2}")} " +
        $"modifiers={Flags(shortcut.Modifiers)}";

    private static ScriptFunctionValue DecodeScriptValue(NativeScriptValue value, NativeScriptValue* elements,
        uint elementCount, char* characters, uint characterCount, bool allowArray)
    {
        if (value.Size < sizeof(NativeScriptValue) || value.Reserved != 0)
            throw new ArgumentException("invalid script value header");
        switch (value.Type)
        {
            case 1:
                if ((ulong)value.TextOffset + value.TextLength > characterCount)
                    throw new ArgumentException("script text out of range");
                return ScriptFunctionValue.FromString(
                    Read(characters + value.TextOffset, (int)value.TextLength, int.MaxValue));
            case 2:
                return ScriptFunctionValue.FromNumber(value.Number);
            case 4 when allowArray:
                if ((ulong)value.FirstArrayElement + value.ArrayElementCount > elementCount)
                    throw new ArgumentException("script array out of range");
                var items = new ScriptFunctionValue[value.ArrayElementCount];
                for (uint index = 0; index < value.ArrayElementCount; index++)
                {
                    items[index] = DecodeScriptValue(elements[value.FirstArrayElement + index], elements, elementCount,
                        characters, characterCount, allowArray: false);
                }

                return ScriptFunctionValue.FromArray(items);
            default:
                throw new ArgumentException($"unsupported script value type {value.Type}");
        }
    }

    private static string FormatScriptValue(ScriptFunctionValue? value) => value?.Type switch
    {
        null => "none",
        ScriptFunctionDataType.String => $"\"{value.Text}\"",
        ScriptFunctionDataType.Number => value.Number.ToString(CultureInfo.InvariantCulture),
        _ => "[" + string.Join(", ", value.Items.Select(FormatScriptValue)) + "]",
    };

    private static void RequireCommandRegistration()
    {
        if (!_commandRegistrationOpen) throw new InvalidOperationException("no command registration is open");
    }

    private static ApplicationMenu ReadMenu(int menu) =>
        Enum.IsDefined((ApplicationMenu)menu) ? (ApplicationMenu)menu : throw new ArgumentException($"unknown menu {menu}");

    private static string Flags<T>(T value) where T : struct, Enum => value.ToString().Replace(", ", "|");

    /// <summary>Text of at most maximum characters without NULs; a null pointer only with length 0.</summary>
    private static string Read(char* text, int length, int maximum = 4096)
    {
        if (length < 0 || length > maximum || (text == null && length > 0))
            throw new ArgumentException("invalid text");
        var value = Text(text, length);
        return value.Contains('\0') ? throw new ArgumentException("text contains NUL") : value;
    }

    private static string ReadRequired(char* text, int length) =>
        Read(text, length) is { Length: > 0 } value && !string.IsNullOrWhiteSpace(value)
            ? value
            : throw new ArgumentException("required text is empty");

    private static string ReadId(char* text, int length) =>
        length <= 128 ? ReadRequired(text, length) : throw new ArgumentException("identifier is over 128 characters");

    private static int Refuse(string what, Exception exception)
    {
        Print($"refused {what}: {exception.Message}");
        return Failure;
    }
}
