/*
 * Holds a native cancellation context and turns a pending cancellation into
 * OperationCanceledException; Invalidate clears the active flag under the lock that guards native
 * calls.
 */
using System;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed partial class NativeFilePropertyCancellation : IFilePropertyCancellation
{
    private nint _cancellationContext;
    private readonly object _nativeCallLock;
    private bool _active;

    public NativeFilePropertyCancellation(nint cancellationContext)
    {
        _cancellationContext = cancellationContext;
        _nativeCallLock = new object();
        _active = true;
    }

    public void ThrowIfCancellationRequested()
    {
        if (IsCancellationRequested)
            throw new OperationCanceledException("RalmeDor no longer needs this file-property value.");
    }

    public void Invalidate()
    {
        // Taking the lock makes Invalidate wait for any native call that holds it.
        lock (_nativeCallLock) _active = false;
    }
}
