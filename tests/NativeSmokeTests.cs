using System.Diagnostics;
using Xunit;

namespace RalmeDor.ManagedTests;

public sealed class NativeSmokeTests
{
    /// <summary>
    /// The sample reads its mode once per process, so the native-smoke run starts the host in a
    /// process of its own, with the provider file that mode asks for.
    /// </summary>
    [Fact]
    public void NativeSmokeInitializeReadsTheProviderFileAndReportsProgress()
    {
        var root = Directory.CreateTempSubdirectory("RalmeDorSmoke").FullName;
        var source = Directory.CreateDirectory(Path.Combine(root, "data", "drives", "C", "Source")).FullName;
        File.WriteAllText(Path.Combine(source, "focus.txt"), "smoke!");
        var start = new ProcessStartInfo("dotnet")
        {
            ArgumentList = { Path.Combine(AppContext.BaseDirectory, "RalmeDorHost.dll"), "--left", root, "--right", root,
                "--data", Path.Combine(root, "data") },
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            Environment = { ["RALMEDOR_MANAGED_AUTOMATION"] = "native-smoke" },
        };
        using var host = Process.Start(start)!;
        host.StandardInput.WriteLine("quit");
        var output = host.StandardOutput.ReadToEnd();
        Assert.True(host.WaitForExit(60_000));

        Assert.Contains("C# POC provider-aware read returned 6 byte(s)", output);
        Assert.Contains("progress 1 4/10 bytes item \"four\" message \"Still testing\"", output);
        Assert.Contains("Create -> 0", output);
    }
}
