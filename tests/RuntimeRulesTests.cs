using RalmeDor.ManagedRuntime;
using RalmeDor.ManagedSdk;
using Xunit;
using StandIn = RalmeDor.Host.Host;

namespace RalmeDor.ManagedTests;

/// <summary>The runtime's rules and error paths, through the host or NativeExports directly.</summary>
[Collection(HostCollection.Name)]
public sealed unsafe class RuntimeRulesTests
{
    /// <summary>
    /// Passed as the second argument of every export call in this class; UseSample also uses it as
    /// the key into StandIn.InstanceHandles.
    /// </summary>
    private const nint Call = 1;
    /// <summary>
    /// Path of this test assembly, so Load can point LoadExtension at the extension classes
    /// declared in this file.
    /// </summary>
    private static string Own => typeof(RuntimeRulesTests).Assembly.Location;

    [Fact]
    public void InitializeChecksTheTableBeforeKeepingTheFirstOne()
    {
        // Starting the host first means the runtime has already been initialized once, so the
        // calls below with a complete table are repeats, not a first initialization.
        HostFixture.EnsureStarted();
        // The host's ABI version (the runtime supports exactly this one).
        var table = new NativeHostServices { Size = (uint)sizeof(NativeHostServices), AbiVersion = 24 };
        // The four Install calls fill the table's callbacks group by group; each check below
        // starts from a copy of this full table and breaks one thing.
        StandIn.InstallCore(&table);
        StandIn.InstallRegistration(&table);
        StandIn.InstallPanels(&table);
        StandIn.InstallStorage(&table);
        delegate* unmanaged[Stdcall]<NativeHostServices*, nint, int> initialize = &NativeExports.Initialize;
        var copy = table;
        // A table claiming 8 bytes fewer than the struct is refused with 1, the same code as a
        // wrong ABI version and a null pointer.
        copy.Size -= 8;
        Assert.Equal(1, initialize(&copy, Call));
        copy = table;
        copy.AbiVersion = 23;
        Assert.Equal(1, initialize(&copy, Call));
        Assert.Equal(1, initialize(null, Call));
        copy = table;
        // A missing required callback gives 2, a code distinct from the size, version and null
        // refusals of 1.
        copy.Log = null;
        Assert.Equal(2, initialize(&copy, Call));
        copy = table;
        copy.GetFileOperationEvent = null;
        Assert.Equal(2, initialize(&copy, Call));
        // A repeat with a full table (also a larger one) is a quiet no-op.
        var larger = (NativeHostServices*)System.Runtime.InteropServices.NativeMemory.AllocZeroed((nuint)sizeof(NativeHostServices) + 64);
        *larger = table;
        // The allocation is 64 bytes larger than the struct, so the larger claimed Size still
        // describes memory that really exists.
        larger->Size += 64;
        var results = new int[2];
        var size = table.Size;
        // Both repeat calls run inside Capture so the test can also prove they printed nothing.
        var output = HostFixture.Capture(() =>
        {
            results[0] = initialize(larger, Call);
            // The second call uses the exact struct size on the same memory, so both the larger
            // and the exact table are shown to be no-ops.
            larger->Size = size;
            results[1] = initialize(larger, Call);
        });
        // Freed only after both calls have returned.
        System.Runtime.InteropServices.NativeMemory.Free(larger);
        Assert.Equal([0, 0], results);
        Assert.Equal("", output);
    }

