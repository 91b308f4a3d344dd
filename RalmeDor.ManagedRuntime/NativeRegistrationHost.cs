/*
 * Collects an extension's registrations in memory and sends them to the native host in one Commit
 * call. The registrations are commands with icons, menu items, keyboard contexts and bindings,
 * Custom Commands, Script Functions and file handlers. Each public Define, Add and Create method
 * checks its input (ids, text, enums, flags and per-extension caps), then appends the definition
 * to a list and its duplicate key to a matching set. The nested keyboard-context and namespace
 * registration objects hold a reference back to this instance and forward their Define calls into
 * its private add methods, so every definition ends up in the same lists. Commit walks those lists
 * in a fixed order between a begin call and an end call to the host and stops at the first
 * refusal; definitions added after a Commit are not part of it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// One instance acts as every registration interface at once. The call context goes to
/// NativeHostBase, whose AcquireNativeCall supplies the lease that Commit uses for all of its
/// native calls.
/// </summary>
internal sealed class NativeRegistrationHost(nint callContext)
	: NativeHostBase(callContext), IExtensionRegistration, IExtensionHost, ICommandRegistration, IKeyboardRegistration, IMenuRegistration, ICustomCommandRegistration, IScriptFunctionRegistration, IFileHandlerRegistration
{
	/// <summary>
	/// These are per-extension caps. MaximumCommands (1024) also caps keyboard contexts, keyboard
	/// bindings, menu placements, context-menu placements and tab context-menu placements. The
	/// character caps are compared with string.Length, so they count UTF-16 code units.
	/// </summary>
	private const int MaximumCommands = 1024;
	private const int MaximumCustomCommands = 256;
	private const int MaximumCustomCommandOptions = 64;
	private const int MaximumScriptFunctions = 256;
	private const int MaximumScriptFunctionParameters = 32;
	private const int MaximumFileHandlers = 64;
	private const int MaximumMenuEntries = 2048;
	private const int MaximumShortcutsPerBinding = 16;
	private const int MaximumDisplayNameCharacters = 512;
	private const int MaximumDescriptionCharacters = 4096;
	private const int MaximumCategoryCharacters = 512;
	private const int MaximumIconPathCharacters = 1024;
	/// <summary>
	/// A shortcut may carry only these three modifier bits. CopyKeyboardShortcuts masks a
	/// shortcut's modifiers with the complement of this value and refuses any bit that remains.
	/// </summary>
	private const KeyboardModifiers SupportedModifiers =
		KeyboardModifiers.Shift | KeyboardModifiers.Control | KeyboardModifiers.Alt;
	/// <summary>
	/// This is the union of every execution flag AddCustomCommand accepts. A command with any bit
	/// outside it is refused before anything is recorded.
	/// </summary>
	private const CustomCommandExecutionOptions AllExecutionOptions =
		CustomCommandExecutionOptions.RunIndividually | CustomCommandExecutionOptions.ConfirmBeforeRun |
		CustomCommandExecutionOptions.ContinueOnError | CustomCommandExecutionOptions.Quiet |
		CustomCommandExecutionOptions.NoUi;
	/// <summary>
	/// Each list keeps its definitions in the order they were accepted, and Commit sends them in
	/// that order. The set beside each list holds the key that makes a later definition a
	/// duplicate. String keys compare ordinally, so "Copy" and "copy" count as different ids.
	/// </summary>
	private readonly List<CommandDefinition> _commands = [];
	private readonly HashSet<string> _commandIds = new(StringComparer.Ordinal);
	private readonly List<PendingKeyboardBinding> _keyboardBindings = [];
	/// <summary>
	/// A global binding uses string.Empty as the context part of this key. Context ids pass
	/// ValidateId in CreateContext, which refuses empty ids, so a scoped key can never equal a
	/// global one.
	/// </summary>
	private readonly HashSet<(string ContextId, string CommandId)> _keyboardBindingKeys = [];
	private readonly Dictionary<string, KeyboardContextRegistration> _keyboardContexts =
		new(StringComparer.Ordinal);
	private readonly List<MenuPlacementDefinition> _menuPlacements = [];
	private readonly HashSet<(string CommandId, ApplicationMenu Menu)> _menuPlacementKeys = [];
	private readonly List<ContextMenuPlacementDefinition> _contextMenuPlacements = [];
	private readonly HashSet<string> _contextMenuCommandIds = new(StringComparer.Ordinal);
	private readonly List<TabContextMenuPlacementDefinition> _tabContextMenuPlacements = [];
	private readonly HashSet<string> _tabContextMenuCommandIds = new(StringComparer.Ordinal);
	private readonly Dictionary<string, CustomCommandNamespaceRegistration> _customCommandNamespaces =
		new(StringComparer.Ordinal);
	private readonly List<PendingCustomCommand> _customCommands = [];
	private readonly HashSet<(string Namespace, string Name)> _customCommandKeys = [];
	private readonly List<PendingScriptFunction> _scriptFunctions = [];
	private readonly HashSet<string> _scriptFunctionIds = new(StringComparer.Ordinal);
	private readonly HashSet<string> _scriptFunctionNames = new(StringComparer.Ordinal);
	private readonly List<FileHandlerDefinition> _fileHandlers = [];
	private readonly HashSet<(FileHandlerKind Kind, string DisplayName)> _fileHandlerKeys = [];
	/// <summary>
	/// Holds one ordered stream for every kind of menu item: placements, groups, separators,
	/// context-menu placements and tab context-menu placements, each tagged with a numeric kind.
	/// EnsureMenuEntryCapacity caps the stream at 2048 items in total.
	/// </summary>
	private readonly List<PendingMenuEntry> _menuEntries = [];
	private readonly HashSet<string> _menuGroupIds = new(StringComparer.Ordinal);

	/// <summary>
	/// Each of these properties returns this same instance seen through one interface, so all of
	/// them write into the same lists.
	/// </summary>
	public ICommandRegistration Commands => this;

	public IKeyboardRegistration Keyboard => this;

	public IMenuRegistration Menus => this;

	public ICustomCommandRegistration CustomCommands => this;

	public IScriptFunctionRegistration ScriptFunctions => this;

	public IFileHandlerRegistration FileHandlers => this;

	/// <summary>
	/// A repeated id returns the registration already stored, as long as the new definition
	/// compares equal to the stored one. Calling this twice with the same definition therefore
	/// yields the same object, while a changed definition throws.
	/// </summary>
	public IKeyboardContextRegistration CreateContext(KeyboardContextDefinition context)
	{
		ArgumentNullException.ThrowIfNull(context);
		ValidateId(context.Id, nameof(context));

		// Enum.IsDefined refuses a number cast into the enum that matches no named member.
		if (!Enum.IsDefined(context.Type))
		{
			throw new ArgumentOutOfRangeException(nameof(context), "The keyboard context type is not supported.");
		}

		ValidateRequiredText(context.DisplayName, MaximumDisplayNameCharacters, nameof(context));
		ValidateText(context.Description, MaximumDescriptionCharacters, nameof(context));

		// The re-creation check runs before the cap, so repeating an existing id still returns its
		// registration after 1024 contexts exist.
		if (_keyboardContexts.TryGetValue(context.Id, out KeyboardContextRegistration? existing))
		{
			if (existing.Definition != context)
			{
				throw new InvalidOperationException($"Keyboard context '{context.Id}' was recreated with different metadata.");
			}

			return existing;
		}

		// With 1024 distinct contexts stored, the next new id throws.
		if (_keyboardContexts.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} keyboard contexts.");
		}

		KeyboardContextRegistration registration = new(this, context);
		_keyboardContexts.Add(context.Id, registration);
		return registration;
	}

	/// <summary>
	/// A namespace name may contain dots between non-empty segments, such as "Tools.Sort". A
	/// repeated name returns the first registration object, so commands defined through either call
	/// share one namespace in _customCommandKeys. No cap on the number of namespaces is applied
	/// here.
	/// </summary>
	public ICustomCommandNamespaceRegistration GetOrCreateNamespace(string name)
	{
		ValidateNativeIdentifier(name, allowDots: true, "Custom Command namespace");
		if (_customCommandNamespaces.TryGetValue(name, out CustomCommandNamespaceRegistration? existing))
		{
			return existing;
		}

		CustomCommandNamespaceRegistration registration = new(this, name);
		_customCommandNamespaces.Add(name, registration);
		return registration;
	}

	/// <summary>
	/// Checks the command's own fields and then every option before it records the (namespace,
	/// name) key. A command refused for bad content or a bad option therefore leaves no key behind.
	/// The only caller shown is CustomCommandNamespaceRegistration.Define, which passes a namespace
	/// name that already passed ValidateNativeIdentifier.
	/// </summary>
	private void AddCustomCommand(string namespaceName, CustomCommandDefinition command)
	{
		ArgumentNullException.ThrowIfNull(command);
		ValidateNativeIdentifier(command.Name, allowDots: false, "Custom Command name");
		ValidateText(command.Description, MaximumDescriptionCharacters, nameof(command));

		// Content kind, content source and target must each be a named member. Execution options
		// may combine several bits, so they are checked by masking with AllExecutionOptions.
		if (
			!Enum.IsDefined(command.ContentKind)
			|| !Enum.IsDefined(command.ContentSource)
			|| !Enum.IsDefined(command.Target)
			|| (command.ExecutionOptions & ~AllExecutionOptions) != 0
		)
		{
			throw new ArgumentException(
				"A Custom Command contains an unsupported enum or execution flag.",
				nameof(command)
			);
		}

		// A null option list counts as empty, so such a command is accepted and Commit sends no
		// options for it.
		IReadOnlyList<CustomCommandOptionDefinition> suppliedOptions =
			command.Options ?? Array.Empty<CustomCommandOptionDefinition>();
		if (suppliedOptions.Count > MaximumCustomCommandOptions)
		{
			throw new ArgumentException(
				$"A Custom Command cannot define more than {MaximumCustomCommandOptions} options.",
				nameof(command)
			);
		}

		// The options are copied into a new array, so changes the caller makes to its own list
		// afterwards do not change what Commit sends.
		CustomCommandOptionDefinition[] options = new CustomCommandOptionDefinition[suppliedOptions.Count];
		HashSet<string> optionNames = new(StringComparer.Ordinal);
		for (int index = 0; index < suppliedOptions.Count; index++)
		{
			CustomCommandOptionDefinition option = suppliedOptions[index];
			ArgumentNullException.ThrowIfNull(option);
			ValidateNativeIdentifier(option.Name, allowDots: false, "Custom Command option name");
			ValidateText(option.Description, MaximumDescriptionCharacters, nameof(command));
			if (!Enum.IsDefined(option.Kind))
			{
				throw new ArgumentException(
					"A Custom Command option has an unsupported type.",
					nameof(command)
				);
			}

			// Option names only need to be unique within one command; two commands may each have
			// an option with the same name.
			if (!optionNames.Add(option.Name))
			{
				throw new InvalidOperationException(
					$"Custom Command option '{option.Name}' is defined more than once."
				);
			}

			options[index] = option;
		}

		// The key is (namespace, name), so "A.Run" and "B.Run" can both exist.
		if (!_customCommandKeys.Add((namespaceName, command.Name)))
		{
			throw new InvalidOperationException(
				$"Custom Command '{namespaceName}.{command.Name}' is defined more than once."
			);
		}

		// Once 256 Custom Commands are stored, the next one throws.
		if (_customCommands.Count >= MaximumCustomCommands)
		{
			throw new InvalidOperationException(
				$"An extension cannot define more than {MaximumCustomCommands} Custom Commands."
			);
		}

		_customCommands.Add(new PendingCustomCommand(namespaceName, command, options));
	}

	/// <summary>
	/// Reachable only through the interface, for example via the ScriptFunctions property. Both the
	/// id and the name must be unique among this extension's Script Functions.
	/// </summary>
	void IScriptFunctionRegistration.Define(ScriptFunctionDefinition function)
	{
		ArgumentNullException.ThrowIfNull(function);
		ValidateId(function.Id, nameof(function));
		// The name must follow identifier rules, for example "_sum2". See
		// ValidateScriptFunctionName.
		ValidateScriptFunctionName(function.Name, nameof(function));
		if (!IsSupportedScriptReturnType(function.ReturnType))
		{
			throw new ArgumentException(
				"A Script Function has an unsupported return type.",
				nameof(function)
			);
		}

		// A null parameter list counts as no parameters, and Commit then sends a null pointer with
		// a length of zero.
		IReadOnlyList<ScriptFunctionDataType> suppliedParameters =
			function.ParameterTypes ?? Array.Empty<ScriptFunctionDataType>();
		if (suppliedParameters.Count > MaximumScriptFunctionParameters)
		{
			throw new ArgumentException(
				$"A Script Function cannot define more than {MaximumScriptFunctionParameters} parameters.",
				nameof(function)
			);
		}

		// None is allowed as a return type but not as a parameter type.
		bool IsSupportedParameter(ScriptFunctionDataType type) =>
			type is ScriptFunctionDataType.String
			     or ScriptFunctionDataType.Number
			     or ScriptFunctionDataType.Array;
		foreach (ScriptFunctionDataType parameter in suppliedParameters)
		{
			if (!IsSupportedParameter(parameter))
			{
				throw new ArgumentException(
					"Script Function parameters support only string, number, and array types.",
					nameof(function)
				);
			}
		}

		// The parameter types are copied into a new array, so later changes to the caller's list
		// are not sent.
		ScriptFunctionDataType[] parameterTypes = [.. suppliedParameters];
		// The id is checked before the name, so a definition that repeats both is reported by its
		// id.
		if (_scriptFunctionIds.Contains(function.Id))
		{
			throw new InvalidOperationException($"Script Function id '{function.Id}' is defined more than once.");
		}

		if (_scriptFunctionNames.Contains(function.Name))
		{
			throw new InvalidOperationException(
				$"Script Function name '{function.Name}' is defined more than once."
			);
		}

		if (_scriptFunctions.Count >= MaximumScriptFunctions)
		{
			throw new InvalidOperationException(
				$"An extension cannot define more than {MaximumScriptFunctions} Script Functions."
			);
		}

		// The keys are taken only now, so a refused definition leaves nothing behind.
		_scriptFunctionIds.Add(function.Id);
		_scriptFunctionNames.Add(function.Name);
		_scriptFunctions.Add(new PendingScriptFunction(function, parameterTypes));
	}

	/// <summary>
	/// DisplayName must contain something other than whitespace, while Description may be empty but
	/// not null. The icon is optional, but when present it must pass every path test below.
	/// </summary>
	public void Define(CommandDefinition command)
	{
		ArgumentNullException.ThrowIfNull(command);
		ValidateId(command.Id, nameof(command));
		ValidateRequiredText(command.DisplayName, MaximumDisplayNameCharacters, nameof(command));
		ValidateText(command.Description, MaximumDescriptionCharacters, nameof(command));
		if (command.Icon is not null)
		{
			ValidateRequiredText(command.Icon.PackageRelativePath, MaximumIconPathCharacters, nameof(command));
			// Backslashes become slashes only for the segment test. For example, "icons\app.ico"
			// splits into "icons" and "app.ico" and passes, while "icons//app.ico" (empty
			// segment), "./app.ico" and "..\app.ico" fail. The fully-qualified test and the .ico
			// test read the original string.
			string path = command.Icon.PackageRelativePath.Replace('\\', '/');
			if (
				Path.IsPathFullyQualified(command.Icon.PackageRelativePath) ||
				path.Split('/').Any(
					segment => segment.Length == 0 || segment == "." || segment == "..") ||
				!string.Equals(
					Path.GetExtension(command.Icon.PackageRelativePath),
					".ico",
					StringComparison.OrdinalIgnoreCase) ||
				command.Icon.IconIndex != 0)
			{
				throw new ArgumentException(
					"A command icon must be a package-relative .ico path with icon index zero.",
					nameof(command));
			}
		}

		// Command ids must be unique within this extension.
		if (!_commandIds.Add(command.Id))
		{
			throw new InvalidOperationException($"Command '{command.Id}' is defined more than once.");
		}

		// Once 1024 commands are stored, the next one throws.
		if (_commands.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} commands.");
		}

		_commands.Add(command);
	}

	/// <summary>
	/// The duplicate key is (kind, display name), so one display name can be used once for each
	/// kind.
	/// </summary>
	public void Define(FileHandlerDefinition handler)
	{
		ArgumentNullException.ThrowIfNull(handler);
		// Recommended is the only option flag accepted; any other bit is rejected.
		if (!Enum.IsDefined(handler.Kind) || (handler.Options & ~FileHandlerOptions.Recommended) != 0)
		{
			throw new ArgumentException(
				"A file handler contains an unsupported kind or option.",
				nameof(handler));
		}

		ValidateRequiredText(handler.DisplayName, MaximumDisplayNameCharacters, nameof(handler));
		// The filter text must be non-blank and is capped at the description length of 4096.
		ValidateRequiredText(handler.Filter, MaximumDescriptionCharacters, nameof(handler));
		if (!_fileHandlerKeys.Add((handler.Kind, handler.DisplayName)))
		{
			throw new InvalidOperationException(
				$"File handler '{handler.DisplayName}' is defined more than once for {handler.Kind}.");
		}

		if (_fileHandlers.Count >= MaximumFileHandlers)
		{
			throw new InvalidOperationException(
				$"An extension cannot define more than {MaximumFileHandlers} file handlers.");
		}

		_fileHandlers.Add(handler);
	}

	/// <summary>
	/// A command may have at most one global binding. Commit also reads this binding to give the
	/// command its category and its first shortcut in DefineCommand.
	/// </summary>
	public void DefineGlobal(GlobalKeyboardBindingDefinition binding)
	{
		ArgumentNullException.ThrowIfNull(binding);
		ValidateId(binding.CommandId, nameof(binding));
		ValidateRequiredText(binding.Category, MaximumCategoryCharacters, nameof(binding));
		// A null shortcut list throws. An empty list is accepted and yields a binding with no
		// shortcuts, and the command then gets zeros for its key and modifiers in DefineCommand.
		ArgumentNullException.ThrowIfNull(binding.DefaultShortcuts, $"{nameof(binding)}.{nameof(binding.DefaultShortcuts)}");

		if (_keyboardBindingKeys.Contains((string.Empty, binding.CommandId)))
		{
			throw new InvalidOperationException($"Command '{binding.CommandId}' has more than one global keyboard binding.");
		}

		// Global and scoped bindings share this single cap of 1024, because both kinds are stored
		// in _keyboardBindings.
		if (_keyboardBindings.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} keyboard bindings.");
		}

		if (binding.DefaultShortcuts.Count > MaximumShortcutsPerBinding)
		{
			throw new ArgumentException(
				$"A keyboard binding cannot define more than {MaximumShortcutsPerBinding} default shortcuts.",
				nameof(binding));
		}

		// The shortcuts are converted and checked before the key is recorded, so an invalid or
		// duplicate shortcut leaves no key behind.
		NativeKeyboardShortcut[] nativeShortcuts = CopyKeyboardShortcuts(
			binding.CommandId,
			binding.DefaultShortcuts,
			nameof(binding));

		_keyboardBindingKeys.Add((string.Empty, binding.CommandId));
		// A null ContextId marks the binding as global. Commit uses that null both to choose the
		// native call and to find the command's category.
		_keyboardBindings.Add(new PendingKeyboardBinding(
			ContextId: null,
			binding.CommandId,
			binding.Category,
			nativeShortcuts));
	}

	/// <summary>
	/// Reached through KeyboardContextRegistration.Define, which passes the context's own id. One
	/// command may have one binding in each context in addition to its single global binding.
	/// </summary>
	private void AddScopedKeyboardBinding(string contextId, KeyboardBindingDefinition binding)
	{
		ArgumentNullException.ThrowIfNull(binding);
		ValidateId(binding.CommandId, nameof(binding));
		ValidateRequiredText(binding.Category, MaximumCategoryCharacters, nameof(binding));
		ArgumentNullException.ThrowIfNull(
			binding.DefaultShortcuts,
			$"{nameof(binding)}.{nameof(binding.DefaultShortcuts)}");

		if (_keyboardBindingKeys.Contains((contextId, binding.CommandId)))
		{
			throw new InvalidOperationException(
				$"Command '{binding.CommandId}' has more than one binding in context '{contextId}'.");
		}

		if (_keyboardBindings.Count >= MaximumCommands)
		{
			throw new InvalidOperationException(
				$"An extension cannot define more than {MaximumCommands} keyboard bindings.");
		}

		if (binding.DefaultShortcuts.Count > MaximumShortcutsPerBinding)
		{
			throw new ArgumentException(
				$"A keyboard binding cannot define more than {MaximumShortcutsPerBinding} default shortcuts.",
				nameof(binding));
		}

		NativeKeyboardShortcut[] nativeShortcuts = CopyKeyboardShortcuts(
			binding.CommandId,
			binding.DefaultShortcuts,
			nameof(binding));

		_keyboardBindingKeys.Add((contextId, binding.CommandId));
		_keyboardBindings.Add(new PendingKeyboardBinding(
			contextId,
			binding.CommandId,
			binding.Category,
			nativeShortcuts));
	}

	/// <summary>
	/// Builds the native array in the order supplied, checking each shortcut and comparing it with
	/// every earlier one. With at most 16 shortcuts, the pairwise scan needs no more than 120
	/// comparisons. It throws on the first bad or duplicate entry and changes no state of the host.
	/// </summary>
	private static unsafe NativeKeyboardShortcut[] CopyKeyboardShortcuts(
		string commandId,
		IReadOnlyList<KeyboardShortcut> suppliedShortcuts,
		string parameterName)
	{
		NativeKeyboardShortcut[] nativeShortcuts = new NativeKeyboardShortcut[suppliedShortcuts.Count];
		for (int index = 0; index < nativeShortcuts.Length; index++)
		{
			KeyboardShortcut shortcut = suppliedShortcuts[index];
			// The virtual key must lie between 1 and 255, so 0 and any value above byte.MaxValue
			// are refused.
			if (shortcut.VirtualKey is < 1 or > byte.MaxValue
				|| (shortcut.Modifiers & ~SupportedModifiers) != 0)
			{
				throw new ArgumentException(
					"A keyboard shortcut contains an invalid virtual key or modifier.",
					parameterName);
			}

			// Only an exact match of both key and modifiers counts as a duplicate. The same key
			// with different modifiers, such as Control+K and Control+Shift+K, is allowed.
			for (int comparedIndex = 0; comparedIndex < index; comparedIndex++)
			{
				if (nativeShortcuts[comparedIndex].VirtualKey == (uint)shortcut.VirtualKey
					&& nativeShortcuts[comparedIndex].Modifiers == (uint)shortcut.Modifiers)
				{
					throw new InvalidOperationException(
						$"Command '{commandId}' contains a duplicate default shortcut.");
				}
			}

			// Size carries the byte size of the struct, which sizeof can read here because the
			// method is unsafe.
			nativeShortcuts[index] = new NativeKeyboardShortcut
			{
				Size = (uint)sizeof(NativeKeyboardShortcut),
				VirtualKey = (uint)shortcut.VirtualKey,
				Modifiers = (uint)shortcut.Modifiers,
			};
		}

		return nativeShortcuts;
	}

	/// <summary>
	/// A command may be placed once in Tools and once in Toolbar. Each placement is stored twice:
	/// in _menuPlacements for DefineMenuPlacement, and as a kind-1 item in _menuEntries for
	/// DefineMenuEntry.
	/// </summary>
	public void Add(MenuPlacementDefinition placement)
	{
		ArgumentNullException.ThrowIfNull(placement);
		ValidateId(placement.CommandId, nameof(placement));
		if (placement.Menu is not (ApplicationMenu.Tools or ApplicationMenu.Toolbar))
		{
			throw new ArgumentOutOfRangeException(nameof(placement), "The requested application menu is not supported.");
		}

		// Only Tools placements may carry a group id.
		if (placement.Menu == ApplicationMenu.Toolbar && placement.GroupId is not null)
		{
			throw new ArgumentException("Toolbar placements cannot use menu groups.", nameof(placement));
		}

		if (placement.GroupId is not null)
		{
			ValidateId(placement.GroupId, nameof(placement));
		}

		if (!_menuPlacementKeys.Add((placement.CommandId, placement.Menu)))
		{
			throw new InvalidOperationException(
				$"Command '{placement.CommandId}' is placed in '{placement.Menu}' more than once.");
		}

		if (_menuPlacements.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} menu placements.");
		}

		// The capacity check runs before either list changes, so when 2048 menu items already
		// exist nothing is added.
		EnsureMenuEntryCapacity();
		_menuPlacements.Add(placement);
		_menuEntries.Add(new PendingMenuEntry(
			1,
			placement.Menu,
			placement.CommandId,
			string.Empty,
			placement.GroupId ?? string.Empty,
			ContextMenuTarget.None));
	}

	/// <summary>
	/// Each command may have one context-menu placement. It becomes a kind-4 item with its menu
	/// fixed to Tools, and GroupName goes into the Text slot, whereas a menu placement puts its
	/// group id into the Group slot.
	/// </summary>
	public void Add(ContextMenuPlacementDefinition placement)
	{
		ArgumentNullException.ThrowIfNull(placement);
		ValidateId(placement.CommandId, nameof(placement));
		// At least one target bit must be set, and no bit outside ContextMenuTarget.ExplorerPanel
		// is accepted.
		if (placement.Targets == ContextMenuTarget.None || (placement.Targets & ~ContextMenuTarget.ExplorerPanel) != 0)
		{
			throw new ArgumentOutOfRangeException(nameof(placement), "The requested context-menu target is not supported.");
		}

		if (placement.GroupName is not null)
		{
			ValidateRequiredText(placement.GroupName, MaximumDisplayNameCharacters, nameof(placement));
		}

		if (!_contextMenuCommandIds.Add(placement.CommandId))
		{
			throw new InvalidOperationException($"Command '{placement.CommandId}' has more than one context-menu placement.");
		}

		if (_contextMenuPlacements.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} context-menu placements.");
		}

		EnsureMenuEntryCapacity();
		_contextMenuPlacements.Add(placement);
		_menuEntries.Add(new PendingMenuEntry(
			4,
			ApplicationMenu.Tools,
			placement.CommandId,
			placement.GroupName ?? string.Empty,
			string.Empty,
			placement.Targets));
	}

	/// <summary>
	/// Each command may have one tab context-menu placement. It becomes a kind-5 item with no
	/// targets, and its GroupName goes into the Text slot.
	/// </summary>
	public void Add(TabContextMenuPlacementDefinition placement)
	{
		ArgumentNullException.ThrowIfNull(placement);
		ValidateId(placement.CommandId, nameof(placement));
		if (placement.GroupName is not null)
		{
			ValidateRequiredText(placement.GroupName, MaximumDisplayNameCharacters, nameof(placement));
		}

		if (!_tabContextMenuCommandIds.Add(placement.CommandId))
		{
			throw new InvalidOperationException($"Command '{placement.CommandId}' has more than one tab context-menu placement.");
		}

		if (_tabContextMenuPlacements.Count >= MaximumCommands)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumCommands} tab context-menu placements.");
		}

		EnsureMenuEntryCapacity();
		_tabContextMenuPlacements.Add(placement);
		_menuEntries.Add(new PendingMenuEntry(
			5,
			ApplicationMenu.Tools,
			placement.CommandId,
			placement.GroupName ?? string.Empty,
			string.Empty,
			ContextMenuTarget.None));
	}

	/// <summary>
	/// Groups exist only in Tools. A group becomes a kind-2 item with its id as Identity and its
	/// display name as Text. Only ids are checked for duplicates; display names may repeat.
	/// </summary>
	public void AddGroup(MenuGroupDefinition group)
	{
		ArgumentNullException.ThrowIfNull(group);
		ValidateId(group.Id, nameof(group));
		ValidateRequiredText(group.DisplayName, MaximumDisplayNameCharacters, nameof(group));
		if (group.Menu != ApplicationMenu.Tools)
		{
			throw new ArgumentOutOfRangeException(nameof(group), "The requested application menu is not supported.");
		}

		if (!_menuGroupIds.Add(group.Id))
		{
			throw new InvalidOperationException($"Menu group '{group.Id}' is defined more than once.");
		}

		EnsureMenuEntryCapacity();
		_menuEntries.Add(new PendingMenuEntry(
			2,
			group.Menu,
			group.Id,
			group.DisplayName,
			string.Empty,
			ContextMenuTarget.None));
	}

	/// <summary>
	/// Separators have no id and are never treated as duplicates. Each call adds a kind-3 item,
	/// limited only by the 2048 menu-item cap.
	/// </summary>
	public void AddSeparator(MenuSeparatorDefinition separator)
	{
		ArgumentNullException.ThrowIfNull(separator);
		if (separator.Menu is not (ApplicationMenu.Tools or ApplicationMenu.Toolbar))
		{
			throw new ArgumentOutOfRangeException(nameof(separator), "The requested application menu is not supported.");
		}

		if (separator.Menu == ApplicationMenu.Toolbar && separator.GroupId is not null)
		{
			throw new ArgumentException("Toolbar separators cannot use menu groups.", nameof(separator));
		}

		if (separator.GroupId is not null)
		{
			ValidateId(separator.GroupId, nameof(separator));
		}

		EnsureMenuEntryCapacity();
		_menuEntries.Add(new PendingMenuEntry(
			3,
			separator.Menu,
			string.Empty,
			string.Empty,
			separator.GroupId ?? string.Empty,
			ContextMenuTarget.None));
	}

	/// <summary>
	/// Hands every pending list to the host between BeginCommandRegistration and
	/// EndCommandRegistration, in this order: commands (each followed by its icon), menu
	/// placements, menu entries, keyboard contexts, keyboard bindings, Custom Commands (each
	/// followed by its options), Script Functions and file handlers. End receives the extra
	/// dispatch kinds the extension handles as bits: 1 Custom Commands, 2 Script Functions, 4 file
	/// handlers. A definition the host refuses throws, and End is then not called.
	/// </summary>
	public unsafe void Commit(bool customCommands, bool scriptFunctions, bool fileHandlers)
	{
		// The lease is disposed when Commit returns or throws, and its CallContext is passed to
		// every native call below.
		using var lease = AcquireNativeCall();
		CheckHostResult(NativeExports.Services.BeginCommandRegistration(lease.CallContext), "the command registration");
		foreach (CommandDefinition command in _commands)
		{
			// The category and the two numbers are those of the command's global keyboard binding
			// and its first default shortcut: empty and zero when the command has none.
			PendingKeyboardBinding? binding = _keyboardBindings.FirstOrDefault(
				candidate => candidate.ContextId is null && candidate.CommandId == command.Id);
			string category = binding?.Category ?? string.Empty;
			NativeKeyboardShortcut shortcut = binding?.DefaultShortcuts.FirstOrDefault() ?? default;
			// fixed pins each string for the duration of the call. Lengths are passed separately
			// as UTF-16 char counts rather than relying on terminators, and the validators ensure
			// the strings contain no NUL.
			fixed (char* id = command.Id, name = command.DisplayName, description = command.Description,
				categoryText = category)
			{
				CheckHostResult(NativeExports.Services.DefineCommand(lease.CallContext, id, command.Id.Length, name,
					command.DisplayName.Length, description, command.Description.Length, categoryText,
					category.Length, (int)shortcut.VirtualKey, (int)shortcut.Modifiers), $"command '{command.Id}'");
				// The icon is sent right after its command, inside the same fixed block, so it
				// reuses the pinned id pointer to name that command.
				if (command.Icon is not null)
				{
					fixed (char* path = command.Icon.PackageRelativePath)
					{
						CheckHostResult(NativeExports.Services.DefineCommandIcon(lease.CallContext, id, command.Id.Length,
							path, command.Icon.PackageRelativePath.Length, command.Icon.IconIndex),
							$"the icon of command '{command.Id}'");
					}
				}
			}
		}

		foreach (MenuPlacementDefinition placement in _menuPlacements)
		{
			fixed (char* id = placement.CommandId)
			{
				CheckHostResult(NativeExports.Services.DefineMenuPlacement(lease.CallContext, id, placement.CommandId.Length,
					(int)placement.Menu), $"the menu placement of command '{placement.CommandId}'");
			}
		}

		// Items go out in the order they were added across all the menu methods, so interleaved
		// placements, groups and separators keep their relative order.
		foreach (PendingMenuEntry entry in _menuEntries)
		{
			fixed (char* identity = entry.Identity, text = entry.Text, group = entry.Group)
			{
				CheckHostResult(NativeExports.Services.DefineMenuEntry(lease.CallContext, entry.Kind, (int)entry.Menu,
					identity, entry.Identity.Length, text, entry.Text.Length, group, entry.Group.Length,
					(uint)entry.Targets), $"menu entry '{entry.Identity}'");
			}
		}

		foreach (KeyboardContextRegistration context in _keyboardContexts.Values)
		{
			KeyboardContextDefinition definition = context.Definition;
			fixed (char* id = definition.Id, name = definition.DisplayName, description = definition.Description)
			{
				CheckHostResult(NativeExports.Services.DefineKeyboardContext(lease.CallContext, id, definition.Id.Length,
					(uint)definition.Type, name, definition.DisplayName.Length, description,
					definition.Description.Length), $"keyboard context '{definition.Id}'");
			}
		}

		foreach (PendingKeyboardBinding binding in _keyboardBindings)
		{
			// For a global binding ContextId is null, and fixed over a null string yields a null
			// pointer, which the global call never receives. An empty shortcut array likewise pins
			// to a null pointer and is sent with a length of zero.
			fixed (char* contextId = binding.ContextId, commandId = binding.CommandId, category = binding.Category)
			fixed (NativeKeyboardShortcut* shortcuts = binding.DefaultShortcuts)
			{
				int result = binding.ContextId is null
					? NativeExports.Services.DefineGlobalKeyboardBinding(lease.CallContext, commandId,
						binding.CommandId.Length, category, binding.Category.Length, shortcuts,
						binding.DefaultShortcuts.Length)
					: NativeExports.Services.DefineScopedKeyboardBinding(lease.CallContext, contextId,
						binding.ContextId.Length, commandId, binding.CommandId.Length, category,
						binding.Category.Length, shortcuts, binding.DefaultShortcuts.Length);
				CheckHostResult(result, $"the keyboard binding of command '{binding.CommandId}'");
			}
		}

		foreach (PendingCustomCommand command in _customCommands)
		{
			CustomCommandDefinition definition = command.Definition;
			fixed (char* namespaceName = command.Namespace, name = definition.Name,
				description = definition.Description)
			{
				CheckHostResult(NativeExports.Services.DefineCustomCommand(lease.CallContext, namespaceName,
					command.Namespace.Length, name, definition.Name.Length, description, definition.Description.Length,
					GetNativeCustomCommandFlags(definition), GetNativeCustomCommandTarget(definition.Target)),
					$"Custom Command '{command.Namespace}.{definition.Name}'");
				// Each option follows its command and reuses the pinned namespace and name
				// pointers to identify which command it belongs to.
				foreach (CustomCommandOptionDefinition option in command.Options)
				{
					fixed (char* optionName = option.Name, optionDescription = option.Description)
					{
						CheckHostResult(NativeExports.Services.DefineCustomCommandOption(lease.CallContext, namespaceName,
							command.Namespace.Length, name, definition.Name.Length, optionName, option.Name.Length,
							optionDescription, option.Description.Length, GetNativeCustomCommandOptionFlags(option)),
							$"option '{option.Name}' of Custom Command '{command.Namespace}.{definition.Name}'");
					}
				}
			}
		}

		foreach (PendingScriptFunction function in _scriptFunctions)
		{
			ScriptFunctionDefinition definition = function.Definition;
			// The parameter types are widened to uint so they can be pinned as one uint array.
			uint[] parameterTypes = Array.ConvertAll(function.ParameterTypes, type => (uint)type);
			fixed (char* id = definition.Id, name = definition.Name)
			fixed (uint* parameters = parameterTypes)
			{
				CheckHostResult(NativeExports.Services.DefineScriptFunction(lease.CallContext, id, definition.Id.Length,
					name, definition.Name.Length, (uint)definition.ReturnType, parameters, parameterTypes.Length),
					$"Script Function '{definition.Id}'");
			}
		}

		foreach (FileHandlerDefinition handler in _fileHandlers)
		{
			fixed (char* name = handler.DisplayName, filter = handler.Filter)
			{
				CheckHostResult(NativeExports.Services.DefineFileHandler(lease.CallContext, (uint)handler.Kind, name,
					handler.DisplayName.Length, filter, handler.Filter.Length, (uint)handler.Options),
					$"file handler '{handler.DisplayName}'");
			}
		}

		// For example, customCommands and fileHandlers set with scriptFunctions clear gives 1 | 4
		// = 5.
		int dispatchKinds = (customCommands ? 1 : 0) | (scriptFunctions ? 2 : 0) | (fileHandlers ? 4 : 0);
		CheckHostResult(NativeExports.Services.EndCommandRegistration(lease.CallContext, dispatchKinds),
			"the end of the command registration");
	}

	/// <summary>
	/// Zero means success. Any other value becomes an exception that names the definition and
	/// carries the value, and in Commit this stops every later call, including
	/// EndCommandRegistration.
	/// </summary>
	private static void CheckHostResult(int result, string definition)
	{
		if (result != 0)
		{
			throw new InvalidOperationException($"The host refused {definition} (result {result}).");
		}
	}

	private static uint GetNativeCustomCommandFlags(CustomCommandDefinition command)
	{
		// The content kind picks the base value, and the source and execution options are ORed on
		// top. For example, FocusedFileItem from the target with RunIndividually gives 0x10 |
		// 0x1 | 0x1000 = 0x1011.
		uint flags = command.ContentKind switch
		{
			CustomCommandContentKind.None => 0x0u,
			CustomCommandContentKind.FocusedFileItem => 0x10u,
			CustomCommandContentKind.SelectedFileItems => 0x20u,
			CustomCommandContentKind.FilePath => 0x40u,
			CustomCommandContentKind.FolderPath => 0x80u,
			CustomCommandContentKind.Path => 0x100u,
			_ => throw new ArgumentOutOfRangeException(nameof(command)),
		};
		// A content source other than Target adds no bit.
		if (command.ContentSource == CustomCommandContentSource.Target) flags |= 0x1u;
		if ((command.ExecutionOptions & CustomCommandExecutionOptions.RunIndividually) != 0)
			flags |= 0x1000u;
		if ((command.ExecutionOptions & CustomCommandExecutionOptions.ConfirmBeforeRun) != 0)
			flags |= 0x2000u;
		if ((command.ExecutionOptions & CustomCommandExecutionOptions.ContinueOnError) != 0)
			flags |= 0x4000u;
		if ((command.ExecutionOptions & CustomCommandExecutionOptions.Quiet) != 0)
			flags |= 0x100000u;
		if ((command.ExecutionOptions & CustomCommandExecutionOptions.NoUi) != 0)
			flags |= 0x200000u;
		return flags;
	}

	/// <summary>
	/// Shared by every method that appends to _menuEntries, and called before they change any list.
	/// </summary>
	private void EnsureMenuEntryCapacity()
	{
		if (_menuEntries.Count >= MaximumMenuEntries)
		{
			throw new InvalidOperationException($"An extension cannot define more than {MaximumMenuEntries} menu entries.");
		}
	}

	/// <summary>
	/// Each named target maps to one native bit, and any other value throws.
	/// </summary>
	private static uint GetNativeCustomCommandTarget(CustomCommandTarget target) => target switch
	{
		CustomCommandTarget.NewInstance => 0x800u,
		CustomCommandTarget.InactiveInstance => 0x200u,
		CustomCommandTarget.ActiveInstance => 0x100u,
		CustomCommandTarget.Any => 0x400u,
		CustomCommandTarget.FocusedInstance => 0x1000u,
		_ => throw new ArgumentOutOfRangeException(nameof(target)),
	};

	private static uint GetNativeCustomCommandOptionFlags(CustomCommandOptionDefinition option)
	{
		// The option kind chooses the base value.
		uint flags = option.Kind switch
		{
			CustomCommandOptionKind.Text => 0x10u,
			CustomCommandOptionKind.Color => 0x20u,
			CustomCommandOptionKind.Boolean => 0x40u,
			CustomCommandOptionKind.Number => 0x80u,
			_ => throw new ArgumentOutOfRangeException(nameof(option)),
		};
		// Required is ORed onto the kind value. For example, a required Color option gives 0x20 |
		// 0x1000 = 0x1020.
		return option.Required ? flags | 0x1000u : flags;
	}

	/// <summary>
	/// Refuses null, empty and all-whitespace ids, ids longer than 128 chars, and ids containing
	/// NUL. Every other character is accepted, including inner spaces, so "my command" passes.
	/// </summary>
	private static void ValidateId(string value, string parameterName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
		if (value.Length > 128 || value.Contains('\0'))
		{
			throw new ArgumentException("Command ids cannot contain NUL characters or exceed 128 characters.", parameterName);
		}
	}

	/// <summary>
	/// With dots allowed, "Tools.Sort" passes, while ".Tools", "Tools." and "Tools..Sort" fail.
	/// With dots disallowed, any dot fails. Indexing value[0] and value[^1] is safe because the
	/// null-or-whitespace check rejects empty strings first.
	/// </summary>
	private static void ValidateNativeIdentifier(
		string value,
		bool allowDots,
		string description)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(value);
		if (value.Length > 128 || value[0] == '.' || value[^1] == '.')
		{
			throw new ArgumentException(
				$"{description} must contain 1-128 valid ASCII characters.");
		}

		bool previousWasDot = false;
		foreach (char character in value)
		{
			bool isDot = character == '.';
			bool isValid = (character is (>= 'A' and <= 'Z')
				or (>= 'a' and <= 'z')
				or (>= '0' and <= '9')
				or '_' or '-')
				|| (allowDots && isDot);
			if (!isValid || (isDot && previousWasDot))
			{
				throw new ArgumentException(
					$"{description} may contain only ASCII letters, digits, underscore, hyphen" +
					(allowDots ? ", and non-empty dot-separated segments." : "."));
			}

			// Remembering whether the last char was a dot is what catches two dots in a row, that
			// is, an empty segment.
			previousWasDot = isDot;
		}
	}

	/// <summary>
	/// None is accepted as a return type; the local IsSupportedParameter in Define leaves it out
	/// for parameters.
	/// </summary>
	private static bool IsSupportedScriptReturnType(ScriptFunctionDataType type) =>
		type is ScriptFunctionDataType.String or ScriptFunctionDataType.Number
			or ScriptFunctionDataType.None or ScriptFunctionDataType.Array;

	/// <summary>
	/// For example, "_sum2" passes, while "2sum" fails on its first char and "sum-2" fails on the
	/// hyphen. The length and NUL test and the first-char test run before the scan of the remaining
	/// chars.
	/// </summary>
	private static void ValidateScriptFunctionName(string value, string parameterName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
		bool hasInvalidCharacters = value.Length > 128 || value.Contains('\0');

		hasInvalidCharacters = hasInvalidCharacters || value[0] is not ((>= 'A' and <= 'Z')
			or (>= 'a' and <= 'z') or '_');

		if (hasInvalidCharacters || value.Skip(1).Any(character => character is not ((>= 'A' and <= 'Z')
			or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_')))
		{
			throw new ArgumentException(
				"Script Function names must contain 1-128 ASCII letters, digits, or underscores and cannot begin with a digit.",
				parameterName);
		}
	}

	/// <summary>
	/// Unlike ValidateText, this also refuses empty and all-whitespace strings.
	/// </summary>
	private static void ValidateRequiredText(string value, int maximumLength, string parameterName)
	{
		ArgumentException.ThrowIfNullOrWhiteSpace(value, parameterName);
		ValidateText(value, maximumLength, parameterName);
	}

	/// <summary>
	/// Null throws, while an empty string passes, which lets optional descriptions be empty.
	/// </summary>
	private static void ValidateText(string value, int maximumLength, string parameterName)
	{
		ArgumentNullException.ThrowIfNull(value, parameterName);
		if (value.Length > maximumLength || value.Contains('\0'))
		{
			throw new ArgumentException($"Text cannot contain NUL characters or exceed {maximumLength} characters.", parameterName);
		}
	}

	/// <summary>
	/// The handle returned by CreateContext. Its Define forwards the binding together with this
	/// context's id, so scoped bindings end up in the owner's shared binding list.
	/// </summary>
	private sealed class KeyboardContextRegistration(
		NativeRegistrationHost owner,
		KeyboardContextDefinition definition) : IKeyboardContextRegistration
	{
		public string Id => Definition.Id;

		public KeyboardContextDefinition Definition { get; } = definition;

		public void Define(KeyboardBindingDefinition binding) =>
			owner.AddScopedKeyboardBinding(Id, binding);
	}

	/// <summary>
	/// A null ContextId means a global binding. DefaultShortcuts holds the native array already
	/// checked by CopyKeyboardShortcuts.
	/// </summary>
	private sealed record PendingKeyboardBinding(
		string? ContextId,
		string CommandId,
		string Category,
		NativeKeyboardShortcut[] DefaultShortcuts);

	/// <summary>
	/// Options holds the copied array built by AddCustomCommand, not the caller's list.
	/// </summary>
	private sealed record PendingCustomCommand(
		string Namespace,
		CustomCommandDefinition Definition,
		IReadOnlyList<CustomCommandOptionDefinition> Options);

	private sealed record PendingScriptFunction(
		ScriptFunctionDefinition Definition,
		ScriptFunctionDataType[] ParameterTypes);

	/// <summary>
	/// Kind is 1 for a placement, 2 for a group, 3 for a separator, 4 for a context-menu placement
	/// and 5 for a tab context-menu placement. Slots a kind does not use hold string.Empty, so
	/// Commit can pin every string and read its length without checking for null.
	/// </summary>
	private sealed record PendingMenuEntry(
		int Kind,
		ApplicationMenu Menu,
		string Identity,
		string Text,
		string Group,
		ContextMenuTarget Targets);

	/// <summary>
	/// Handed out by GetOrCreateNamespace. Its Define sends commands to the owner under this
	/// namespace name.
	/// </summary>
	private sealed class CustomCommandNamespaceRegistration(
		NativeRegistrationHost owner,
		string name) : ICustomCommandNamespaceRegistration
	{
		public string Name { get; } = name;

		public void Define(CustomCommandDefinition command) => owner.AddCustomCommand(
			Name,
			command);
	}
}
