using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// Exposes host services available while managed code is deciding whether MC
/// may close.
/// </summary>
internal sealed class NativeApplicationCloseContext(nint callContext) :
    NativeHostBase(callContext), IApplicationCloseContext;
