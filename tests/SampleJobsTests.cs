using System.Runtime.InteropServices;
using System.Security.Cryptography;
using RalmeDor.ManagedSdk;
using Xunit;
using StandIn = RalmeDor.Host.Host;

namespace RalmeDor.ManagedTests;

/// <summary>One test a job of the sample, each through the stand-in host's typed commands.</summary>
[Collection(HostCollection.Name)]
public sealed class SampleJobsTests
{
    /// <summary>
    /// Namespace prefix of the sample's types;
    /// CreateInitializesThenRunsTheUiPostAndTheBackgroundProbe appends the extension's type name to
    /// it.
    /// </summary>
    private const string Sample = "RalmeDor.ManagedPocSample.";
    /// <summary>
    /// Full path of the file the tests focus or pass; expected outputs embed it.
    /// </summary>
    private static string FocusTxt => Path.Combine(HostFixture.Left, "focus.txt");

    /// <summary>Makes the sample current with the left panel active on its start folder.</summary>
    private static void UseSample()
    {
        HostFixture.Use(null);
        HostFixture.Run("cd left " + HostFixture.Left);
        HostFixture.Run("active left");
    }

    [Fact]
    public void RegisterHandsEveryDeclarationToTheHost()
    {
        // Starting the host is enough here, because the declarations were recorded when the sample
        // registered.
        HostFixture.EnsureStarted();
        string[] ids = ["managed-poc-command", "managed-poc-advanced-workspace", "managed-poc-close-workspace",
            "managed-poc-inspect-panels", "managed-poc-copy-source-path", "managed-poc-copy-focused-item", "managed-poc-configure"];
        // Every command has no default virtual key and appears in the Tools menu.
        foreach (var id in ids)
        {
            Assert.Contains(StandIn.Commands, command => command.Id == id && command.VirtualKey == 0);
            Assert.Contains(StandIn.MenuPlacements, placement => placement.CommandId == id && placement.Menu == ApplicationMenu.Tools);
        }

        Assert.Equal("Inspect panels", StandIn.Commands.First(command => command.Id == ids[3]).DisplayName);
        Assert.Contains(StandIn.MenuEntries, entry => entry is { Kind: 4, Identity: "managed-poc-inspect-panels", Targets: ContextMenuTarget.ExplorerPanel });
        Assert.Contains(StandIn.MenuEntries, entry => entry is { Kind: 5, Identity: "managed-poc-advanced-workspace" });
        Assert.Contains(StandIn.KeyboardContexts, context => context is { Id: "managed-poc-workspace", Type: KeyboardContextType.Dialog });
        // DistinctBy keeps one binding per command, so ToDictionary cannot throw on repeated
        // entries; Single requires exactly one shortcut each.
        var bindings = StandIn.KeyboardBindings.Where(binding => binding.ContextId == "managed-poc-workspace")
            .DistinctBy(binding => binding.CommandId).ToDictionary(binding => binding.CommandId, binding => binding.Shortcuts.Single());
        Assert.Equal(new KeyboardShortcut(VirtualKeyCode.M, KeyboardModifiers.Control | KeyboardModifiers.Shift), bindings["managed-poc-advanced-workspace"]);
        Assert.Equal(new KeyboardShortcut(VirtualKeyCode.W, KeyboardModifiers.Control), bindings["managed-poc-close-workspace"]);
        Assert.Contains(StandIn.CustomCommands, command => command is
            { Namespace: "MC.ManagedPoc", Name: "Echo", ContentKind: CustomCommandContentKind.Path });
        Assert.Contains(StandIn.CustomCommandOptions, option => option is { CommandName: "Echo", Name: "TEXT", Kind: CustomCommandOptionKind.Text, Required: true });
        Assert.Contains(StandIn.CustomCommandOptions, option => option is { CommandName: "Echo", Name: "UPPER", Kind: CustomCommandOptionKind.Boolean, Required: false });
        var script = StandIn.ScriptFunctions.First(function => function.Id == "managed-poc-describe");
        Assert.Equal(("ManagedPocDescribe", ScriptFunctionDataType.Array), (script.Name, script.ReturnType));
        Assert.Equal([ScriptFunctionDataType.Number, ScriptFunctionDataType.String, ScriptFunctionDataType.Array], script.ParameterTypes);
        Assert.Contains(StandIn.FileHandlers, handler => handler is { Kind: FileHandlerKind.Viewer, Filter: "*.txt" });
        // The sample handles all three extra dispatch kinds.
        Assert.Contains(StandIn.CommandRegistrations, registration => registration is { CustomCommands: true, ScriptFunctions: true, FileHandlers: true });
        // The expected list is compared in order, so the properties must be recorded in this
        // sequence.
        Assert.Equal(
            ["managed-name-length Number None", "managed-extension String Executable", "managed-size-kib Double NotInMenu", "managed-last-write DateTime None"],
            StandIn.FileProperties.Where(property => property.Id.StartsWith("managed-")).Select(property => $"{property.Id} {property.Type} {property.Options}").Distinct());
    }

