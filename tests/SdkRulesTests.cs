/*
 * Checks that HostInformation.Supports accepts a requested capability set only when the host
 * reports every flag in it.
 */
using RalmeDor.ManagedSdk;
using Xunit;

namespace RalmeDor.ManagedTests;

public sealed class SdkRulesTests
{
    [Fact]
    public void SupportsNeedsEveryRequestedCapabilityIncludingHighBits()
    {
        var information = new HostInformation(1, true, false, default, HostProcessArchitecture.X64, false,
            HostCapabilities.Logging | HostCapabilities.Status);

        Assert.True(information.Supports(HostCapabilities.Status));
        Assert.True(information.Supports(HostCapabilities.Logging | HostCapabilities.Status));
        // Status is present but Dialogs is not, so a request that only partly overlaps the host's
        // capabilities must fail.
        Assert.False(information.Supports(HostCapabilities.Status | HostCapabilities.Dialogs));
    }
}
