using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

/// <summary>
/// Exposes the host services available while MC requests a thumbnail.
/// Invalidation is serialized with native calls through a shared lock.
/// </summary>
internal sealed class NativeThumbnailProviderContext(nint callContext) :
    IThumbnailProviderContext
{
    /// <summary>
    /// Upper bound on the characters passed to the host log in one call; longer text must be cut to
    /// this before it crosses.
    /// </summary>
    private const int MaximumLogCharacters = 65536;

    private nint _callContext = callContext;
    private readonly object _nativeCallLock = new();
    private bool _active = true;

    public void Log(ExtensionLogLevel level, string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        lock (_nativeCallLock)
        {
            if (!_active)
                throw new ObjectDisposedException(GetType().FullName);
            NativeExports.Log(_callContext, level,
                message.Length > MaximumLogCharacters ? message[..MaximumLogCharacters] : message);
        }
    }

    /// <summary>
    /// Taking the lock means invalidation waits for any native call holding it, so no call starts
    /// against a context that is no longer active.
    /// </summary>
    public void Invalidate()
    {
        lock (_nativeCallLock)
            _active = false;
    }
}
