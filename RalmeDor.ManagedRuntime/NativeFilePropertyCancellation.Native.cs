using System;

namespace RalmeDor.ManagedRuntime;

internal sealed partial class NativeFilePropertyCancellation
{
    /// <summary>
    /// Asks the host whether the value is still wanted. Once the request has ended (Invalidate),
    /// the value is no longer needed, so this reports true without asking.
    /// </summary>
    public unsafe bool IsCancellationRequested
    {
        get
        {
            lock (_nativeCallLock)
            {
                if (!_active)
                {
                    return true;
                }

                var requested = 0;
                var result = NativeExports.Services.IsFilePropertyCancellationRequested(
                    _cancellationContext, &requested);
                if (result != 0 || requested is not (0 or 1))
                {
                    throw new InvalidOperationException(
                        "Native file-property cancellation query returned invalid metadata.");
                }

                return requested != 0;
            }
        }
    }
}