    [Fact]
    public void CreateInitializesThenRunsTheUiPostAndTheBackgroundProbe()
    {
        HostFixture.EnsureStarted();
        // Fixes dark mode to False so the initialization log line below is predictable.
        StandIn.DarkMode = false;
        // The sample is loaded from the path of its assembly, which is already loaded in the test
        // process.
        var sample = AppDomain.CurrentDomain.GetAssemblies().First(assembly => assembly.GetName().Name == "RalmeDor.ManagedPocSample").Location;
        var writer = new StringWriter();
        var previous = StandIn.Out;
        // Output is redirected to a writer for this test only; the finally block restores it even
        // if loading fails.
        StandIn.Out = writer;
        try
        {
            Assert.True(StandIn.UseApplication(sample, Sample + "HostFxrPocExtension", fresh: true));
            // Pumps the host queue in 20 ms steps, for up to 5000 ms, until the background probe
            // has logged. The UI post only runs while the host pumps.
            for (var waited = 0; waited < 5000 && !writer.ToString().Contains("startup probe"); waited += 20) StandIn.Pump(20);
        }
        finally
        {
            StandIn.Out = previous;
        }

        var output = writer.ToString();
        var data = HostFixture.Data;
        // Splits the output at Create's return, so the assertions can tell work done during Create
        // from work done after it.
        var create = output.IndexOf("Create -> 0", StringComparison.Ordinal);
        Assert.True(create > 0, output);
        // The architecture text is X64 on x64 processes and Unknown otherwise.
        Assert.Contains($"log [Information] C# POC extension instance initialized in build 1; API 1.0; architecture: {(RuntimeInformation.ProcessArchitecture == Architecture.X64 ? "X64" : "Unknown")}; dark mode: False; main thread: True.", output[..create]);
        Assert.Contains($"log [Information] C# POC package: '{Path.Combine(data, "Extensions")}'; persistent data: '{Path.Combine(data, "ExtensionData")}'; temporary data: '{Path.Combine(data, "Temp")}'.", output[..create]);
        // The posted work runs after Create returned, when the host pumps its UI queue.
        Assert.Contains("log [Information] C# POC UI dispatcher callback reached main thread: True.", output[create..]);
        Assert.Contains("log [Debug] C# POC tracked background-task service completed its startup probe.", output[create..]);
    }

    [Fact]
    public void CommandStatesFollowTheSampleRules()
    {
        UseSample();
        // Trims the output so each state line can be compared whole.
        string State(string id) => HostFixture.Run("state " + id).Trim();
        Assert.Equal("QueryCommandState managed-poc-command -> 0: enabled, unchecked, provided", State("managed-poc-command"));
        Assert.Equal("QueryCommandState managed-poc-advanced-workspace -> 0: enabled, unchecked, provided", State("managed-poc-advanced-workspace"));
        // Closing the workspace is only possible while it is open.
        Assert.Equal("QueryCommandState managed-poc-close-workspace -> 0: disabled, unchecked, provided", State("managed-poc-close-workspace"));
        Assert.Equal("QueryCommandState managed-poc-configure -> 0: enabled, unchecked, provided", State("managed-poc-configure"));
        // An unknown id still gets result 0, reported as disabled.
        Assert.Equal("QueryCommandState unknown-id -> 0: disabled, unchecked, provided", State("unknown-id"));
    }

