using Xunit;

namespace RalmeDor.ManagedTests;

[Collection(HostCollection.Name)]
public sealed class OwnExtensionTests
{
    [Fact]
    public void ExecuteRunsTheCommand()
    {
        HostFixture.Use(typeof(OwnExtension));
        Assert.Contains("own ran own-plain", HostFixture.Run("run own-plain"));
    }
}
