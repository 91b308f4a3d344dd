/*
 * Immutable snapshot of the host's build, thread, shutdown, API version, architecture, theme and
 * capability flags.
 */
namespace RalmeDor.ManagedSdk;

public readonly record struct HostInformation(
    uint BuildNumber,
    bool IsMainThread,
    bool IsShuttingDown,
    ManagedApiVersion ManagedApiVersion,
    HostProcessArchitecture ProcessArchitecture,
    bool IsDarkMode,
    HostCapabilities Capabilities)
{
    public bool Supports(HostCapabilities capabilities)
    {
        // True only when every requested bit is set: asking for A|B when Capabilities holds just A
        // fails, and asking for zero always passes.
        return (Capabilities & capabilities) == capabilities;
    }
}
