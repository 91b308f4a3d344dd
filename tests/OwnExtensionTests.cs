using System.Diagnostics;
using RalmeDor.ManagedRuntime;
using StandIn = RalmeDor.Host.Host;
using Xunit;

namespace RalmeDor.ManagedTests;

/// <summary>
/// The runtime paths that the sample reaches only through WPF, driven through the tests' own
/// extension: Execute (plain and async), context and tab menus, host events and Destroy.
/// </summary>
[Collection(HostCollection.Name)]
public sealed class OwnExtensionTests
{
    [Fact]
    public void ExecuteRunsTheCommand()
    {
        HostFixture.Use(typeof(OwnExtension));
        Assert.Contains("own ran own-plain", HostFixture.Run("run own-plain"));
    }

    [Fact]
    public void UiWorkThatTheHostCancelsNeverRuns()
    {
        OwnHost.Reset();
        var output = HostFixture.Capture(() =>
        {
            Assert.Equal(0, OwnHost.Execute("own-post"));
            StandIn.CancelUiWork();
            StandIn.Pump();
        });
        Assert.Matches(@"ui work item \d+ canceled -> 0", output);
        Assert.DoesNotContain("posted work ran", output);
        var ran = HostFixture.Run("run own-post");
        Assert.Contains("posted work ran", ran);
        Assert.Contains("invoked on ui True", ran);
    }

    [Fact]
    public void AsyncCommandRunsAsATrackedTaskAndGetsBackToTheUiThroughThePost()
    {
        OwnHost.Reset();
        var output = OwnHost.RunUntil("run own-async", "async done");
        Assert.Contains("log [Information] async own-async on ui True", output);
        Assert.Contains("Execute own-async -> 0", output);
        // Off the UI thread the task's InvokeAsync is a posted work item that the host's pump runs.
        Assert.Contains("async continues on ui False", output);
        Assert.Contains($"async done ui True {HostFixture.Left}", output);
    }

    [Fact]
    public void ContextAndTabMenusHandTheInvocationToTheirHandlers()
    {
        OwnHost.Reset();
        var left = HostFixture.Left;
        Assert.Contains($"menu own-menu background False files True folders True paths 2 [{left}/focus.txt|{left}/sub] " +
            "total 2 truncated False", HostFixture.Run("menu own-menu focus.txt sub"));
        Assert.Contains("menu own-menu background True files False folders False paths 0 [] total 0 truncated False",
            HostFixture.Run("menu own-menu"));
        // More than the 256 paths that fit: the host passes 256 and the whole count.
        var many = string.Join(" ", Enumerable.Range(0, 300).Select(index => $"f{index}.txt"));
        Assert.Contains($"paths 256 [{left}/f0.txt|{left}/f1.txt] total 300 truncated True", HostFixture.Run("menu own-menu " + many));
        HostFixture.Run("newtab left sub locked");
        Assert.Contains($"tab own-menu Left 1 \"sub\" {left}/sub active True locked True", HostFixture.Run("tab own-menu left 1"));
        Assert.Contains($"tab own-menu Right 0 \"right\" {HostFixture.Right} active True locked False",
            HostFixture.Run("tab own-menu right 0"));
        Assert.Contains($"tab own-menu Left 0 \"left\" {left} active False locked False", HostFixture.Run("tab own-menu left 0"));
    }

    [Fact]
    public void HostEventsReachTheHandlerAndPanelEventsCoalesceOnTheUiThread()
    {
        OwnHost.Reset();
        Assert.Contains("event on ui True HostThemeChangedEvent { IsDarkMode = True }", HostFixture.Run("event theme dark"));
        Assert.Contains("HostThemeChangedEvent { IsDarkMode = False }", HostFixture.Run("event theme light"));
        Assert.Contains("HostSettingsChangedEvent { }", HostFixture.Run("event settings"));
        Assert.Contains("HostActivationChangedEvent { IsActive = False }", HostFixture.Run("event active off"));
        // Two panel events before the pump: one dispatch with both changes on both sides.
        var dispatched = HostFixture.Capture(() =>
        {
            Assert.Equal(0, OwnHost.Dispatch(4, 0x10001));
            Assert.Equal(0, OwnHost.Dispatch(4, 0x20004));
            StandIn.Pump();
        });
        Assert.Single(dispatched.Split('\n'), line => line.Contains("PanelStateChangedEvent"));
        Assert.Contains("event on ui True PanelStateChangedEvent { Changes = Path, Focus, Sides = Left, Right }", dispatched);
        // A panel event whose work item the host cancels does not absorb the next one.
        var afterCancel = HostFixture.Capture(() =>
        {
            Assert.Equal(0, OwnHost.Dispatch(4, 0x10001));
            StandIn.CancelUiWork();
            Assert.Equal(0, OwnHost.Dispatch(4, 0x20002));
            StandIn.Pump();
        });
        Assert.Contains("event on ui True PanelStateChangedEvent { Changes = Selection, Sides = Right }", afterCancel);
        // A panel event without a change kind and an unknown kind are refused.
        Assert.Equal(3, OwnHost.Dispatch(4, 0x10000));
        Assert.Equal(3, OwnHost.Dispatch(9, 0));
    }

