/*
 * Gives a file-property provider logging and, for actions, target launching through a native call
 * context. Every native call takes _nativeCallLock and checks _active first. Invalidate clears
 * _active under that same lock, so it waits for a call in progress. Any later Log or Open call
 * throws ObjectDisposedException rather than passing a stale context to native code.
 */
using System;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed class NativeFilePropertyProviderContext :
    IFilePropertyProviderContext, IFilePropertyExecutionContext, ILaunchService
{
    private nint _callContext;
    private bool _allowLaunch;
    private const int MaximumLogCharacters = 65536;
    private const int MaximumLaunchTargetCharacters = 32767;
    private readonly object _nativeCallLock;
    private bool _active;

    public NativeFilePropertyProviderContext(nint callContext, bool allowLaunch = false)
    {
        _callContext = callContext;
        _allowLaunch = allowLaunch;
        _nativeCallLock = new object();
        _active = true;
    }

    public ILaunchService Launcher => this;

    public void Log(ExtensionLogLevel level, string message)
    {
        ArgumentNullException.ThrowIfNull(message);
        lock (_nativeCallLock)
        {
            ThrowIfInactive();
            // Long messages are cut, not refused: a 70000-character message sends only its first
            // 65536 characters.
            NativeExports.Log(_callContext, level,
                message.Length > MaximumLogCharacters ? message[..MaximumLogCharacters] : message);
        }
    }

    /// <summary>
    /// Launching is refused unless this context was created for a column action (allowLaunch).
    /// </summary>
    public unsafe bool Open(string target)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(target);
        // Argument checks run before the lock is taken, so bad input throws ArgumentException even
        // on an invalidated or non-action context.
        if (target.Length > MaximumLaunchTargetCharacters || target.Contains('\0'))
        {
            throw new ArgumentException(
                $"Launch targets cannot contain NUL characters or exceed {MaximumLaunchTargetCharacters} characters.",
                nameof(target));
        }

        lock (_nativeCallLock)
        {
            ThrowIfInactive();
            if (!_allowLaunch)
            {
                throw new InvalidOperationException(
                    "Launching is available only while a file-property action executes.");
            }

            var launched = 0;
            int result;
            fixed (char* text = target)
            {
                // The string is pinned and passed as pointer plus UTF-16 length, and the NUL check
                // above keeps the text free of embedded terminators.
                result = NativeExports.Services.LaunchTarget(_callContext, text, target.Length, &launched);
            }

            // A nonzero result, or a launched flag other than 0 or 1, is treated as a broken reply
            // and throws. A valid 0 flag makes Open return false, and 1 makes it return true.
            if (result != 0 || launched is not (0 or 1))
            {
                throw new InvalidOperationException("Native launch returned invalid metadata.");
            }

            return launched != 0;
        }
    }

    public void Invalidate()
    {
        lock (_nativeCallLock) _active = false;
    }

    private void ThrowIfInactive()
    {
        if (!_active) throw new ObjectDisposedException(GetType().FullName);
    }
}
