using System.Globalization;
using RalmeDor.ManagedSdk;
using StandIn = RalmeDor.Host.Host;
using Xunit;

namespace RalmeDor.ManagedTests;

/// <summary>
/// Each context service, called by the own extension from a command that logs what it returned,
/// checked against values computed from the real folders and files.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class ContextServicesTests
{
    /// <summary>
    /// The panel folders that every expected path below is built from.
    /// </summary>
    private static readonly string Left = HostFixture.Left, Right = HostFixture.Right;

    [Fact]
    public void PanelsReportPathFocusSnapshotAndTabs()
    {
        OwnHost.Reset();
        HostFixture.Run("focus left focus.txt");
        HostFixture.Run("select left sub a.mcthumb");
        // The relative path is resolved against the right panel's folder, which gives the left
        // folder's sub folder as the new, active tab of the right panel.
        HostFixture.Run("newtab right ../left/sub");
        HostFixture.Run("active right");
        // Seen from the right panel: the source is its second tab, which has no focus.
        Assert.Contains($"path {Left}/sub focus  name  target {Left}", HostFixture.Run("run svc-panels"));
        HostFixture.Run("active left");
        var output = HostFixture.Run("run svc-panels");
        // From the left panel the target is the other panel's active tab, the sub folder opened by
        // newtab above.
        Assert.Contains($"path {Left} focus {Left}/focus.txt name focus.txt target {Left}/sub", output);
        // The snapshot length is read from disk rather than written as a constant. The flag after
        // each selected name marks a directory: sub shows True, as svc-files also reports "sub dir
        // True".
        Assert.Contains($"snapshot Left active True {Left} focused focus.txt {new FileInfo(Path.Combine(Left, "focus.txt")).Length} " +
            "selected [a.mcthumb:False|sub:True] of 2", output);
        // The quoted tab title is the last segment of the left folder, the same name that the
        // newtab path above walks through.
        Assert.Contains($"tab Left 0 \"left\" {Left} active True locked False", output);
    }

    [Fact]
    public void PanelActionsNavigateFocusSelectAndManageTabs()
    {
        OwnHost.Reset();
        var output = HostFixture.Run("run svc-panel-actions");
        Assert.Contains($"show path right {Left} focus sub", output);
        Assert.Contains($"select left focus.txt sub", output);
        Assert.Contains("log [Information] after invert a.mcthumb|sub", output);
        Assert.Contains($"close tab left 1 {Left}", output);
        Assert.Contains($"now source {Left} focus sub tabs 1", output);
        Assert.Contains("navigate missing: InvalidOperationException", output);
        // After the command, the actions' end state is checked directly on the host's panels, not
        // only in the log.
        var (left, right) = (StandIn.Panels[0], StandIn.Panels[1]);
        Assert.Equal([Path.Combine(Left, "sub")], left.Tabs);
        // Focus and selection belonged to the closed tab's folder.
        Assert.Contains("focus left a.mcthumb", output);
        Assert.True(left.Focus is null && left.Selection.Count == 0);
        // Panel index 1 is the right panel, so the actions leave the right panel active, showing
        // the left folder with sub focused.
        Assert.Equal(1, StandIn.ActivePanel);
        Assert.Equal((Left, "sub"), (right.Path, right.Focus));
    }

    [Fact]
    public void SettingsConfigAndSessionRoundTrip()
    {
        OwnHost.Reset();
        var settings = HostFixture.Run("run svc-settings");
        Assert.Contains("loaded own 3 a,b", settings);
        Assert.Contains("deleted True then False; load missing default", settings);
        // A deleted document leaves no file under the data folder's settings subfolder.
        Assert.False(File.Exists(Path.Combine(HostFixture.Data, "settings", "own-doc")));

        var config = HostFixture.Run("run svc-config");
        Assert.Contains("colour blue changed True", config);
        // 5000000000 is above the Int32 maximum of 2147483647, so this line checks that 64-bit
        // values survive, as does the saved XML below.
        Assert.Contains("size -42 big 5000000000 missing fallback unsigned 7", config);
        Assert.Contains("after save changed False", config);
        var saved = File.ReadAllText(Path.Combine(HostFixture.Data, "config.xml"));
        Assert.Contains("<Look Colour=\"blue\" Size=\"-42\" Big=\"5000000000\"", saved);

        var session = HostFixture.Run("run svc-session");
        // 4000000000 fits an unsigned 32-bit value but not a signed one, and "Zoë" checks
        // non-ASCII text. The bytes show up as hex, with FA as the last byte.
        Assert.Contains("session True 4000000000 Zoë history first|bytes True 010203FA small False default 9", session);
        // A value kept as history is not the plain one, and a missing text is an error, not "".
        Assert.Contains("plain recent: InvalidOperationException", session);
        Assert.Contains("cleared True again False", session);
        Assert.Contains("history after clear: InvalidOperationException", session);
    }

    [Fact]
    public void DialogsReturnTheAnswersAndAnEmptyAnswerCancels()
    {
        OwnHost.Reset();
        // The extra arguments are the answers fed to the seven prompts in order: "no" gives No,
        // "y" gives True, "focus.txt" opens in the left folder, "out" is saved in the right
        // folder, and "typed text" is cut to "typed".
        var answered = HostFixture.Run("run svc-dialogs", "no", "y", "focus.txt", "out", "typed text", "secret", "sub");
        Assert.Contains("message \"Own\" \"Plain message\"", answered);
        Assert.Contains("messagebox [Question] \"Own\" \"Keep?\" (yes/no/cancel, default no)", answered);
        Assert.Contains("password prompt \"Own\" \"Secret\"\n", answered.Replace("\r", ""));
        // The text prompt keeps MaximumLength (5) characters; the save dialog adds the default extension.
        Assert.Contains($"answers No True|open {Left}/focus.txt|save {Right}/out.log|text typed|password secret|folder {Left}/sub|", answered);
        // Seven empty answers, one per prompt, cancel every dialog: the message box gives Cancel
        // and each path or text comes back empty.
        var cancelled = HostFixture.Run("run svc-dialogs", "", "", "", "", "", "", "");
        Assert.Contains("answers Cancel False|open |save |text |password |folder |", cancelled);
    }

    [Fact]
    public void ClipboardLauncherAndUserCommands()
    {
        OwnHost.Reset();
        HostFixture.Run("focus left focus.txt");
        // The doubled backslash matches a literal backslash-n in the log, so the copied text's
        // line break is printed escaped.
        Assert.Contains($"clipboard text own text\\nline two files [{Left}/focus.txt|{Left}/sub] text now \"\"",
            HostFixture.Run("run svc-clipboard"));
        Assert.Equal([Path.Combine(Left, "focus.txt"), Path.Combine(Left, "sub")], StandIn.ClipboardFiles);
        var launched = HostFixture.Run("run svc-launch");
        Assert.Contains("launch True True False", launched);
        Assert.Contains($"launch declined {Left}/none.txt", launched);
        Assert.Contains("user command 8d7c6b5a-4f3e-4d2c-8b1a-0f9e8d7c6b5a Compare folders", launched);
        Assert.Contains("user commands True False", launched);
    }

    [Fact]
    public void FileOperationTicketsSettleWithTheOutcomeOnDisk()
    {
        OwnHost.Reset();
        var target = Path.Combine(Right, "ops");
        // The ops folder is rebuilt each run so that files moved or renamed in an earlier run
        // cannot satisfy the disk checks.
        if (Directory.Exists(target)) Directory.Delete(target, recursive: true);
        Directory.CreateDirectory(target);
        File.WriteAllText(Path.Combine(Left, "move-me.txt"), "m");
        File.WriteAllText(Path.Combine(target, "keep.txt"), "k");
        File.WriteAllText(Path.Combine(target, "gone.txt"), "g");
        HostFixture.Run("focus left focus.txt");
        HostFixture.Run("cd right ops");

        var copied = OwnHost.RunUntil("run svc-copy", "ticket copy Succeeded");
        // Right after starting, the ticket is not completed, so the Succeeded line comes later and
        // RunUntil is given it as the line to wait for.
        Assert.Contains("ticket copy started True completed False", copied);
        Assert.Contains("ticket copy Succeeded error 0", copied);
        Assert.Equal("hello", File.ReadAllText(Path.Combine(target, "focus.txt")));
        Assert.Contains($"fileop Copy Succeeded to {target} from [{Left}/focus.txt] of 1", HostFixture.Run("event fileop"));

        // Each prefix names one ticket whose settled line is awaited before any checks are made.
        var settled = OwnHost.RunUntil("run svc-fileops", "ticket move ", "ticket rename ", "ticket delete ", "ticket cancelled ");
        Assert.Contains("cancel requested True", settled);
        Assert.Contains("folder True again False", settled);
        Assert.Contains("ticket move Succeeded error 0", settled);
        Assert.Contains("ticket rename Succeeded error 0", settled);
        Assert.Contains("ticket delete PartiallySucceeded error 2", settled);
        Assert.Contains("ticket cancelled Canceled error 1223", settled);
        Assert.True(File.Exists(Path.Combine(target, "moved", "move-me.txt")) && !File.Exists(Path.Combine(Left, "move-me.txt")));
        Assert.True(File.Exists(Path.Combine(target, "renamed.txt")) && !File.Exists(Path.Combine(target, "keep.txt")));
        // gone.txt is removed even though the delete only partially succeeds, and the cancelled
        // folder is never made.
        Assert.False(File.Exists(Path.Combine(target, "gone.txt")) || Directory.Exists(Path.Combine(target, "cancelled")));
        Assert.True(Directory.Exists(Path.Combine(target, "made", "deep")));
    }

    [Fact]
    public void FileChangesAndFileAccessUseTheRealFiles()
    {
        OwnHost.Reset();
        var changes = HostFixture.Run("run svc-changes");
        // Notifications are logged in the order they were raised, and carriage returns are
        // stripped so the expected text matches on every line ending.
        Assert.Contains($"change Added {Left}/new.txt\nchange Renamed {Left}/a -> {Left}/b\nchange Refresh {Left}\nchange Rescan {Right}",
            changes.Replace("\r", ""));
        Assert.Contains("renamed without new path: ArgumentNullException", changes);

        var file = new FileInfo(Path.Combine(Left, "focus.txt"));
        var access = HostFixture.Run("run svc-files");
        // The "O" format gives the round-trip ISO 8601 timestamp, so the extension must report the
        // exact UTC write time.
        Assert.Contains($"info focus.txt {file.Length} dir False {file.LastWriteTimeUtc:O}; sub dir True", access);
        Assert.Contains("bytes hello", access);
        Assert.Contains("stream hello", access);
        Assert.Contains("capped: InvalidOperationException", access);
        Assert.Contains("missing: FileNotFoundException", access);
        // The stream's dispose closes the host's file handle.
        var opened = access.Split('\n').Single(line => line.StartsWith("open-file ")).Split(' ')[1];
        // The handle is the second token of the open-file line, and the same handle must show up
        // in a close-file line.
        Assert.Contains($"close-file {opened}", access);
    }

    [Fact]
    public void StatusCommandStateAndLocalization()
    {
        OwnHost.Reset();
        var status = HostFixture.Run("run svc-status").Replace("\r", "");
        Assert.Contains("status \"Own status\"\ninfo tip \"Own tip\" 1500 ms\nrefresh command state own-plain", status);
        // The culture is saved first so the finally block can put it back whether or not the
        // assertion passes.
        var culture = StandIn.UiCulture;
        StandIn.UiCulture = CultureInfo.GetCultureInfo("de-AT");
        try
        {
            Assert.Contains("text Hallo Welt|translate Hallo Welt|plain 101|absent |code de culture de-AT",
                HostFixture.Run("run svc-language"));
        }
        finally
        {
            StandIn.UiCulture = culture;
        }
    }

    [Fact]
    public void VisualThemeFollowsTheHostsModeAndDpi()
    {
        OwnHost.Reset();
        Assert.Contains($"theme dark False scale 1 1 font Segoe UI 9 window {new HostColor(255, 255, 255, 255)} " +
            $"accent {new HostColor(255, 0, 120, 215)}", HostFixture.Run("run svc-theme"));
        StandIn.DarkMode = true;
        // At 144 DPI the scale is 144 / 96 = 1.5 on both axes. Dark mode also switches the window
        // and accent colours checked below.
        StandIn.Dpi = 144;
        try
        {
            Assert.Contains($"theme dark True scale 1.5 1.5 font Segoe UI 9 window {new HostColor(255, 30, 30, 30)} " +
                $"accent {new HostColor(255, 55, 148, 255)}", HostFixture.Run("run svc-theme"));
        }
        finally
        {
            (StandIn.DarkMode, StandIn.Dpi) = (false, 96);
        }
    }

    [Fact]
    public void LifetimeRunsBackgroundTasksLogsAndReportsProgressWithCancellation()
    {
        OwnHost.Reset();
        var output = OwnHost.RunUntil("run svc-lifetime", "background ran");
        Assert.Contains("log [Warning] logger line", output);
        Assert.Contains("background ran cancelled False", output);

        var progress = HostFixture.Run("run svc-progress");
        // The progress id is not known ahead of time, so it is taken from the second token of the
        // line that opens "Own copy".
        var id = progress.Split('\n').Single(line => line.Contains(" open \"Own copy\"")).Split(' ')[1];
        Assert.Contains($"progress {id} open \"Own copy\" \"Starting\" 0/4 bytes", progress);
        Assert.Contains($"progress {id} 3/4 bytes item \"focus.txt\" message \"Copying\"", progress);
        Assert.Contains("progress cancelled False", progress);
        Assert.Contains("progress check: no error", progress);
        Assert.Contains($"progress {id} close", progress);
        // With cancellation forced, the same command logs cancelled True and its check throws
        // OperationCanceledException.
        StandIn.CancelProgress = true;
        try
        {
            var cancelled = HostFixture.Run("run svc-progress");
            Assert.Contains("progress cancelled True", cancelled);
            Assert.Contains("progress check: OperationCanceledException", cancelled);
        }
        finally
        {
            StandIn.CancelProgress = false;
        }
    }

    [Fact]
    public void WindowsGiveTheOwnerAndRegisterModelessWindowsWithAKeyboardContext()
    {
        OwnHost.Reset();
        // The owner handle printed by svc-windows is the value set here.
        StandIn.MainWindowHandle = 0x4D2;
        try
        {
            var output = HostFixture.Run("run svc-windows").Replace("\r", "");
            Assert.Contains("owner 0x4D2 modal 4D3", output);
            Assert.Contains("register window 0x5150 context own.window\nlog [Information] registered 0x5150", output);
            Assert.Contains("twice: InvalidOperationException", output);
            Assert.Contains("unregister window 0x5150", output);
            // After unregistering, the window's handle must be gone from the host's window table.
            Assert.DoesNotContain((nint)0x5150, StandIn.Windows.Keys);
        }
        finally
        {
            StandIn.MainWindowHandle = 0;
        }
    }
}
