using System;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// A single object serves as the provider context, the execution context and the launch service.
/// Launcher returns this same instance.
/// </summary>
internal sealed class NativeFilePropertyProviderContext :
    IFilePropertyProviderContext, IFilePropertyExecutionContext, ILaunchService
{
    private nint _callContext;
    private bool _allowLaunch;
    private const int MaximumLogCharacters = 65536;
    private const int MaximumLaunchTargetCharacters = 32767;
    private readonly object _nativeCallLock;
    private bool _active;

    /// <summary>
    /// Launching stays off unless the caller passes allowLaunch as true.
    /// </summary>
    public NativeFilePropertyProviderContext(nint callContext, bool allowLaunch = false)
    {
        _callContext = callContext;
        _allowLaunch = allowLaunch;
        _nativeCallLock = new object();
        _active = true;
    }

    public ILaunchService Launcher => this;

    public void Invalidate()
    {
        // Uses the same lock as native calls, so _active does not flip partway through one.
        lock (_nativeCallLock) _active = false;
    }

    private void ThrowIfInactive()
    {
        if (!_active) throw new ObjectDisposedException(GetType().FullName);
    }
}