    [Fact]
    public void LoadExtensionRefusesMissingFilesAndTypesOfTheWrongKind()
    {
        var output = HostFixture.Capture(() =>
        {
            // Load seeds the handle with 99, so (2, 0) shows that a refused load also writes 0 to
            // it. Kind 1 asks for an application extension and kind 2 for a file-property
            // provider, as the log messages asserted below show; kind 9 is unsupported.
            Assert.Equal((2, 0ul), Load("/no/such/Extension.dll", "X.Y", 1));
            Assert.Equal((2, 0ul), Load(Own, typeof(OwnExtension).FullName!, 2));
            Assert.Equal((2, 0ul), Load(Own, typeof(FlakyProperties).FullName!, 1));
            Assert.Equal((2, 0ul), Load(Own, typeof(OwnExtension).FullName!, 9));
            Assert.Equal((2, 0ul), Load(Own, "No.Such.Type", 1));
        });
        // Each refusal logs its own reason, and no case gets as far as the loaded message.
        Assert.Contains("FileNotFoundException: Managed extension assembly was not found.", output);
        Assert.Contains($"{typeof(OwnExtension).FullName} does not implement IFilePropertyProviderExtension.", output);
        Assert.Contains($"{typeof(FlakyProperties).FullName} does not implement IApplicationExtension.", output);
        Assert.Contains("The native extension kind is unsupported.", output);
        Assert.Contains("TypeLoadException", output);
        Assert.DoesNotContain("Managed extension loaded", output);
    }

    [Fact]
    public void RegistrationRefusesBadDefinitionsOneByOne()
    {
        // Loads RefusingRegistration with fresh: true and returns the captured output, which holds
        // one case line per attempted definition.
        var output = HostFixture.Use(typeof(RefusingRegistration), fresh: true);
        // Each refusal is caught inside the extension, so every case runs. The limits it shows
        // are: ids up to 128 characters, 16 shortcuts and 64 options; script names must not start
        // with a digit; a namespace may not contain an empty segment.
        foreach (var line in new[]
                 {
                     "id-128: accepted", "id-129: ArgumentException", "id-blank: ArgumentException", "id-nul: ArgumentException",
                     "duplicate: InvalidOperationException", "name-blank: ArgumentException", "namespace-a..b: ArgumentException",
                     "namespace-.a: ArgumentException", "namespace-a.b: accepted", "script-1x: ArgumentException",
                     "script-_x1: accepted", "script-same-name: InvalidOperationException", "shortcuts-16: accepted", "shortcuts-17: ArgumentException",
                     "options-64: accepted", "options-65: ArgumentException",
                 })
        {
            Assert.Contains("log [Information] case " + line, output);
        }

        // Only what was accepted reaches the host.
        Assert.Contains($"define command {new string('a', 128)} \"Long\"", output);
        // Neither the refused 129-character id of b's nor any refused own-refusing id became a
        // host command.
        Assert.DoesNotContain(StandIn.Commands, command => command.Id.StartsWith("own-refusing") || command.Id.StartsWith("bbb"));
        // own-s2 with name _x1 was accepted, own-s1 (name 1x) was refused, and own-s3 lost because
        // _x1 was already taken.
        Assert.Contains("script own-s2 _x1", output);
        Assert.DoesNotContain("own-s3", output);
        Assert.DoesNotContain("own-s1", output);
        // The accepted binding on the 128-character id carries all 16 shortcuts.
        Assert.Equal(16, StandIn.KeyboardBindings.Last(binding => binding.CommandId == new string('a', 128)).Shortcuts.Count);
        // All 64 options reached the host under namespace a.b, while none of Many65's did.
        Assert.Equal(64, StandIn.CustomCommandOptions.Count(option => option is { Namespace: "a.b", CommandName: "Many64" }));
        Assert.DoesNotContain(StandIn.CustomCommandOptions, option => option.CommandName == "Many65");
        // Register as a whole still returns 0, because the extension caught every refusal itself.
        Assert.Contains("Register -> 0", output);
    }

    [Fact]
    public void RegistrationThatThrowsFailsBeforeTheHostHearsAnything()
    {
        var output = HostFixture.Use(typeof(ThrowingRegistration), fresh: true);
        // The second Define throws and the exception escapes Register, so Register returns 1.
        Assert.Contains("Managed extension Register failed: System.InvalidOperationException: Command 'own-throwing' is defined more than once.", output);
        Assert.Contains("Register -> 1", output);
        // No command block begins at all, so the first, valid own-throwing definition was not
        // passed to the host either.
        Assert.DoesNotContain("begin commands", output);
        Assert.DoesNotContain(StandIn.Commands, command => command.Id == "own-throwing");
    }

