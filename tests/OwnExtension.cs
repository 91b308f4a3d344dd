using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedTests;

/// <summary>
/// The tests' own application extension, for the runtime paths where the sample touches WPF. It
/// runs in the runtime's load context, so it reports through the host log, which the tests read.
/// </summary>
public sealed class OwnExtension : IApplicationExtension
{
    public void Register(IExtensionRegistration registration) =>
        registration.Commands.Define(new CommandDefinition("own-plain", "Plain", "Logs its run."));

    public bool Initialize(IExtensionContext context) => true;

    public bool ExecuteCommand(string commandId, IExtensionContext context)
    {
        context.Log(ExtensionLogLevel.Information, $"own ran {commandId}");
        return true;
    }

    public void Shutdown()
    {
    }
}
