namespace RalmeDor.ManagedSdk;

/// <summary>
/// The host services available while an extension decides whether the application may close.
/// </summary>
public interface IApplicationCloseContext : IExtensionHost;

/// <summary>
/// The host services available while an extension answers a command-state query.
/// </summary>
public interface ICommandStateContext : IExtensionHost;