    [Fact]
    public void ProviderIsDisabledAfterThreeConsecutiveFailures()
    {
        // Register, create and destroy are the provider lifecycle exports; the instance comes back
        // from create through a pointer.
        delegate* unmanaged[Stdcall]<ulong, nint, int> register = &NativeExports.RegisterFileProperties;
        delegate* unmanaged[Stdcall]<ulong, nint, ulong*, int> create = &NativeExports.CreateFilePropertyProvider;
        delegate* unmanaged[Stdcall]<ulong, nint, int> destroy = &NativeExports.DestroyFilePropertyProvider;
        var results = new List<string>();
        var output = HostFixture.Capture(() =>
        {
            // Kind 2 loads FlakyProperties as a file-property provider.
            var (loaded, extension) = Load(Own, typeof(FlakyProperties).FullName!, 2);
            ulong instance;
            // Loading, registering and creating must all return 0 before the instance handle is
            // usable.
            Assert.Equal((0, 0, 0), (loaded, register(extension, Call), create(extension, Call, &instance)));
            // Two failures, a success (the count starts again), then three failures in a row.
            foreach (var name in new[] { "bad1", "bad2", "good", "bad3", "bad4", "bad5", "good", "good" })
                results.Add(OpenItem(instance, Path.Combine(HostFixture.Left, name)));
            // After the provider is disabled, GetValue still returns 0 but never calls the
            // provider.
            results.Add("value " + GetValue(instance, Path.Combine(HostFixture.Left, "good")));
            Assert.Equal(0, destroy(instance, Call));
        });
        // Each entry is "result opened". bad1 and bad2 fail with "2 0", and good opens with "0 1",
        // which resets the count. bad3, bad4 and bad5 make three failures in a row, which disables
        // Open. After that both good calls return "0 0" without calling the provider.
        Assert.Equal(["2 0", "2 0", "0 1", "2 0", "2 0", "2 0", "0 0", "0 0", "value 0"], results);
        // Six calls reached Open: bad1, bad2, good, bad3, bad4, bad5. The two later good calls
        // were answered by the runtime alone.
        Assert.Equal(6, output.Split('\n').Count(line => line.StartsWith("log [Information] flaky open")));
        Assert.Contains("Managed file-property Open provider was disabled after 3 consecutive failures.", output);
        Assert.DoesNotContain("flaky value", output);
        Assert.Contains("property result none", output);
    }

    [Fact]
    public void ContextMenuPathBlocksMustBeCanonical()
    {
        var sample = UseSample();
        // The path block must be NUL-terminated paths matching the count. Here "a\0b" lacks the
        // final terminator, the next call has an empty second path, and the third holds one path
        // against a count of 2.
        var (result, state, ran) = ContextMenu(sample, "a\0b", 2, 2, 2);
        // A broken block fails the query to the default state and never reaches the extension.
        Assert.Equal((2, 3u, "3 not run"), (result, state, ran));
        Assert.Equal((2, 3u, "3 not run"), ContextMenu(sample, "a\0\0", 1, 1, 2));
        Assert.Equal((2, 3u, "3 not run"), ContextMenu(sample, "a\0", 2, 2, 2));
        // emptyPointer supplies "x" as both the characters and their count, so zero declared paths
        // arrive with a one-character block.
        Assert.Equal((2, 3u, "3 not run"), ContextMenu(sample, "", 0, 0, 1, emptyPointer: "x"));
        // Fewer items than paths, or unknown flags, are refused outright.
        Assert.Equal((1, 3u, "1 not run"), ContextMenu(sample, "a\0b\0", 2, 1, 2));
        // Flag bit 0x10 is unknown here, so the call is refused with 1 while flags 2 and 8 are
        // accepted.
        Assert.Equal((1, 3u, "1 not run"), ContextMenu(sample, "a\0", 1, 1, 0x12));
        // A truncated list passes its flag and total through.
        Assert.Equal((0, 0x80000003u, "3 items=300, copiedPaths=1, truncated=True, firstPath='x'."),
            ContextMenu(sample, "x\0", 1, 300, 8 | 2));
        // The failed queries did not disable the provider for the command.
        var again = ContextMenu(sample, "x\0", 1, 1, 2);
        // The same state as the truncated query, 0x80000003, comes back, so the provider still
        // answers for this command.
        Assert.Equal((0, 0x80000003u), (again.Result, again.State));
    }

