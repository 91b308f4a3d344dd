/*
 * Wraps calls from managed code into the host's native service table: logging, host information,
 * posting UI work items, progress updates and window registration. Methods that act for an
 * instance, progress or window take that instance's NativeServiceLock and check
 * NativeServicesActive before calling the host, so the check and the call happen as one step for
 * other holders of that lock. Where a second lock is needed, the service lock is taken first and
 * the object's own _syncRoot inside it. Most nonzero host results become
 * InvalidOperationException; progress close and window unregistration log them instead, and a
 * failed owner query yields 0.
 */
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

public static partial class NativeExports
{
    /// <summary>
    /// Writes one line to the host log through the copied service table. Before Initialize has
    /// copied the table there is nothing to call, so the call throws and the Try wrappers drop it.
    /// </summary>
    internal static unsafe void Log(nint callContext, ExtensionLogLevel level, string message)
    {
        // Volatile.Read gives acquire ordering, so once the flag reads true the copied table
        // written before it is visible to this thread.
        if (!Volatile.Read(in _initialized))
        {
            throw new InvalidOperationException("The managed runtime is not initialized.");
        }

        // The host receives a UTF-16 pointer plus a character count; no terminator is relied on.
        fixed (char* text = message)
        {
            _services.Log(callContext, (int)level, text, message.Length);
        }
    }

    /// <summary>
    /// Takes the table pointer as an argument instead of going through Log, because Log throws
    /// until _initialized is set, which a failed initialization never reaches.
    /// </summary>
    private static unsafe void TryLogInitializationException(
        NativeHostServices* services,
        nint callContext,
        Exception exception)
    {
        try
        {
            var message = $"Managed extension runtime initialization failed: {exception}";
            fixed (char* text = message)
            {
                services->Log(callContext, (int)ExtensionLogLevel.Error, text, message.Length);
            }
        }
        catch
        {
            // Logging failures must not hide the original operation result.
        }
    }

    internal static unsafe NativeHostInformation QueryHostInformation(nint callContext)
    {
        // Size is filled in with the caller's structure size before the call. A nonzero result
        // throws, so no partly filled structure is returned.
        var information = new NativeHostInformation { Size = (uint)sizeof(NativeHostInformation) };
        var result = _services.GetHostInformation(callContext, &information);
        if (result != 0)
        {
            throw new InvalidOperationException($"Native host information query failed with result {result}.");
        }

        return information;
    }

    /// <summary>
    /// Adds the instance lock and active check around the context-based overload, which does
    /// neither.
    /// </summary>
    private static NativeHostInformation QueryHostInformation(ManagedInstance instance)
    {
        lock (instance.NativeServiceLock)
        {
            if (!instance.NativeServicesActive)
            {
                throw new ObjectDisposedException(nameof(IUiDispatcher));
            }

            return QueryHostInformation(instance.CallContext);
        }
    }

