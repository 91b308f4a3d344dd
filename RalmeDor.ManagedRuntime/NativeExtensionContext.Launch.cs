/*
 * Opens a target through the host's launch service, turning a nonzero result into an exception and
 * the host's 0-or-1 reply into a bool.
 */
using System;

namespace RalmeDor.ManagedRuntime;

internal sealed partial class NativeExtensionContext
{
    /// <summary>Asks the host to open a file, folder or URL; false when the host declined.</summary>
    public unsafe bool Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        ValidateText(target, MaximumLaunchTargetCharacters, nameof(target));
        // The lease supplies the call context and is held until the method returns, covering the
        // native call and the checks that follow it.
        using var lease = AcquireNativeCall();
        var launched = 0;
        int result;
        fixed (char* text = target)
        {
            result = NativeExports.Services.LaunchTarget(lease.CallContext, text, target.Length, &launched);
        }

        if (result != 0)
        {
            throw new InvalidOperationException($"Native launch failed with result {result}.");
        }

        ValidateBooleanMetadata(launched, "Native launch");
        return launched != 0;
    }
}