    [Fact]
    public void FileHandlerPayloadsMustBeCanonicalPairs()
    {
        var sample = UseSample();
        // "a\0b" lacks its terminator, and the next call gives one option as a lone "k\0" rather
        // than a key and value pair; both give 3 without running the handler.
        Assert.Equal("3 not run", Dispatch(sample, "a\0b", 2, "", 0));
        Assert.Equal("3 not run", Dispatch(sample, "a\0", 1, "k\0", 1));
        // Zero paths, or an unknown flag, are refused with 1.
        Assert.Equal("1 not run", Dispatch(sample, "", 0, "", 0));
        Assert.Equal("1 not run", Dispatch(sample, "a\0", 1, "", 0, flags: 1));
        // Keys compare case-insensitively and a later value wins.
        Assert.Equal("0 received 1 path(s): a; options: K=2", Dispatch(sample, "a\0", 1, "K\01\0k\02\0", 2));
    }

    [Fact]
    public void ScriptArraysMustTakeTheElementPoolInOrderWithoutGaps()
    {
        var sample = UseSample();
        // The valid call: 4 + 1 gives 5, "ab" comes back upper-cased, and the one array element
        // reads "x" at offset 2 of "abx".
        Assert.Equal("0 ok=True error=None value=[5, \"AB\", \"x\"]", Script(sample, first: 0, pool: 1));
        // An array starting at element 1 leaves element 0 of the pool unused, which counts as a
        // gap.
        Assert.Equal("3 ok=False error=InvalidData value=none", Script(sample, first: 1, pool: 2));
        // A pool of 2 with an array of one element leaves element 1 unclaimed.
        Assert.Equal("3 ok=False error=InvalidData value=none", Script(sample, first: 0, pool: 2));
        // A number parameter that also carries a text length is invalid data.
        Assert.Equal("3 ok=False error=InvalidData value=none", Script(sample, first: 0, pool: 1, numberText: 1));
        // A text length of 9 runs past the 3 characters supplied.
        Assert.Equal("3 ok=False error=InvalidData value=none", Script(sample, first: 0, pool: 1, textLength: 9));
    }

    [Fact]
    public void LongTextsAreReadAgainWithTheSizeTheHostReports()
    {
        // Makes ServiceProbe the current extension; its probe-long-texts command does the reads
        // and logs the comparisons.
        HostFixture.Use(typeof(ServiceProbe));
        Assert.Contains("log [Information] long texts 2800: get=True translate=True translate-default=True clipboard=True",
            HostFixture.Run("run probe-long-texts"));
    }

    [Fact]
    public void SettingsDocumentNamesAreCheckedBeforeTheHostIsAsked()
    {
        // Runs the settings probe, which tries each name with a save followed by a load.
        HostFixture.Use(typeof(ServiceProbe));
        var output = HostFixture.Run("run probe-settings-names");
        Assert.Contains("log [Information] settings a.json=1 0-x_y.z=1 n128=1 n129=refused .hidden=refused a/b=refused " +
                        "a\\b=refused empty=refused é=refused -x=refused", output);
        // Only a.json, 0-x_y.z and the 128-character name produce host writes, so refused names
        // never reach the host.
        Assert.Equal(3, output.Split('\n').Count(line => line.StartsWith("settings write")));
    }

    /// <summary>
    /// Returns the export's result and the handle it wrote. The handle starts at 99, so any change
    /// to it is visible.
    /// </summary>
    private static (int Result, ulong Handle) Load(string assembly, string type, uint kind)
    {
        // Path and type name are passed as UTF-16 pointers with their character counts.
        delegate* unmanaged[Stdcall]<nint, char*, int, char*, int, uint, ulong*, int> load = &NativeExports.LoadExtension;
        ulong handle = 99;
        fixed (char* path = assembly)
        fixed (char* name = type)
        {
            return (load(Call, path, assembly.Length, name, type.Length, kind, &handle), handle);
        }
    }