    [Fact]
    public void ContextMenuShowsInspectPanelsForItemsAndTheBackground()
    {
        UseSample();
        // With no items the menu runs on the background, so items=0 and firstPath is (none).
        var background = HostFixture.Run("menu managed-poc-inspect-panels");
        Assert.Contains("QueryContextMenuCommandState managed-poc-inspect-panels -> 0: visible, enabled, unchecked, provided", background);
        Assert.Contains("'managed-poc-inspect-panels': background=True, items=0, copiedPaths=0, truncated=False, firstPath='(none)'.", background);
        // Two items give items=2 and copiedPaths=2, and the first path is the full path of
        // focus.txt.
        var items = HostFixture.Run("menu managed-poc-inspect-panels focus.txt sub");
        Assert.Contains($"background=False, items=2, copiedPaths=2, truncated=False, firstPath='{FocusTxt}'.", items);
        // The plain command is hidden and disabled in the item context menu.
        Assert.Contains("QueryContextMenuCommandState managed-poc-command -> 0: hidden, disabled, unchecked, provided",
            HostFixture.Run("menu managed-poc-command focus.txt"));
    }

    [Fact]
    public void TabMenuShowsTheWorkspaceCommandOnly()
    {
        UseSample();
        // The tab arguments are side and index; the log shows side Left, index 0 and the tab's
        // path, which is HostFixture.Left.
        var output = HostFixture.Run("tab managed-poc-advanced-workspace left 0");
        Assert.Contains("QueryTabContextMenuCommandState managed-poc-advanced-workspace -> 0: visible, enabled, unchecked, provided", output);
        Assert.Contains($"'managed-poc-advanced-workspace': side=Left, index=0, title='left', path='{HostFixture.Left}', active=True, locked=False.", output);
        // Inspect panels belongs to the item menu, so the tab menu hides it.
        Assert.Contains("QueryTabContextMenuCommandState managed-poc-inspect-panels -> 0: hidden, disabled, unchecked, provided",
            HostFixture.Run("tab managed-poc-inspect-panels left 0"));
    }

    [Fact]
    public void EchoReturnsTheUpperCasedTextAndTheContentPath()
    {
        UseSample();
        // Focusing focus.txt makes its path the content after the | in each result.
        HostFixture.Run("focus left focus.txt");
        // UPPER is a boolean option, so naming it alone switches it on and turns ab into AB.
        var output = HostFixture.Run("custom MC.ManagedPoc.Echo TEXT=ab UPPER");
        Assert.Contains($"custom result handled=True error=0 \"AB|{FocusTxt}\"", output);
        Assert.Contains($"custom result handled=True error=0 \"ab|{FocusTxt}\"", HostFixture.Run("custom MC.ManagedPoc.Echo TEXT=ab"));
        // Without the required TEXT the command fails with 87.
        Assert.Contains("custom result handled=False error=87 \"\"", HostFixture.Run("custom MC.ManagedPoc.Echo UPPER"));
    }

    [Fact]
    public void DescribeReturnsTheNumberPlusOneTheUpperTextAndTheItems()
    {
        UseSample();
        // 4 + 1 gives 5, ab becomes AB, and the array items follow in order, the quoted "y z" kept
        // as one string.
        Assert.Contains("script result ok=True error=None value=[5, \"AB\", \"x\", \"y z\", 3]",
            HostFixture.Run("script ManagedPocDescribe 4 ab [x,\"y z\",3]"));
        // A call without the array, or with the first two arguments swapped, fails with
        // InvalidParameter.
        Assert.Contains("script result ok=False error=InvalidParameter value=none", HostFixture.Run("script ManagedPocDescribe 4 ab"));
        Assert.Contains("script result ok=False error=InvalidParameter value=none", HostFixture.Run("script ManagedPocDescribe ab 4 [x]"));
    }

    [Fact]
    public void FileHandlerReceivesThePathsAndOptions()
    {
        UseSample();
        // Both paths are made absolute against the left folder, and the option k=v is passed
        // through.
        var output = HostFixture.Run("open viewer focus.txt sub k=v");
        Assert.Contains($"log [Information] C# POC Viewer handler received 2 path(s): {FocusTxt}, {Path.Combine(HostFixture.Left, "sub")}; options: k=v", output);
        Assert.Contains("DispatchFileHandler viewer -> 0", output);
    }

    [Fact]
    public void CloseCheckLogsTheFlagsAndNeverVetoes()
    {
        UseSample();
        // The flags given on the command line appear in the log, and the sample still allows
        // closing.
        var output = HostFixture.Run("close shutdown many");
        Assert.Contains("C# POC close check: shutdown=True, doNotAsk=False, closingMany=True.", output);
        Assert.Contains("CanClose -> 0: may close", output);
        Assert.Contains("C# POC close check: shutdown=False, doNotAsk=True, closingMany=False.", HostFixture.Run("close donotask"));
    }

