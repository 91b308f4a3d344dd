using Xunit;

namespace RalmeDor.ManagedTests;

[Collection(HostCollection.Name)]
public sealed class SampleJobsTests
{
    [Fact]
    public void EchoReturnsTheUpperCasedTextAndTheContentPath()
    {
        HostFixture.Use(null);
        HostFixture.Run("focus left focus.txt");
        var output = HostFixture.Run("custom MC.ManagedPoc.Echo TEXT=ab UPPER");
        Assert.Contains($"custom result handled=True error=0 \"AB|{Path.Combine(HostFixture.Left, "focus.txt")}\"", output);
    }
}