    /// <summary>
    /// Makes the sample extension current and returns the instance handle the host stores under
    /// Call.
    /// </summary>
    private static ulong UseSample()
    {
        HostFixture.Use(null);
        return StandIn.InstanceHandles[Call];
    }

    /// <summary>
    /// Returns "result opened" for one Open call on the given provider instance.
    /// </summary>
    private static string OpenItem(ulong instance, string path)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFilePropertyOpenInvocation*, int*, int> open = &NativeExports.OpenFilePropertyProvider;
        var characters = new List<char>();
        // StandIn.Item builds the item struct and appends its text to characters. The pointer to
        // that text is set only after the array is pinned.
        var invocation = new NativeFilePropertyOpenInvocation { Size = (uint)sizeof(NativeFilePropertyOpenInvocation), Item = StandIn.Item(path, characters) };
        var text = characters.ToArray();
        int opened;
        fixed (char* itemText = text)
        {
            invocation.ItemCharacters = itemText;
            invocation.ItemCharacterCount = (uint)text.Length;
            return $"{open(instance, Call, &invocation, &opened)} {opened}";
        }
    }

    /// <summary>
    /// Asks the provider for the number value of own-flaky on the item and returns the export's
    /// result. Property id and expected type match what FlakyProperties registers.
    /// </summary>
    private static int GetValue(ulong instance, string path)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeFilePropertyInvocation*, int> get = &NativeExports.GetFileProperty;
        var characters = new List<char>();
        var item = StandIn.Item(path, characters);
        var text = characters.ToArray();
        const string id = "own-flaky";
        fixed (char* itemText = text)
        fixed (char* idText = id)
        {
            var invocation = new NativeFilePropertyInvocation
            {
                Size = (uint)sizeof(NativeFilePropertyInvocation), RequestKind = 1, ExpectedType = (uint)FilePropertyDataType.Number,
                PropertyId = idText, PropertyIdLength = id.Length, Item = item, ItemCharacters = itemText, ItemCharacterCount = (uint)text.Length,
            };
            return get(instance, Call, 7001, &invocation);
        }
    }

    /// <summary>Queries inspect-panels' state, then executes it; the execution reports the sample's log line (or "not run").</summary>
    private static (int Result, uint State, string Ran) ContextMenu(ulong sample, string block, uint count, uint total, uint flags,
        string? emptyPointer = null)
    {
        // The state query and the execution use the same invocation, so a block the runtime
        // refuses is refused by both.
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeContextMenuInvocation*, uint*, int> query = &NativeExports.QueryContextMenuCommandState;
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, NativeContextMenuInvocation*, int> execute = &NativeExports.ExecuteContextMenuCommand;
        const string id = "managed-poc-inspect-panels";
        // emptyPointer, when given, replaces the block as the characters passed.
        var characters = emptyPointer ?? block;
        int result = 0, executed = 0;
        // Stack memory needs no pinning, so its pointer can be passed inside the capture callback
        // and read afterwards.
        var state = stackalloc uint[1];
        var output = HostFixture.Capture(() =>
        {
            fixed (char* idText = id)
            fixed (char* paths = characters)
            {
                var invocation = new NativeContextMenuInvocation
                {
                    Size = (uint)sizeof(NativeContextMenuInvocation), Flags = flags, TotalItemCount = total, PathCount = count,
                    Paths = paths, PathCharacterCount = (uint)(emptyPointer?.Length ?? block.Length),
                };
                result = query(sample, Call, idText, id.Length, &invocation, state);
                executed = execute(sample, Call, idText, id.Length, &invocation);
            }
        });
        // Keeps only the text from items= onward of the sample's log line, so assertions do not
        // depend on its prefix.
        var line = output.Split('\n').FirstOrDefault(text => text.Contains("Managed Explorer context command"));
        return (result, *state, $"{executed} " + (line is null ? "not run" : line[(line.IndexOf("items=", StringComparison.Ordinal))..]));
    }

    /// <summary>
    /// Dispatches a Kind 1 file-handler invocation and returns the result with the handler's log
    /// text from received onward, or "not run".
    /// </summary>
    private static string Dispatch(ulong sample, string paths, uint pathCount, string options, uint optionCount, uint flags = 0)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeFileHandlerInvocation*, int> dispatch = &NativeExports.DispatchFileHandler;
        var result = 0;
        var output = HostFixture.Capture(() =>
        {
            fixed (char* pathText = paths)
            fixed (char* optionText = options)
            {
                // Paths and options are NUL-separated blocks; options alternate key and value, so
                // optionCount counts pairs.
                var invocation = new NativeFileHandlerInvocation
                {
                    Size = (uint)sizeof(NativeFileHandlerInvocation), Kind = 1, Flags = flags, PathCount = pathCount, Paths = pathText,
                    PathCharacterCount = (uint)paths.Length, OptionCount = optionCount, Options = optionText, OptionCharacterCount = (uint)options.Length,
                };
                result = dispatch(sample, Call, &invocation);
            }
        });
        var line = output.Split('\n').FirstOrDefault(text => text.Contains("handler received"));
        return $"{result} " + (line is null ? "not run" : line[(line.IndexOf("received", StringComparison.Ordinal))..]);
    }

    /// <summary>ManagedPocDescribe(4, "ab", [x]) with the array's range, the pool's size and optional bad fields.</summary>
    private static string Script(ulong sample, uint first, uint pool, uint numberText = 0, uint textLength = 2)
    {
        // The three parameters all point into "abx". The number comes first, then text at offset 0
        // (normally "ab"), then an array of one element taken from the pool.
        delegate* unmanaged[Stdcall]<ulong, nint, nint, NativeScriptFunctionInvocation*, int> execute = &NativeExports.ExecuteScriptFunction;
        const string id = "managed-poc-describe", name = "ManagedPocDescribe", characters = "abx";
        var size = (uint)sizeof(NativeScriptValue);
        var parameters = new[]
        {
            new NativeScriptValue { Size = size, Type = 2, Number = 4, TextLength = numberText },
            new NativeScriptValue { Size = size, Type = 1, TextOffset = 0, TextLength = textLength },
            new NativeScriptValue { Size = size, Type = 4, FirstArrayElement = first, ArrayElementCount = 1 },
        };
        // The pool holds copies of a text element reading "x" at offset 2. With an array of one
        // element, any pool larger than 1 leaves an unused element.
        var elements = Enumerable.Repeat(new NativeScriptValue { Size = size, Type = 1, TextOffset = 2, TextLength = 1 }, (int)pool).ToArray();
        var result = 0;
        var output = HostFixture.Capture(() =>
        {
            fixed (char* idText = id)
            fixed (char* nameText = name)
            fixed (char* text = characters)
            fixed (NativeScriptValue* parameterList = parameters)
            fixed (NativeScriptValue* elementList = elements)
            {
                var invocation = new NativeScriptFunctionInvocation
                {
                    Size = (uint)sizeof(NativeScriptFunctionInvocation), ParameterCount = 3, FunctionId = idText, FunctionIdLength = id.Length,
                    FunctionName = nameText, FunctionNameLength = name.Length, Parameters = parameterList, ArrayElements = elementList,
                    ArrayElementCount = pool, Characters = text, CharacterCount = (uint)characters.Length, ReturnType = 4,
                };
                // Exactly one script result line is expected in the output; Single throws
                // otherwise.
                result = execute(sample, Call, 7002, &invocation);
            }
        });
        var line = output.Split('\n').Single(text => text.StartsWith("script result"));
        return $"{result} {line["script result ".Length..]}";
    }
}

