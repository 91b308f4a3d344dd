using StandIn = RalmeDor.Host.Host;
using Xunit;

namespace RalmeDor.ManagedTests;

/// <summary>
/// Every test drives the one stand-in host of this process (the runtime keeps the first service
/// table), so they share one collection and run one at a time.
/// </summary>
[CollectionDefinition(Name)]
public sealed class HostCollection
{
    public const string Name = "host";
}

internal static class HostFixture
{
    private static readonly object Gate = new();
    private static bool _started;

    public static string Left { get; } = Folder("left");
    public static string Right { get; } = Folder("right");
    public static string Data { get; } = Folder("data");

    /// <summary>
    /// Starts the host over fresh left and right folders (the left one with focus.txt and
    /// a.mcthumb) with the built sample, once per process.
    /// </summary>
    public static void EnsureStarted()
    {
        lock (Gate)
        {
            if (_started) return;
            File.WriteAllText(Path.Combine(Left, "focus.txt"), "hello");
            File.WriteAllText(Path.Combine(Left, "a.mcthumb"), "x");
            Directory.CreateDirectory(Path.Combine(Left, "sub"));
            var output = Capture(() => StandIn.Start(Left, Right, Data, null));
            Assert.True(output.Contains("ready:"), output);
            _started = true;
        }
    }

    /// <summary>Runs command lines after queueing the dialog answers, and returns what the host printed.</summary>
    public static string Run(string line, params string[] answers)
    {
        EnsureStarted();
        foreach (var answer in answers) StandIn.Lines.Add(answer);
        return Capture(() => StandIn.Execute(line));
    }

    /// <summary>
    /// Makes the tests' own extension type (or, with null, the sample) the instance that the
    /// commands drive; fresh creates a new instance.
    /// </summary>
    public static string Use(Type? extension, bool fresh = false)
    {
        EnsureStarted();
        return Capture(() => StandIn.UseApplication(extension?.Assembly.Location ?? "",
            extension?.FullName ?? "RalmeDor.ManagedPocSample.HostFxrPocExtension", fresh));
    }

    public static string Capture(Action action)
    {
        var writer = new StringWriter();
        var previous = StandIn.Out;
        StandIn.Out = writer;
        try
        {
            action();
        }
        finally
        {
            StandIn.Out = previous;
        }

        return writer.ToString();
    }

    private static string Capture(Func<bool> action)
    {
        var result = false;
        var output = Capture(() => { result = action(); });
        return result ? output : output + "\n(failed)";
    }

    private static string Folder(string name) =>
        Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), "RalmeDorTests-" + Environment.ProcessId, name)).FullName;
}