    [Fact]
    public void DestroyStopsTheTasksClosesWindowsAndProgressAndCallsShutdown()
    {
        HostFixture.Use(typeof(OwnExtension), fresh: true);
        try
        {
            HostFixture.Run("run own-async-wait");
            var kept = HostFixture.Run("run own-keep");
            var progress = kept.Split('\n').Single(line => line.StartsWith("progress ")).Split(' ')[1];
            var destroyed = HostFixture.Capture(() => Assert.Equal(0, OwnHost.Destroy(StandIn.InstanceHandles[1])));
            Assert.Contains("own shutdown stopping True", destroyed);
            Assert.Contains("async wait cancelled True", destroyed);
            Assert.Contains("close asked", destroyed);
            Assert.Contains("unregister window 0x6160", destroyed);
            Assert.Contains($"progress {progress} close", destroyed);
            Assert.Contains("Execute own-plain -> 1", HostFixture.Run("run own-plain"));
        }
        finally
        {
            HostFixture.Use(typeof(OwnExtension), fresh: true);
        }
    }

    [Fact]
    public void DestroyDuringACallbackWaitsUntilTheCallbackReturns()
    {
        HostFixture.Use(typeof(OwnExtension), fresh: true);
        try
        {
            var handle = StandIn.InstanceHandles[1];
            AppContext.SetData(OwnExtension.DestroySlot, new Func<int>(() => OwnHost.Destroy(handle)));
            var output = HostFixture.Run("run own-destroy");
            var during = output.IndexOf("destroy returned 0; stopping False", StringComparison.Ordinal);
            var served = output.IndexOf($"still served: source {HostFixture.Left}", StringComparison.Ordinal);
            var shutdown = output.IndexOf("own shutdown stopping True", StringComparison.Ordinal);
            Assert.True(during >= 0 && served > during && shutdown > served, output);
            Assert.True(shutdown < output.IndexOf("Execute own-destroy -> 0", StringComparison.Ordinal), output);
            Assert.Contains("Execute own-plain -> 1", HostFixture.Run("run own-plain"));
        }
        finally
        {
            AppContext.SetData(OwnExtension.DestroySlot, null);
            HostFixture.Use(typeof(OwnExtension), fresh: true);
        }
    }
}

/// <summary>Set-up and direct export calls that the tests of the own extension share.</summary>
internal static unsafe class OwnHost
{
    /// <summary>The own extension drives the commands; both panels show their folder in one tab, left active.</summary>
    public static void Reset()
    {
        HostFixture.Use(typeof(OwnExtension));
        StandIn.ResetPanels([HostFixture.Left, HostFixture.Right]);
    }

    /// <summary>
    /// Runs the command line, then pumps the UI queue until every marker was printed (at most five
    /// seconds); returns all the output, that of other threads included.
    /// </summary>
    public static string RunUntil(string line, params string[] markers)
    {
        var writer = new StringWriter();
        var previous = StandIn.Out;
        StandIn.Out = writer;
        try
        {
            StandIn.Execute(line);
            var clock = Stopwatch.StartNew();
            while (clock.ElapsedMilliseconds < 5000)
            {
                StandIn.Pump(20);
                lock (writer)
                {
                    if (markers.All(marker => writer.ToString().Contains(marker))) break;
                }
            }
        }
        finally
        {
            StandIn.Out = previous;
        }

        lock (writer) return writer.ToString();
    }

    public static int Dispatch(uint kind, uint flags)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, NativeHostEvent*, int> dispatch = &NativeExports.DispatchHostEvent;
        var hostEvent = new NativeHostEvent { Size = (uint)sizeof(NativeHostEvent), Kind = kind, Flags = flags };
        return dispatch(StandIn.InstanceHandles[1], 1, &hostEvent);
    }

    /// <summary>Calls the Execute export alone, leaving the UI queue unpumped.</summary>
    public static int Execute(string commandId)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, char*, int, int> execute = &NativeExports.Execute;
        fixed (char* id = commandId) return execute(StandIn.InstanceHandles[1], 1, id, commandId.Length);
    }

    public static int Destroy(ulong instance)
    {
        delegate* unmanaged[Stdcall]<ulong, nint, int> destroy = &NativeExports.Destroy;
        return destroy(instance, 1);
    }
}