/// <summary>Tries bad definitions one by one and logs each outcome; what it accepts must reach the host.</summary>
public sealed class RefusingRegistration : IApplicationExtension
{
    public void Register(IExtensionRegistration registration)
    {
        // Catches any exception and logs its type name, so one refused definition never stops the
        // cases after it.
        void Try(string name, Action define)
        {
            string outcome;
            try
            {
                define();
                outcome = "accepted";
            }
            catch (Exception exception)
            {
                outcome = exception.GetType().Name;
            }

            registration.Log(ExtensionLogLevel.Information, $"case {name}: {outcome}");
        }

        var commands = registration.Commands;
        var longId = new string('a', 128);
        Try("id-128", () => commands.Define(new CommandDefinition(longId, "Long", "")));
        Try("id-129", () => commands.Define(new CommandDefinition(new string('b', 129), "Long", "")));
        Try("id-blank", () => commands.Define(new CommandDefinition(" ", "Blank", "")));
        Try("id-nul", () => commands.Define(new CommandDefinition("own-refusing\0", "Nul", "")));
        // Reuses the 128-character id that was accepted just before, so it fails as a duplicate.
        Try("duplicate", () => commands.Define(new CommandDefinition(longId, "Again", "")));
        Try("name-blank", () => commands.Define(new CommandDefinition("own-refusing-noname", " ", "")));
        Try("namespace-a..b", () => registration.CustomCommands.GetOrCreateNamespace("a..b"));
        Try("namespace-.a", () => registration.CustomCommands.GetOrCreateNamespace(".a"));
        Try("namespace-a.b", () => registration.CustomCommands.GetOrCreateNamespace("a.b"));
        Try("script-1x", () => registration.ScriptFunctions.Define(new ScriptFunctionDefinition("own-s1", "1x", ScriptFunctionDataType.Number)));
        Try("script-_x1", () => registration.ScriptFunctions.Define(new ScriptFunctionDefinition("own-s2", "_x1", ScriptFunctionDataType.Number)));
        Try("script-same-name", () => registration.ScriptFunctions.Define(new ScriptFunctionDefinition("own-s3", "_x1", ScriptFunctionDataType.Number)));
        // Builds count Control shortcuts on consecutive virtual keys starting at 0x41.
        KeyboardShortcut[] Keys(int count) => Enumerable.Range(0, count).Select(index => new KeyboardShortcut(0x41 + index, KeyboardModifiers.Control)).ToArray();
        // The 17-shortcut case uses its own id, so its refusal leaves longId free for the accepted
        // 16-shortcut binding.
        Try("shortcuts-17", () => registration.Keyboard.DefineGlobal(new GlobalKeyboardBindingDefinition("own-keys", "Own", Keys(17))));
        Try("shortcuts-16", () => registration.Keyboard.DefineGlobal(new GlobalKeyboardBindingDefinition(longId, "Own", Keys(16))));
        CustomCommandOptionDefinition[] Options(int count) =>
            Enumerable.Range(0, count).Select(index => new CustomCommandOptionDefinition($"O{index}", CustomCommandOptionKind.Text, "")).ToArray();
        // The namespace a.b was accepted earlier; the options cases define their commands inside
        // it.
        var space = registration.CustomCommands.GetOrCreateNamespace("a.b");
        // 65 options are tried first and refused, so Many64 is the only command that reaches the
        // host.
        Try("options-65", () => space.Define(new CustomCommandDefinition("Many65", "", Options: Options(65))));
        Try("options-64", () => space.Define(new CustomCommandDefinition("Many64", "", Options: Options(64))));
    }