    /// <summary>
    /// The item is recorded before the host hears of it, so a host that runs it at once finds it.
    /// A refused post removes it again and throws.
    /// </summary>
    private static unsafe ulong QueueUiWorkItem(
        ManagedInstance instance,
        Action<IExtensionContext> callback,
        TaskCompletionSource<bool>? completion)
    {
        ulong workItemId;
        lock (SyncRoot)
        {
            // The acceptance check and both additions share SyncRoot, so an instance cannot stop
            // accepting work between the check and the recording.
            if (!instance.AcceptsUiWork)
            {
                throw new ObjectDisposedException(nameof(IUiDispatcher));
            }

            // The pre-increment under SyncRoot gives each queued item its own id.
            workItemId = ++_nextUiWorkItemId;
            PendingUiWorkItems.Add(workItemId, new PendingUiWorkItem(instance, callback, completion));
            instance.PendingUiWorkItemIds.Add(workItemId);
        }

        int result;
        try
        {
            // SyncRoot is released before the service lock is taken, so the two locks are never
            // held together here.
            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    throw new ObjectDisposedException(nameof(IUiDispatcher));
                }

                result = _services.PostUiWorkItem(instance.CallContext, workItemId);
            }
        }
        catch (Exception exception)
        {
            // A throw from the check or the host call is treated like a refusal: the pending
            // record is withdrawn before the exception propagates.
            CancelPendingUiWorkItem(workItemId, exception, complete: false);
            throw;
        }

        if (result != 0)
        {
            var exception = new InvalidOperationException(
                $"The host refused the UI work item with result {result}.");
            CancelPendingUiWorkItem(workItemId, exception, complete: false);
            throw exception;
        }

        return workItemId;
    }

    /// <summary>
    /// Reads under SyncRoot, the lock the dictionaries are written under. An unknown handle returns
    /// null instead of throwing.
    /// </summary>
    private static T? TryResolve<T>(Dictionary<ulong, T> instances, ulong instanceHandle)
        where T : class
    {
        lock (SyncRoot)
        {
            return instances.GetValueOrDefault(instanceHandle);
        }
    }

    internal sealed partial class NativeExtensionProgress
    {
        /// <summary>
        /// Sends a position (null keeps the last one) and optional texts (null keeps them) and reads
        /// the host's cancellation flag. A closed progress is not sent anything.
        /// </summary>
        private unsafe void Update(ulong? current, string? item, string? message)
        {
            // Service lock first and _syncRoot inside it, the same order CloseFromOwner uses.
            lock (_instance.NativeServiceLock)
            {
                lock (_syncRoot)
                {
                    // The closed check comes before the active check, so updating a closed
                    // progress stays a silent no-op even after native services shut down.
                    if (_closed)
                    {
                        return;
                    }

                    if (!_instance.NativeServicesActive)
                    {
                        throw new ObjectDisposedException(nameof(IExtensionProgress));
                    }

                    var cancelled = 0;
                    int result;
                    fixed (char* itemText = item)
                    fixed (char* messageText = message)
                    {
                        // A null position is sent as ulong.MaxValue. A null string pins to a null
                        // pointer and is sent with length 0.
                        result = Services.UpdateProgress(_instance.CallContext, _handle,
                            current ?? ulong.MaxValue, itemText, item?.Length ?? 0,
                            messageText, message?.Length ?? 0, &cancelled);
                    }

                    // The host must return 0 and write exactly 0 or 1. For example, a reply of 2
                    // throws and leaves _cancellationRequested as it was.
                    if (result != 0 || cancelled is not (0 or 1))
                    {
                        throw new InvalidOperationException("Native progress update returned invalid metadata.");
                    }

                    // OR-assignment makes cancellation sticky: a later reply of 0 never clears an
                    // earlier 1.
                    _cancellationRequested |= cancelled != 0;
                }
            }
        }

        /// <summary>Closes the host's progress window once; later calls do nothing.</summary>
        internal unsafe void CloseFromOwner()
        {
            int result;
            lock (_instance.NativeServiceLock)
            {
                lock (_syncRoot)
                {
                    if (_closed)
                    {
                        return;
                    }

                    // _closed is set before the active check, so a progress whose services are
                    // already gone still counts as closed and is never sent anything.
                    _closed = true;
                    if (!_instance.NativeServicesActive)
                    {
                        return;
                    }

                    result = Services.CloseProgress(_instance.CallContext, _handle);
                }
            }

            // The result is checked after both locks are released. A refusal is logged rather than
            // thrown, and the progress stays marked closed.
            if (result != 0)
            {
                TryLogException(_instance.CallContext, "progress close",
                    new InvalidOperationException($"The host refused to close progress {_handle} with result {result}."));
            }
        }
    }

    internal sealed partial class NativeWindowService
    {
        private unsafe nint GetMainWindowHandle()
        {
            lock (_instance.NativeServiceLock)
            {
                if (!_instance.NativeServicesActive)
                {
                    throw new ObjectDisposedException(nameof(IWindowService));
                }

                // owner starts at 0, so a failed query returns 0 whatever the host wrote.
                nint owner = 0;
                var result = Services.GetWindowOwner(_instance.CallContext, &owner);
                // A failed query means no owner window is available.
                return result == 0 ? owner : 0;
            }
        }

        public unsafe IManagedWindowRegistration RegisterModelessWindow(
            nint windowHandle,
            Action closeWindow,
            string? keyboardContextId = null)
        {
            if (windowHandle == 0)
            {
                throw new ArgumentException("A window handle is required.", nameof(windowHandle));
            }

            ArgumentNullException.ThrowIfNull(closeWindow);
            // A null id selects plain registration. A given id must be non-blank, at most 128
            // characters and NUL-free, so a 129-character id or "ab\0c" throws.
            if (keyboardContextId is not null)
            {
                ArgumentException.ThrowIfNullOrWhiteSpace(keyboardContextId);
                if (keyboardContextId.Length > 128 || keyboardContextId.Contains('\0'))
                {
                    throw new ArgumentException(
                        "Keyboard context ids cannot contain NUL characters or exceed 128 characters.",
                        nameof(keyboardContextId));
                }
            }

            // The service lock is taken before the registration lock, the order every callback
            // already holds them in.
            lock (_instance.NativeServiceLock)
            {
                if (!_instance.NativeServicesActive)
                {
                    throw new ObjectDisposedException(nameof(IWindowService));
                }

                // The duplicate check runs before the host call. Because the service lock stays
                // held from here to the Add below, another call to this method cannot register the
                // same handle in between.
                lock (_syncRoot)
                {
                    if (_registrations?.ContainsKey(windowHandle) == true)
                    {
                        throw new InvalidOperationException("The window is already registered.");
                    }
                }

                int result;
                if (keyboardContextId is null)
                {
                    result = Services.RegisterWindow(_instance.CallContext, windowHandle);
                }
                else
                {
                    fixed (char* contextId = keyboardContextId)
                    {
                        result = Services.RegisterWindowWithKeyboardContext(
                            _instance.CallContext, windowHandle, contextId, keyboardContextId.Length);
                    }
                }

                // On a refused registration nothing is recorded locally, so the caller can try
                // again.
                if (result != 0)
                {
                    throw new InvalidOperationException(
                        $"Native window registration failed with result {result}.");
                }

                // The registration is stored only after the host accepted it. The dictionary is
                // created on the first successful registration.
                var registration = new ManagedWindowRegistration(this, windowHandle, closeWindow);
                lock (_syncRoot)
                {
                    (_registrations ??= []).Add(windowHandle, registration);
                }

                return registration;
            }
        }

        /// <summary>Tells the host a window is gone; failures are logged, never thrown.</summary>
        private unsafe void TryUnregisterNative(nint windowHandle)
        {
            // The catch covers both host refusals and exceptions from the call, so unregistering
            // never throws. It returns quietly once native services are inactive.
            try
            {
                int result;
                lock (_instance.NativeServiceLock)
                {
                    if (!_instance.NativeServicesActive)
                    {
                        return;
                    }

                    result = Services.UnregisterWindow(_instance.CallContext, windowHandle);
                }

                if (result != 0)
                {
                    throw new InvalidOperationException(
                        $"Native window unregistration failed with result {result}.");
                }
            }
            catch (Exception exception)
            {
                TryLogException(_instance.CallContext, "Managed window unregistration", exception);
            }
        }
    }
}