    [Fact]
    public void PropertyColumnsComputeTheirValuesFromTheItem()
    {
        // Only the active panel is needed; each prop command resolves focus.txt against it.
        HostFixture.Run("active left");
        var name = HostFixture.Run("prop managed-name-length focus.txt");
        // focus.txt has 9 characters, so the raw value is 9, the display value is "9 chars", and
        // formatting 9 gives "9 characters".
        Assert.Contains("property result Number 9\nGetFileProperty managed-name-length raw -> 0", name);
        Assert.Contains("property result String \"9 chars\"\nGetFileProperty managed-name-length display -> 0", name);
        Assert.Contains("property result String \"9 characters\"\nFormatFileProperty managed-name-length 9 -> 0", name);
        var extension = HostFixture.Run("prop managed-extension focus.txt");
        Assert.Contains("property result String \".txt\"\nGetFileProperty managed-extension raw", extension);
        Assert.Contains("property result none\nGetFileProperty managed-extension display", extension);
        var size = HostFixture.Run("prop managed-size-kib focus.txt");
        // The raw size is the file length divided by 1024.0, printed round-trippable; formatting
        // is left to the host, since the provider returns none.
        Assert.Contains($"property result Double {new FileInfo(FocusTxt).Length / 1024.0:R}\nGetFileProperty managed-size-kib raw", size);
        Assert.Contains("property result none\nFormatFileProperty managed-size-kib", size);
        // The last write time is compared in round-trip ISO form.
        var written = new DateTimeOffset(File.GetLastWriteTimeUtc(FocusTxt)).ToString("O");
        Assert.Contains($"property result DateTime {written}\nGetFileProperty managed-last-write raw", HostFixture.Run("prop managed-last-write focus.txt"));
    }

    [Fact]
    public void ExtensionColumnActionOpensTheWebsiteAndOtherColumnsAreNotHandled()
    {
        HostFixture.Run("active left");
        // The extension column's action is handled and launches the sample's website.
        var output = HostFixture.Run("propexec managed-extension focus.txt");
        Assert.Contains("launch https://file-manager.example/", output);
        Assert.Contains($"ExecuteFileProperty managed-extension {FocusTxt} -> 0: handled", output);
        // Other columns are not handled and launch nothing.
        output = HostFixture.Run("propexec managed-name-length focus.txt");
        Assert.DoesNotContain("launch", output);
        Assert.Contains("-> 0: not handled", output);
    }

    [Fact]
    public void FlushReachesTheProvider()
    {
        HostFixture.Run("active left");
        // The flush request reaches the provider with the full path and returns 0.
        Assert.Equal($"FlushFilePropertyCache {FocusTxt} -> 0", HostFixture.Run("flush focus.txt").Trim());
    }

    [Fact]
    public void ThumbnailIsTheCappedCheckerboardAndOtherFilesAreDeclined()
    {
        HostFixture.Run("active left");
        // A request of 200x100 is capped at 64x48: 64 pixels times 4 bytes gives a stride of 256,
        // and 256 times 48 rows gives 12288 bytes.
        Assert.Contains($"64x48, stride 256, 12288 bytes, sha256 {Checkerboard(64, 48)}", HostFixture.Run("thumb a.mcthumb 200 100"));
        // Never enlarged past the request.
        Assert.Contains($"20x10, stride 80, 800 bytes, sha256 {Checkerboard(20, 10)}", HostFixture.Run("thumb a.mcthumb 20 10"));
        // Only .mcthumb files get a thumbnail; focus.txt is declined.
        Assert.Contains("GetThumbnail " + FocusTxt + " 64x48 -> 0: no thumbnail", HostFixture.Run("thumb focus.txt 64 48"));
    }

    /// <summary>BGRA rows of 8-pixel squares: 3C BE E6 FF, alternating with DC 6E 46 FF.</summary>
    private static string Checkerboard(int width, int height)
    {
        // (x / 8 + y / 8) % 2 selects the colour. For example, pixel (9, 0) gives 1 + 0 = 1, so it
        // takes the second colour.
        var pixels = new List<byte>();
        for (var y = 0; y < height; y++)
        for (var x = 0; x < width; x++)
            pixels.AddRange((x / 8 + y / 8) % 2 == 0 ? [0x3C, 0xBE, 0xE6, 0xFF] : new byte[] { 0xDC, 0x6E, 0x46, 0xFF });
        // Lower-case hex of the SHA-256, matching the hash the host prints.
        return Convert.ToHexStringLower(SHA256.HashData(pixels.ToArray()));
    }
}