    public bool Initialize(IExtensionContext context) => true;
    public bool ExecuteCommand(string commandId, IExtensionContext context) => false;
    public void Shutdown()
    {
    }
}

/// <summary>Defines a command twice without catching the refusal.</summary>
public sealed class ThrowingRegistration : IApplicationExtension
{
    /// <summary>
    /// The second Define throws InvalidOperationException, and nothing here catches it, so Register
    /// itself fails.
    /// </summary>
    public void Register(IExtensionRegistration registration)
    {
        registration.Commands.Define(new CommandDefinition("own-throwing", "Once", ""));
        registration.Commands.Define(new CommandDefinition("own-throwing", "Twice", ""));
    }

    public bool Initialize(IExtensionContext context) => true;
    public bool ExecuteCommand(string commandId, IExtensionContext context) => false;
    public void Shutdown()
    {
    }
}

/// <summary>A provider whose Open fails for items named bad*; it logs every call that reaches it.</summary>
public sealed class FlakyProperties : IFilePropertyProviderExtension
{
    /// <summary>
    /// Defines own-flaky as a Number property, matching the id and expected type GetValue asks for.
    /// </summary>
    public void Register(IFilePropertyRegistration registration) =>
        registration.Define(new FilePropertyDefinition("own-flaky", "Flaky", "Own", FilePropertyDataType.Number));

    public bool Initialize(IFilePropertyProviderContext context) => true;

    public bool Open(FilePropertyItem item, IFilePropertyProviderContext context)
    {
        // Logs before it can throw, so the captured output counts every call that reached Open.
        context.Log(ExtensionLogLevel.Information, $"flaky open {item.Name}");
        return item.Name.StartsWith("bad") ? throw new IOException("flaky") : true;
    }

    public FilePropertyValue? GetValue(FilePropertyRequest request, IFilePropertyProviderContext context)
    {
        // Logs on every call, so the test can prove through the missing log line that GetValue was
        // never reached.
        context.Log(ExtensionLogLevel.Information, "flaky value");
        return FilePropertyValue.FromNumber(1);
    }

    public string? GetDisplayValue(FilePropertyRequest request, IFilePropertyProviderContext context) => null;
    public string? FormatDisplayValue(string propertyId, FilePropertyValue value, IFilePropertyProviderContext context) => null;
    public FilePropertyExecuteResult Execute(FilePropertyExecuteRequest request, IFilePropertyExecutionContext context) =>
        FilePropertyExecuteResult.NotHandled;
    public void Dispose()
    {
    }
}

/// <summary>Calls host services with inputs that hit the runtime's retry and name rules, and logs the outcome.</summary>
public sealed class ServiceProbe : IApplicationExtension
{
    public void Register(IExtensionRegistration registration)
    {
        registration.Commands.Define(new CommandDefinition("probe-long-texts", "Long texts", ""));
        registration.Commands.Define(new CommandDefinition("probe-settings-names", "Settings names", ""));
    }

    public bool Initialize(IExtensionContext context) => true;

    /// <summary>
    /// probe-long-texts checks long texts; any other command id runs the settings-name probe.
    /// </summary>
    public bool ExecuteCommand(string commandId, IExtensionContext context)
    {
        if (commandId == "probe-long-texts")
        {
            // 2800 characters, past the runtime's first 1024-character buffer.
            var text = string.Concat(Enumerable.Range(0, 700).Select(index => index.ToString("D4")));
            // The text is stored under language 7 and under -1. The test expects Translate without
            // a language to return the text stored under -1.
            var language = context.Localization;
            language.PutText(7, 2001, text);
            language.PutText(-1, 2002, text);
            var get = language.GetText(7, 2001) == text;
            var translate = language.Translate("2001", 7) == text;
            var translateDefault = language.Translate("2002") == text;
            // The clipboard round trip uses 5600 characters, twice the length of the stored texts.
            context.Clipboard.SetText(text + text);
            var clipboard = context.Clipboard.GetText() == text + text;
            context.Log(ExtensionLogLevel.Information,
                $"long texts {text.Length}: get={get} translate={translate} translate-default={translateDefault} clipboard={clipboard}");
            return true;
        }

        var outcomes = new[] { "a.json", "0-x_y.z", new string('n', 128), new string('n', 129), ".hidden", "a/b", "a\\b", "", "é", "-x" }
            .Select(name =>
            {
                string outcome;
                try
                {
                    // A refused name throws ArgumentException before anything is written, so it is
                    // logged as refused.
                    context.Settings.Save(name, 1);
                    outcome = context.Settings.Load(name, 0).ToString();
                }
                catch (ArgumentException)
                {
                    outcome = "refused";
                }

                // Keeps the log line short: a 128-character name prints as n128, and an empty name
                // prints as empty.
                var shown = name.Length > 100 ? $"n{name.Length}" : name.Length == 0 ? "empty" : name;
                return $"{shown}={outcome}";
            });
        context.Log(ExtensionLogLevel.Information, "settings " + string.Join(" ", outcomes));
        return true;
    }

    public void Shutdown()
    {
    }
}
