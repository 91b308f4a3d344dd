/*
 * Exposes stdcall entry points that a native host calls to start the managed runtime, load
 * extension assemblies into their own load contexts, and create, drive and destroy three kinds of
 * extension: application extensions, file-property providers and thumbnail providers. Static
 * dictionaries map ulong handles to loaded descriptors and live instances; one global SyncRoot
 * guards those tables, and each instance adds a NativeServiceLock (outer) and a SyncRoot (inner)
 * that the callbacks here take in that order before checking NativeServicesActive and Destroyed.
 * The expected call order is Initialize, then LoadExtension, then Register or one of the Create
 * exports, then per-instance callbacks, and finally the matching Destroy export. Application
 * callbacks count ActiveCallbackDepth, so a Destroy that arrives while a callback runs is only
 * recorded and is finished by that callback's epilogue. The exports turn exceptions into integer
 * status codes instead of letting them cross back into native code.
 */
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Linq;
using System.IO;
using System.Runtime.CompilerServices;
using RalmeDor.ManagedSdk;
using System.Text;
using System.Collections.ObjectModel;

namespace RalmeDor.ManagedRuntime;

public static partial class NativeExports
{
    /// <summary>
    /// Guards the handle tables, the handle counters and the pending UI work-item table; in this
    /// file it is held only around lookups and updates, never while extension code runs.
    /// </summary>
    private static readonly object SyncRoot = new();
    /// <summary>
    /// Maps an extension handle to its load context, entry type and kind; filled by
    /// LoadExtensionCore and read by the Create*Extension helpers each time a new extension object
    /// is needed.
    /// </summary>
    private static readonly Dictionary<ulong, LoadedExtension> Extensions = [];
    /// <summary>
    /// Live application instances keyed by instance handle; an entry is added by CreateCore after a
    /// successful Initialize and removed by Destroy before teardown starts.
    /// </summary>
    private static readonly Dictionary<ulong, ManagedInstance> Instances = [];
    /// <summary>
    /// File-property instances share _nextInstanceHandle with Instances and ThumbnailInstances, so
    /// a given handle value appears in at most one of the three tables.
    /// </summary>
    private static readonly Dictionary<ulong, ManagedFilePropertyInstance> FilePropertyInstances = [];
    /// <summary>
    /// Thumbnail-provider instances, filled by CreateThumbnailProviderCore and removed by
    /// DestroyThumbnailProviderCore.
    /// </summary>
    private static readonly Dictionary<ulong, ManagedThumbnailInstance> ThumbnailInstances = [];
    /// <summary>
    /// Queued UI work items keyed by work-item id; an item leaves this table exactly once, either
    /// when ExecuteUiWorkItem runs it or when a cancel path removes it, and the owning instance
    /// keeps a mirror of its ids in PendingUiWorkItemIds.
    /// </summary>
    private static readonly Dictionary<ulong, PendingUiWorkItem> PendingUiWorkItems = [];
    /// <summary>
    /// Copy of the host's function table taken once by Initialize; every native service call in
    /// this file, and the Services accessor used by nested types, reads it.
    /// </summary>
    private static NativeHostServices _services;
    /// <summary>
    /// Written with Volatile.Write after _services is stored, so LoadExtensionCore's Volatile.Read
    /// that sees true also sees the stored table.
    /// </summary>
    private static bool _initialized;
    /// <summary>
    /// Pre-incremented before use, so the first extension handle is 1 and 0 stays free as the value
    /// written to the out pointer on failure.
    /// </summary>
    private static ulong _nextExtensionHandle;
    /// <summary>
    /// One counter for application, file-property and thumbnail instances; pre-increment makes 1
    /// the first handle and keeps 0 as the failure value.
    /// </summary>
    private static ulong _nextInstanceHandle;
    private static ulong _nextUiWorkItemId;

    // The native ABI supports version 24 only. NativeHostServices.Size must equal
    // this exact version's layout, so a service-only addition must bump the ABI.
    private const uint SupportedAbiVersion = 24;
    /// <summary>
    /// Each Expected*Size value is compared with sizeof of the matching interop struct in
    /// Initialize; any mismatch on the managed side fails initialization with code 1 before the
    /// host table is read further.
    /// </summary>
    private const uint ExpectedHostServicesSize = 608;
    private const uint ExpectedKeyboardShortcutSize = 16;
    private const uint ExpectedHostInformationSize = 40;
    private const uint ExpectedHostEventSize = 16;
    private const uint ExpectedFileHandlerInvocationSize = 48;
    private const uint ExpectedContextMenuInvocationSize = 32;
    private const uint ExpectedTabContextMenuInvocationSize = 40;
    private const uint ExpectedPanelFileItemSnapshotSize = 64;
    private const uint ExpectedRuntimeFileInfoSize = 48;
    private const uint ExpectedPanelSnapshotSize = 96;
    private const uint ExpectedPanelTabSnapshotSize = 32;
    private const uint ExpectedVisualThemeSize = 80;
    private const uint ExpectedCustomCommandArgumentSize = 32;
    private const uint ExpectedCustomCommandInvocationSize = 104;
    private const uint ExpectedScriptValueSize = 40;
    private const uint ExpectedScriptFunctionInvocationSize = 72;
    private const uint ExpectedFilePropertyDefinitionSize = 104;
    private const uint ExpectedFilePropertyOpenInvocationSize = 88;
    private const uint ExpectedFilePropertyInvocationSize = 120;
    private const uint ExpectedFilePropertyFormatInvocationSize = 40;
    private const uint ExpectedFilePropertyExecuteInvocationSize = 112;
    private const uint ExpectedCloseInvocationSize = 8;
    private const uint ExpectedThumbnailInvocationSize = 32;
    private const uint ExpectedThumbnailResultSize = 24;
    /// <summary>
    /// Kind codes passed to LoadExtension; they choose the interface the entry type must implement,
    /// and each Create*Extension helper refuses a handle loaded with a different kind.
    /// </summary>
    private const uint ExtensionKindApplication = 1;
    private const uint ExtensionKindFileProperties = 2;
    private const uint ExtensionKindThumbnailProvider = 3;
    /// <summary>
    /// Limits thumbnail width and height; at the maximum the pixel buffer is 2048 × 2048 × 4 =
    /// 16,777,216 bytes, so the checked int products in GetThumbnailCore stay far from overflow.
    /// </summary>
    private const int MaximumThumbnailDimension = 2048;
    /// <summary>
    /// Path length limit for thumbnail paths, also reused as the limit for the tab path in tab
    /// context-menu invocations.
    /// </summary>
    private const int MaximumThumbnailPathCharacters = 32767;
    /// <summary>
    /// RequestKind values in GetFileProperty: 1 asks GetValue for a typed raw value, 2 asks
    /// GetDisplayValue for a string; anything else is rejected with 1.
    /// </summary>
    private const uint FilePropertyRequestRaw = 1;
    private const uint FilePropertyRequestDisplay = 2;
    /// <summary>
    /// Bits written to *result by ExecuteFileProperty; RefreshItem is only ever sent together with
    /// Handled, giving 3.
    /// </summary>
    private const uint FilePropertyExecuteHandled = 1;
    private const uint FilePropertyExecuteRefreshItem = 2;
    /// <summary>
    /// CanClose flag bits; SupportedCloseFlags is 1 | 2 | 4 = 7, and any other bit set makes
    /// CanClose return 1 with *canClose left at 1.
    /// </summary>
    private const uint CloseShutdown = 1;
    private const uint CloseDoNotAsk = 2;
    private const uint CloseMany = 4;
    private const uint SupportedCloseFlags = CloseShutdown | CloseDoNotAsk | CloseMany;
    /// <summary>
    /// Limit for file-property string values sent back through CompleteFileProperty; 511
    /// characters, checked before the host is called.
    /// </summary>
    private const int MaximumFilePropertyTextCharacters = 511;
    /// <summary>
    /// Command-state bits written by QueryCommandState; the high Provided bit marks an answer that
    /// came from an ICommandStateProvider rather than the default.
    /// </summary>
    private const uint CommandStateEnabled = 1;
    private const uint CommandStateChecked = 2;
    private const uint CommandStateProvided = 0x80000000;
    /// <summary>
    /// Context-menu state bits; the defaults written before any check are Visible | Enabled = 3,
    /// and Provided is added only when the extension answered.
    /// </summary>
    private const uint ContextStateVisible = 1;
    private const uint ContextStateEnabled = 2;
    private const uint ContextStateChecked = 4;
    private const uint ContextStateProvided = 0x80000000;
    /// <summary>
    /// Context-menu invocation flags; SupportedContextInvocationFlags = 15, and the tab variants
    /// accept only Background and Files.
    /// </summary>
    private const uint ContextInvocationBackground = 1;
    private const uint ContextInvocationFiles = 2;
    private const uint ContextInvocationFolders = 4;
    private const uint ContextInvocationPathsTruncated = 8;
    private const uint SupportedContextInvocationFlags = ContextInvocationBackground | ContextInvocationFiles |
                                                         ContextInvocationFolders | ContextInvocationPathsTruncated;
    /// <summary>
    /// Argument flag: bit 1 marks a custom-command argument that was passed as a true switch; any
    /// other bit is rejected.
    /// </summary>
    private const uint CustomArgumentTrue = 1;
    private const uint CustomContentItemsTruncated = 1;
    /// <summary>
    /// NativePanelFileItemSnapshot.Flags bits mapped to the directory, virtual and remote booleans
    /// of a PanelFileItemSnapshot.
    /// </summary>
    private const uint FileItemDirectory = 1;
    private const uint FileItemVirtual = 2;
    private const uint FileItemRemote = 4;
    /// <summary>
    /// Custom-command limits: at most 64 arguments, 1024 delivered items and 1,048,576 characters
    /// in the shared item-text block; argument values and the script result are each capped at
    /// 65,536 characters.
    /// </summary>
    private const uint MaximumCustomCommandArguments = 64;
    private const uint MaximumCustomCommandItems = 1024;
    private const uint MaximumCustomCommandItemCharacters = 1024 * 1024;
    private const int MaximumCustomCommandTextCharacters = 65536;
    private const int MaximumCustomCommandScriptResultCharacters = 65536;
    /// <summary>
    /// Script-function limits; MaximumScriptCharacters caps both the incoming text block and the
    /// total text of a result, counted across all of its strings.
    /// </summary>
    private const int MaximumScriptFunctionParameters = 32;
    private const int MaximumScriptArrayElements = 4096;
    private const int MaximumScriptCharacters = 1024 * 1024;
    /// <summary>
    /// File-handler limits; the context-menu validation reuses MaximumFileHandlerOptions (256) as
    /// its path-count cap and MaximumFileHandlerCharacters as its path-text cap.
    /// </summary>
    private const uint MaximumFileHandlerPaths = 1024;
    private const uint MaximumFileHandlerOptions = 256;
    private const uint MaximumFileHandlerCharacters = 1024 * 1024;
    /// <summary>
    /// Payload types accepted by FormatFileProperty: 2 formats the Number field, 3 formats the Real
    /// field.
    /// </summary>
    private const uint FilePropertyValuePayloadNumber = 2;
    private const uint FilePropertyValuePayloadReal = 3;
    /// <summary>
    /// Host event kinds decoded in DispatchHostEvent; kind 4 is coalesced through a UI work item,
    /// the others are delivered synchronously.
    /// </summary>
    private const uint HostEventThemeChanged = 1;
    private const uint HostEventSettingsChanged = 2;
    private const uint HostEventActivationChanged = 3;
    private const uint HostEventPanelStateChanged = 4;
    private const uint HostEventFileOperationCompleted = 5;
    /// <summary>
    /// Panel event flags: the low five bits (0x1F) hold the change kind, bit 16 the left side and
    /// bit 17 the right side, so PanelStateChangeRequestedFlags = 0x3001F lists every bit a panel
    /// event may carry.
    /// </summary>
    private const uint PanelChangeKindMask = 0x1F;
    private const uint PanelEventLeftSide = 0x10000;
    private const uint PanelEventRightSide = 0x20000;
    private const uint PanelStateChangeRequestedFlags = PanelChangeKindMask | PanelEventLeftSide | PanelEventRightSide;
    /// <summary>
    /// Valid PanelSide values for tab context-menu invocations; any other value is rejected before
    /// a string is read.
    /// </summary>
    private const uint PanelSideLeft = 1;
    private const uint PanelSideRight = 2;
    /// <summary>
    /// Raw script value codes accepted as a declared return type by IsSupportedScriptReturnType: 0,
    /// 1, 2 and 4.
    /// </summary>
    private const uint ScriptValueNone = 0;
    private const uint ScriptValueString = 1;
    private const uint ScriptValueNumber = 2;
    private const uint ScriptValueArray = 4;
    /// <summary>
    /// Process-wide operation-id counter incremented with Interlocked by every instance's
    /// BeginFileOperation, so ids are unique across instances; the first id is 1, and
    /// CompleteFileOperation rejects 0.
    /// </summary>
    private static long _nextFileOperationId;
    /// <summary>
    /// Read by nested types such as NativeExtensionLifetime to reach the host table stored by
    /// Initialize.
    /// </summary>
    internal static NativeHostServices Services => _services;

    /// <summary>
    /// Returns 1 for a layout, size or ABI mismatch, 2 when a required host function is missing, 3
    /// when validation or logging throws, and 0 on success or when already initialized; a second
    /// call keeps the first table.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int Initialize(NativeHostServices* services, nint callContext)
    {
        // The sizeof comparisons are constants and come first; only then is the host pointer
        // null-checked and read. Size may exceed 608, so a host reporting 616 still passes this
        // check, but AbiVersion must equal 24 exactly.
        if (sizeof(NativeHostServices) != ExpectedHostServicesSize ||
            sizeof(NativeKeyboardShortcut) != ExpectedKeyboardShortcutSize ||
            sizeof(NativeHostInformation) != ExpectedHostInformationSize ||
            sizeof(NativeHostEvent) != ExpectedHostEventSize ||
            sizeof(NativeFileHandlerInvocation) != ExpectedFileHandlerInvocationSize ||
            sizeof(NativeContextMenuInvocation) != ExpectedContextMenuInvocationSize ||
            sizeof(NativeTabContextMenuInvocation) != ExpectedTabContextMenuInvocationSize ||
            sizeof(NativePanelFileItemSnapshot) != ExpectedPanelFileItemSnapshotSize ||
            sizeof(NativeRuntimeFileInfo) != ExpectedRuntimeFileInfoSize ||
            sizeof(NativePanelSnapshot) != ExpectedPanelSnapshotSize ||
            sizeof(NativePanelTabSnapshot) != ExpectedPanelTabSnapshotSize ||
            sizeof(NativeVisualTheme) != ExpectedVisualThemeSize ||
            sizeof(NativeCustomCommandArgument) != ExpectedCustomCommandArgumentSize ||
            sizeof(NativeCustomCommandInvocation) != ExpectedCustomCommandInvocationSize ||
            sizeof(NativeScriptValue) != ExpectedScriptValueSize ||
            sizeof(NativeScriptFunctionInvocation) != ExpectedScriptFunctionInvocationSize ||
            sizeof(NativeFilePropertyDefinition) != ExpectedFilePropertyDefinitionSize ||
            sizeof(NativeFilePropertyOpenInvocation) != ExpectedFilePropertyOpenInvocationSize ||
            sizeof(NativeFilePropertyInvocation) != ExpectedFilePropertyInvocationSize ||
            sizeof(NativeFilePropertyFormatInvocation) != ExpectedFilePropertyFormatInvocationSize ||
            sizeof(NativeFilePropertyExecuteInvocation) != ExpectedFilePropertyExecuteInvocationSize ||
            sizeof(NativeCloseInvocation) != ExpectedCloseInvocationSize ||
            sizeof(NativeThumbnailInvocation) != ExpectedThumbnailInvocationSize ||
            sizeof(NativeThumbnailResult) != ExpectedThumbnailResultSize ||
            services == null ||
            services->Size < ExpectedHostServicesSize ||
            services->AbiVersion != SupportedAbiVersion)
        {
            return 1;
        }

        // Every function pointer this runtime may call must be present; one missing entry returns
        // 2 and nothing is stored, so later calls through _services can rely on non-null pointers.
        if (services->Log == null ||
            services->BeginCommandRegistration == null ||
            services->DefineCommand == null ||
            services->EndCommandRegistration == null ||
            services->ShowMessage == null ||
            services->GetHostInformation == null ||
            services->GetPanelSnapshot == null ||
            services->ReadSettings == null ||
            services->WriteSettings == null ||
            services->DeleteSettings == null ||
            services->Confirm == null ||
            services->SetClipboardText == null ||
            services->PostUiWorkItem == null ||
            services->DefineGlobalKeyboardBinding == null ||
            services->DefineMenuPlacement == null ||
            services->PanelAction == null ||
            services->RunUserCommand == null ||
            services->TranslateText == null ||
            services->DefineCustomCommand == null ||
            services->DefineCustomCommandOption == null ||
            services->CompleteCustomCommand == null ||
            services->DefineScriptFunction == null ||
            services->CompleteScriptFunction == null ||
            services->BeginFilePropertyRegistration == null ||
            services->DefineFileProperty == null ||
            services->EndFilePropertyRegistration == null ||
            services->IsFilePropertyCancellationRequested == null ||
            services->CompleteFileProperty == null ||
            services->LaunchTarget == null ||
            services->GetLanguageText == null ||
            services->PutLanguageText == null ||
            services->GetPanelText == null ||
            services->ShowPanelPath == null ||
            services->ReadApplicationConfig == null ||
            services->WriteApplicationConfig == null ||
            services->ApplicationConfigState == null ||
            services->ReadSessionConfig == null ||
            services->WriteSessionConfig == null ||
            services->ClearSessionConfig == null ||
            services->ShowFileDialog == null ||
            services->GetClipboardFiles == null ||
            services->SetClipboardFiles == null ||
            services->ShowTextPrompt == null ||
            services->ShowFolderPicker == null ||
            services->GetWindowOwner == null ||
            services->RegisterWindow == null ||
            services->UnregisterWindow == null ||
            services->GetHostPath == null ||
            services->DefineKeyboardContext == null ||
            services->DefineScopedKeyboardBinding == null ||
            services->RegisterWindowWithKeyboardContext == null ||
            services->DefineFileHandler == null ||
            services->DefineMenuEntry == null ||
            services->CreateProgress == null ||
            services->UpdateProgress == null ||
            services->CloseProgress == null ||
            services->DefineCommandIcon == null ||
            services->GetVisualTheme == null ||
            services->GetPanelTabs == null ||
            services->SetPanelSelection == null ||
            services->StartFileOperation == null ||
            services->RequestCommandStateRefresh == null ||
            services->StartTrackedFileOperation == null ||
            services->CancelTrackedFileOperation == null ||
            services->NotifyFileSystemChange == null ||
            services->GetRuntimeFileInfo == null ||
            services->ReadRuntimeFile == null ||
            services->GetClipboardText == null ||
            services->ShowMessageBox == null ||
            services->OpenRuntimeFile == null ||
            services->CloseRuntimeFile == null ||
            services->CreateFolder == null ||
            services->SetStatusText == null ||
            services->ShowInfoTip == null ||
            services->GetFileOperationEvent == null)
        {
            return 2;
        }

        try
        {
            // Concurrent or repeated Initialize calls are serialized here; only the first stores
            // the table, and later ones return 0 without replacing it.
            lock (SyncRoot)
            {
                if (_initialized)
                {
                    return 0;
                }

                // Runs before any state is stored, so if it throws, _initialized stays false, the
                // catch returns 3, and a later Initialize can try again.
                ExtensionLoadContext.ValidateSharedSdkReference(typeof(NativeExports).Assembly);
                // Copies the table by value; later changes the host makes to its own struct are
                // not seen.
                _services = *services;
                Volatile.Write(ref _initialized, true);
            }

            Log(callContext, ExtensionLogLevel.Information,
                "Managed extension runtime initialized through hostfxr.");
            return 0;
        }
        catch (Exception exception)
        {
            // Receives the raw services pointer because the failure may have happened before
            // _services was stored.
            TryLogInitializationException(services, callContext, exception);
            return 3;
        }
    }

    /// <summary>
    /// Thin boundary wrapper: anything that escapes the Core method clears the out handle and
    /// returns 2, the same code the Core uses for its own failures.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int LoadExtension(
        nint callContext,
        char* extensionAssemblyPath,
        int extensionAssemblyPathLength,
        char* entryTypeName,
        int entryTypeNameLength,
        uint extensionKind,
        ulong* extensionHandle)
    {
        try
        {
            return LoadExtensionCore(callContext, extensionAssemblyPath,
                extensionAssemblyPathLength, entryTypeName, entryTypeNameLength, extensionKind,
                extensionHandle);
        }
        catch (Exception exception)
        {
            if (extensionHandle != null)
            {
                *extensionHandle = 0;
            }

            TryLogException(callContext, nameof(LoadExtension) + " boundary", exception);
            return 2;
        }
    }

    /// <summary>
    /// Returns 1 for a null out pointer; otherwise writes 0 first, so every failure path leaves 0
    /// in *extensionHandle, and returns 2 on any failure and 0 on success.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int LoadExtensionCore(
        nint callContext,
        char* extensionAssemblyPath,
        int extensionAssemblyPathLength,
        char* entryTypeName,
        int entryTypeNameLength,
        uint extensionKind,
        ulong* extensionHandle)
    {
        if (extensionHandle == null)
        {
            return 1;
        }

        *extensionHandle = 0;
        // Owned by this method until it is stored in Extensions; the finally unloads it whenever
        // ownership was not handed over.
        ExtensionLoadContext? loadContext = null;
        try
        {
            // A load before Initialize has completed throws here and ends as logged code 2.
            if (!Volatile.Read(in _initialized))
            {
                throw new InvalidOperationException("The managed runtime is not initialized.");
            }

            // GetFullPath resolves a relative path against the process's current directory; an
            // empty string throws ArgumentException, which also ends as code 2.
            var assemblyPath = Path.GetFullPath(ReadString(
                extensionAssemblyPath, extensionAssemblyPathLength));
            var typeName = ReadString(entryTypeName, entryTypeNameLength);
            // The path must name an existing file; a missing assembly throws
            // FileNotFoundException, which is logged and returned as 2.
            if (!Path.IsPathFullyQualified(assemblyPath) || !File.Exists(assemblyPath))
            {
                throw new FileNotFoundException("Managed extension assembly was not found.",
                    assemblyPath);
            }

            if (string.IsNullOrWhiteSpace(typeName))
            {
                throw new InvalidOperationException("Managed extension entry type is empty.");
            }

            // Each load gets its own ExtensionLoadContext, so loading the same path twice yields
            // two contexts and two distinct handles.
            loadContext = new ExtensionLoadContext(assemblyPath);
            var assembly = loadContext.LoadFromAssemblyPath(assemblyPath);
            // The extension assembly's SDK reference is checked the same way as the runtime's own
            // in Initialize, before any type in it is resolved.
            ExtensionLoadContext.ValidateSharedSdkReference(assembly);
            // Case-sensitive lookup with throwOnError, so a wrong type name throws instead of
            // returning null, which is why the null-forgiving operator holds.
            var entryType = assembly.GetType(typeName, throwOnError: true, ignoreCase: false)!;
            // Maps the native kind to the interface the entry type must implement; an unknown kind
            // throws before any type check.
            var expectedInterface = extensionKind switch
            {
                ExtensionKindApplication => typeof(IApplicationExtension),
                ExtensionKindFileProperties => typeof(IFilePropertyProviderExtension),
                ExtensionKindThumbnailProvider => typeof(IThumbnailProviderExtension),
                _ => throw new InvalidOperationException(
                    "The native extension kind is unsupported.")
            };
            // IsAbstract is also true for interfaces, so an interface type that extends the
            // expected one is refused along with abstract classes.
            if (!expectedInterface.IsAssignableFrom(entryType) || entryType.IsAbstract)
            {
                throw new InvalidOperationException(
                    $"{typeName} does not implement {expectedInterface.Name}.");
            }

            // The Create*Extension helpers instantiate through Activator.CreateInstance, which
            // needs this public parameterless constructor; checking now makes its absence fail the
            // load instead of every later create.
            if (entryType.GetConstructor(Type.EmptyTypes) == null)
            {
                throw new InvalidOperationException(
                    $"{typeName} must have a public parameterless constructor.");
            }

            // Handle allocation and the table insert happen under the global lock; setting
            // loadContext to null hands ownership to the table so the finally does not unload it.
            lock (SyncRoot)
            {
                var handle = ++_nextExtensionHandle;
                Extensions.Add(handle, new(loadContext, entryType, extensionKind));
                *extensionHandle = handle;
                loadContext = null;
            }

            Log(callContext, ExtensionLogLevel.Information,
                $"Managed extension loaded {typeName} from {assemblyPath}.");
            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(LoadExtension), exception);
            return 2;
        }
        finally
        {
            // Runs only when the load failed after the context was created; on success loadContext
            // is null and the context stays alive in Extensions.
            loadContext?.Unload();
        }
    }

    /// <summary>
    /// Boundary wrapper that logs anything escaping RegisterCore and returns 1, the same code
    /// RegisterCore uses for failure.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int Register(ulong extensionHandle, nint callContext)
    {
        try
        {
            return RegisterCore(extensionHandle, callContext);
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(Register) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Creates a short-lived extension object only for registration: it registers through a
    /// NativeRegistrationHost, Commit sends the result to the host, and the object is disposed
    /// afterwards whether or not registration worked. Instances created later by Create are
    /// separate objects.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RegisterCore(ulong extensionHandle, nint callContext)
    {
        NativeRegistrationHost? registration = null;
        IApplicationExtension? extension = null;
        try
        {
            // Sets the default UI culture from the call context before any extension code,
            // including the constructor, runs.
            HostUiLanguage.ApplyDefaultUiCulture(callContext);
            extension = CreateApplicationExtension(extensionHandle);
            registration = new NativeRegistrationHost(callContext);
            extension.Register(registration);
            // Commit is told which optional handler interfaces the entry type implements: custom
            // commands, script functions and file handling.
            registration.Commit(extension is ICustomCommandHandler, extension is IScriptFunctionHandler,
                extension is IFileHandler);
            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(Register), exception);
            return 1;
        }
        finally
        {
            // Invalidating the host after the call keeps a registration object that the extension
            // may still hold from reaching the host later.
            registration?.Invalidate();
            DisposeSafely(extension, callContext, nameof(Register) + " disposal");
        }
    }

    /// <summary>
    /// Boundary wrapper: clears the out handle and returns 1 when something escapes CreateCore.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int Create(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        try
        {
            return CreateCore(extensionHandle, callContext, instanceHandle);
        }
        catch (Exception exception)
        {
            if (instanceHandle != null)
            {
                *instanceHandle = 0;
            }

            TryLogException(callContext, nameof(Create) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Returns 1 for a null out pointer, 2 when the extension's Initialize returns false, 3 on an
    /// exception and 0 with a new handle on success. Nulling instance and extension under the lock
    /// marks success; while they are still set, the finally tears the instance down and disposes
    /// the extension.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int CreateCore(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        if (instanceHandle == null)
        {
            return 1;
        }

        *instanceHandle = 0;
        NativeExtensionContext? context = null;
        IApplicationExtension? extension = null;
        ManagedInstance? instance = null;
        try
        {
            extension = CreateApplicationExtension(extensionHandle);
            // The instance owns the UI dispatcher, window service and lifetime handed to the
            // extension through the context below.
            instance = new ManagedInstance(extension, callContext);
            context = new NativeExtensionContext(
                instance,
                callContext,
                instance.UiDispatcher,
                instance.WindowService,
                instance.Lifetime);

            // A false result returns 2; the finally below then runs the full teardown because
            // instance is still set.
            if (!extension.Initialize(context))
            {
                return 2;
            }

            // Handle allocation, table insert and the transfer of ownership happen together under
            // the global lock, so a handle is never visible without its instance.
            lock (SyncRoot)
            {
                var handle = ++_nextInstanceHandle;
                Instances.Add(handle, instance);
                *instanceHandle = handle;
                instance = null;
                extension = null;
            }

            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(Create), exception);
            return 3;
        }
        finally
        {
            // The context is invalidated on every path, including success; an extension that keeps
            // it beyond Initialize cannot call the host through it.
            context?.Invalidate();
            // The native host accepted a non-zero handle only on successful
            // Initialize. Any managed-initialize failure aborts before that
            // handle becomes visible, so this path never calls Shutdown.
            // Release an instance's retained delegates, events, and remaining
            // pseudo-window ports if managed initialization threw or rejected
            // its instance without another destroy cycle.
            if (instance is not null)
            {
                // Same teardown order as CompleteDestroy without the Shutdown call: stop
                // background work, fail queued UI work, cancel file operations, close windows,
                // wait for tasks, close progress windows, switch off native services, then stop
                // the logger.
                instance.Lifetime.BeginStopping();
                CancelPendingUiWork(instance,
                    new ObjectDisposedException(nameof(IUiDispatcher)));
                CancelPendingFileOperations(instance);
                instance.WindowService.CloseAll();
                instance.Lifetime.WaitForTrackedTasks();
                instance.Lifetime.CloseProgressWindows();
                DeactivateNativeServices(instance);
                instance.Lifetime.Deactivate();
            }

            // On success extension is null here, so only a rejected or failed extension is
            // disposed.
            DisposeSafely(extension, callContext, nameof(Create) + " disposal");
        }
    }

    /// <summary>
    /// Boundary wrapper that logs an escaping exception and returns 1.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int RegisterFileProperties(ulong extensionHandle, nint callContext)
    {
        try
        {
            return RegisterFilePropertiesCore(extensionHandle, callContext);
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(RegisterFileProperties) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Same flow as RegisterCore for file-property providers: a temporary extension registers
    /// through its own registration host, Commit sends the result, and the host is invalidated and
    /// the object disposed on every path. Commit takes no capability flags here.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int RegisterFilePropertiesCore(ulong extensionHandle, nint callContext)
    {
        NativeFilePropertyRegistrationHost? registration = null;
        IFilePropertyProviderExtension? extension = null;
        try
        {
            HostUiLanguage.ApplyDefaultUiCulture(callContext);
            extension = CreateFilePropertyExtension(extensionHandle);
            registration = new NativeFilePropertyRegistrationHost(callContext);
            extension.Register(registration);
            registration.Commit();
            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(RegisterFileProperties), exception);
            return 1;
        }
        finally
        {
            registration?.Invalidate();
            // Disposes the registration-only object whether or not registration succeeded.
            DisposeSafely(extension, callContext, "File-property registration disposal");
        }
    }

    /// <summary>
    /// Boundary wrapper: clears the out handle and returns 1 when CreateFilePropertyProviderCore
    /// throws.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int CreateFilePropertyProvider(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        try
        {
            return CreateFilePropertyProviderCore(extensionHandle, callContext, instanceHandle);
        }
        catch (Exception exception)
        {
            if (instanceHandle != null)
            {
                *instanceHandle = 0;
            }

            TryLogException(callContext, nameof(CreateFilePropertyProvider) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Returns 1 for a null out pointer, 2 when Initialize returns false, 3 on an exception and 0
    /// with a handle on success; the extension is disposed unless ownership moved into
    /// FilePropertyInstances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int CreateFilePropertyProviderCore(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        if (instanceHandle == null)
        {
            return 1;
        }

        *instanceHandle = 0;
        NativeFilePropertyProviderContext? context = null;
        IFilePropertyProviderExtension? extension = null;
        try
        {
            extension = CreateFilePropertyExtension(extensionHandle);
            // The second argument is false here and in every other provider call except
            // ExecuteFileProperty, whose summary says only that call's context may launch.
            context = new NativeFilePropertyProviderContext(callContext, false);
            if (!extension.Initialize(context))
            {
                return 2;
            }

            // The instance is built only after Initialize returns true, so a rejected provider
            // needs nothing but disposal of its extension.
            var instance = new ManagedFilePropertyInstance(extension, callContext);
            lock (SyncRoot)
            {
                var handle = ++_nextInstanceHandle;
                FilePropertyInstances.Add(handle, instance);
                *instanceHandle = handle;
                extension = null;
            }

            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(CreateFilePropertyProvider), exception);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            DisposeSafely(extension, callContext,
                "File-property provider creation disposal");
        }
    }

    /// <summary>
    /// Writes whether the provider opened the item into *opened; returns 1 for invalid input or an
    /// inactive or destroyed instance, 2 when the provider throws, and 0 otherwise, including for a
    /// disabled provider whose *opened stays 0.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int OpenFilePropertyProvider(
        ulong instanceHandle,
        nint callContext,
        NativeFilePropertyOpenInvocation* invocation,
        int* opened)
    {
        if (opened == null)
        {
            return 1;
        }

        *opened = 0;
        NativeFilePropertyProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            // Size may be larger than the managed struct but not smaller, and the reserved fields
            // must be zero.
            if (invocation == null ||
                invocation->Size < (uint)sizeof(NativeFilePropertyOpenInvocation) ||
                invocation->Reserved != 0 ||
                invocation->CharactersReserved != 0)
            {
                return 1;
            }

            // An unknown handle throws; health is still null then, so RecordProviderFailure only
            // logs and counts nothing.
            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            // A provider disabled by repeated failures answers success without calling extension
            // code, leaving *opened at 0.
            if (IsProviderDisabled(health))
            {
                return 0;
            }

            // NativeServiceLock is taken before SyncRoot, the same order
            // DestroyFilePropertyProvider uses, so destruction waits for a running call and calls
            // on one instance never overlap.
            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    context = new NativeFilePropertyProviderContext(callContext, false);
                    // The item snapshot is read from host memory while the locks are held, before
                    // any timing starts.
                    var item = NativeFilePropertySnapshots.Read(
                        in invocation->Item,
                        invocation->ItemCharacters,
                        invocation->ItemCharacterCount);
                    // The timestamp is taken just before the extension call, so parsing time does
                    // not count toward the two-second slow-call warning.
                    started = Stopwatch.GetTimestamp();
                    *opened = instance.Extension.Open(item, context) ? 1 : 0;
                    // A successful call resets the consecutive-failure counter that disables the
                    // provider after three failures in a row.
                    RecordProviderSuccess(health, callContext, "file-property Open", started);
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property Open", exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Calls the provider's Close with a fresh context; returns 1 when the instance is inactive or
    /// destroyed, 2 when the provider throws, and 0 otherwise. Unlike Open, it does not skip a
    /// disabled provider.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int CloseFilePropertyProvider(ulong instanceHandle, nint callContext)
    {
        NativeFilePropertyProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    context = new NativeFilePropertyProviderContext(callContext, false);
                    started = Stopwatch.GetTimestamp();
                    instance.Extension.Close(context);
                    RecordProviderSuccess(health, callContext, "file-property Close", started);
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property Close", exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Fetches one property value. Input that fails validation returns 1 without answering the
    /// result slot; every later path answers it through CompleteFilePropertyResult, with no value
    /// when the provider is disabled, inactive, destroyed, canceled or failing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int GetFileProperty(
        ulong instanceHandle,
        nint callContext,
        nint resultContext,
        NativeFilePropertyInvocation* invocation)
    {
        NativeFilePropertyProviderContext? context = null;
        NativeFilePropertyCancellation? cancellation = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            // A zero result context or an unknown request kind is refused before any string is
            // read.
            if (resultContext == 0 ||
                invocation == null ||
                invocation->Size < (uint)sizeof(NativeFilePropertyInvocation) ||
                invocation->Reserved != 0 ||
                invocation->PropertyIdReserved != 0 ||
                invocation->CharactersReserved != 0 ||
                (invocation->RequestKind != FilePropertyRequestRaw &&
                 invocation->RequestKind != FilePropertyRequestDisplay))
            {
                return 1;
            }

            // Property ids must be 1 to 128 characters with no NUL, and ExpectedType must be a
            // defined FilePropertyDataType value.
            var propertyId = ReadString(invocation->PropertyId, invocation->PropertyIdLength);
            if (propertyId.Length is > 128 or 0 || propertyId.Contains('\0') ||
                !Enum.IsDefined(typeof(FilePropertyDataType), (int)invocation->ExpectedType))
            {
                return 1;
            }

            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            // A disabled provider is answered with no value, and the host's acceptance of that
            // answer decides the return code.
            if (IsProviderDisabled(health))
            {
                return CompleteFilePropertyResult(resultContext, null);
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return CompleteFilePropertyResult(resultContext, null);
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return CompleteFilePropertyResult(resultContext, null);
                    }

                    context = new NativeFilePropertyProviderContext(callContext, false);
                    // Wraps the host's cancellation context for the request; it is invalidated in
                    // the finally, so the provider cannot poll it after the call.
                    cancellation = new NativeFilePropertyCancellation(
                        invocation->CancellationContext);
                    var item = NativeFilePropertySnapshots.Read(
                        in invocation->Item,
                        invocation->ItemCharacters,
                        invocation->ItemCharacterCount);
                    var request = new FilePropertyRequest(propertyId, item, cancellation);
                    started = Stopwatch.GetTimestamp();
                    FilePropertyValue? value;
                    // A display request always answers a String value, whatever ExpectedType says;
                    // a raw request must return a value whose DataType matches ExpectedType or no
                    // value at all.
                    if (invocation->RequestKind == FilePropertyRequestDisplay)
                    {
                        var displayValue = instance.Extension.GetDisplayValue(request, context);
                        value = displayValue is null
                            ? null
                            : FilePropertyValue.FromString(displayValue);
                    }
                    else
                    {
                        value = instance.Extension.GetValue(request, context);
                        // A type mismatch throws; the catch then counts a provider failure and
                        // answers with no value.
                        if (value is not null && (uint)value.DataType != invocation->ExpectedType)
                        {
                            throw new InvalidOperationException(
                                "The managed file-property value type does not match its definition.");
                        }
                    }

                    RecordProviderSuccess(health, callContext, "file-property value", started);
                    // If this completion throws because the text breaks the limits, the catch
                    // below counts a failure and answers again with no value.
                    return CompleteFilePropertyResult(resultContext, value);
                }
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is answered with no value and neither logged nor counted as a failure.
            return CompleteFilePropertyResult(resultContext, null);
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property value", exception);
            // The slot is answered even on failure, but the status of that answer is ignored and 2
            // is returned.
            CompleteFilePropertyResult(resultContext, null);
            return 2;
        }
        finally
        {
            cancellation?.Invalidate();
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Asks the provider to format a number or real value for display; input that fails validation
    /// returns 1 without answering, and every later path answers the slot, with no value when
    /// disabled, inactive, destroyed or failing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int FormatFileProperty(
        ulong instanceHandle,
        nint callContext,
        nint resultContext,
        NativeFilePropertyFormatInvocation* invocation)
    {
        NativeFilePropertyProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            // Only payload types 2 (Number) and 3 (Real) can be formatted; any other type is
            // refused.
            if (resultContext == 0 ||
                invocation == null ||
                invocation->Size < (uint)sizeof(NativeFilePropertyFormatInvocation) ||
                invocation->Reserved != 0 ||
                invocation->ValueType is not FilePropertyValuePayloadNumber and
                    not FilePropertyValuePayloadReal)
            {
                return 1;
            }

            var propertyId = ReadString(invocation->PropertyId, invocation->PropertyIdLength);
            // Property id limits are the same as in GetFileProperty: 1 to 128 characters without
            // NUL.
            if (propertyId.Length is > 128 or 0 || propertyId.Contains('\0'))
            {
                return 1;
            }

            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            if (IsProviderDisabled(health))
            {
                return CompleteFilePropertyResult(resultContext, null);
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return CompleteFilePropertyResult(resultContext, null);
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return CompleteFilePropertyResult(resultContext, null);
                    }

                    context = new NativeFilePropertyProviderContext(callContext, false);
                    // Only the field matching the payload type is read; the other field of the
                    // invocation is ignored.
                    var value = invocation->ValueType == FilePropertyValuePayloadNumber
                        ? FilePropertyValue.FromNumber(invocation->Number)
                        : FilePropertyValue.FromDouble(invocation->Real);
                    started = Stopwatch.GetTimestamp();
                    var formatted = instance.Extension.FormatDisplayValue(propertyId, value, context);
                    RecordProviderSuccess(health, callContext, "file-property formatting", started);
                    // A null formatted string is answered as no value; otherwise it goes back as a
                    // String, subject to the 511-character and NUL checks.
                    return CompleteFilePropertyResult(
                        resultContext,
                        formatted is null ? null : FilePropertyValue.FromString(formatted));
                }
            }
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property formatting", exception);
            CompleteFilePropertyResult(resultContext, null);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Asks the provider to drop cached values for one item; it reads the same invocation struct as
    /// OpenFilePropertyProvider and uses the same return codes, with 0 for a disabled provider.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int FlushFilePropertyCache(
        ulong instanceHandle,
        nint callContext,
        NativeFilePropertyOpenInvocation* invocation)
    {
        NativeFilePropertyProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            if (invocation == null ||
                invocation->Size < (uint)sizeof(NativeFilePropertyOpenInvocation) ||
                invocation->Reserved != 0 ||
                invocation->CharactersReserved != 0)
            {
                return 1;
            }

            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            if (IsProviderDisabled(health))
            {
                return 0;
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    context = new NativeFilePropertyProviderContext(callContext, false);
                    var item = NativeFilePropertySnapshots.Read(
                        in invocation->Item,
                        invocation->ItemCharacters,
                        invocation->ItemCharacterCount);
                    started = Stopwatch.GetTimestamp();
                    // The item snapshot parsed above is the only input; the provider has no result
                    // to send back.
                    instance.Extension.FlushCachedValue(item, context);
                    RecordProviderSuccess(health, callContext,
                        "file-property cache flush", started);
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property cache flush", exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Runs the action of a property's column for one item. *result is 0 (not handled),
    /// FilePropertyExecuteHandled, or FilePropertyExecuteHandled | FilePropertyExecuteRefreshItem
    /// when the host should also refresh the item. Only this call's context may launch.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int ExecuteFileProperty(
        ulong instanceHandle,
        nint callContext,
        NativeFilePropertyExecuteInvocation* invocation,
        uint* result)
    {
        if (result == null)
        {
            return 1;
        }

        *result = 0;
        NativeFilePropertyProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            if (invocation == null ||
                invocation->Size < (uint)sizeof(NativeFilePropertyExecuteInvocation) ||
                invocation->Reserved != 0 ||
                invocation->PropertyIdReserved != 0 ||
                invocation->CharactersReserved != 0)
            {
                return 1;
            }

            var propertyId = ReadString(invocation->PropertyId, invocation->PropertyIdLength);
            if (propertyId.Length is > 128 or 0 || propertyId.Contains('\0'))
            {
                return 1;
            }

            // An unknown handle throws and ends as code 2 with *result still 0.
            var instance = GetFilePropertyInstance(instanceHandle);
            health = instance.Health;
            // A disabled provider reports success with the action not handled.
            if (IsProviderDisabled(health))
            {
                return 0;
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    // true here, per the summary above, is what lets this call's context launch.
                    context = new NativeFilePropertyProviderContext(callContext, true);
                    var item = NativeFilePropertySnapshots.Read(
                        in invocation->Item,
                        invocation->ItemCharacters,
                        invocation->ItemCharacterCount);
                    started = Stopwatch.GetTimestamp();
                    // The enum result is mapped to bits: NotHandled 0, Handled 1,
                    // HandledAndRefreshItem 3. An undefined value throws before *result is
                    // written, so the host sees 0 with status 2 and a counted failure.
                    var outcome = instance.Extension.Execute(
                        new FilePropertyExecuteRequest(propertyId, item), context);
                    *result = outcome switch
                    {
                        FilePropertyExecuteResult.NotHandled => 0,
                        FilePropertyExecuteResult.Handled => FilePropertyExecuteHandled,
                        FilePropertyExecuteResult.HandledAndRefreshItem =>
                            FilePropertyExecuteHandled | FilePropertyExecuteRefreshItem,
                        _ => throw new InvalidOperationException(
                            "The managed file-property execute result is unsupported.")
                    };
                    RecordProviderSuccess(health, callContext, "file-property execute", started);
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            RecordProviderFailure(health, callContext, "file-property execute", exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Answers a file-property result slot: found 0 without a value, or found 1 with the value's
    /// type and payload (text for String, Number for Number, Real for Double, the UTC FILETIME in
    /// Number for DateTime). Text over the limit or with a NUL throws before anything is sent. 0
    /// when the host accepted the answer, 2 when it refused it.
    /// </summary>
    private static unsafe int CompleteFilePropertyResult(nint resultContext, FilePropertyValue? value)
    {
        if (value is null)
        {
            // No value is answered as found 0 with type 0, zero numbers and no text.
            return _services.CompleteFileProperty(resultContext, 0, 0, 0, 0, null, 0) == 0 ? 0 : 2;
        }

        // Only String values carry text; other types send an empty string so the fixed statement
        // below still has a string to pin.
        var text = value.DataType == FilePropertyDataType.String ? value.Text ?? string.Empty : string.Empty;
        if (text.Length > MaximumFilePropertyTextCharacters || text.Contains('\0'))
        {
            throw new InvalidOperationException(
                "A file-property text value contains an embedded NUL or exceeds the host limit.");
        }

        // Number goes in the number slot as is, DateTime as its FILETIME value; other types send
        // 0.
        var number = value.DataType switch
        {
            FilePropertyDataType.Number => value.Number,
            FilePropertyDataType.DateTime => value.DateTime.ToFileTime(),
            _ => 0L
        };
        // Only Double values fill the real slot; others send 0.0.
        var real = value.DataType == FilePropertyDataType.Double ? value.Double : 0.0;
        fixed (char* characters = text)
        {
            return _services.CompleteFileProperty(resultContext, 1, (uint)value.DataType, number, real,
                characters, text.Length) == 0 ? 0 : 2;
        }
    }

    /// <summary>
    /// Removes the handle first so no new call can resolve it, then takes both locks to switch
    /// services off and mark the instance destroyed, which waits for a running provider call.
    /// Disposal happens outside the locks. Returns 0 for an unknown or already destroyed handle, 1
    /// when Dispose throws, 2 for other failures.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int DestroyFilePropertyProvider(ulong instanceHandle, nint callContext)
    {
        try
        {
            ManagedFilePropertyInstance? instance;
            lock (SyncRoot)
            {
                if (!FilePropertyInstances.Remove(instanceHandle, out instance))
                {
                    return 0;
                }
            }

            lock (instance.NativeServiceLock)
            {
                // Cleared under NativeServiceLock, so any call that enters later sees an inactive
                // instance and returns before touching the extension.
                instance.NativeServicesActive = false;
                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 0;
                    }

                    instance.Destroyed = true;
                }
            }

            return DisposeSafely(instance.Extension, callContext,
                "File-property provider destruction") ? 0 : 1;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(DestroyFilePropertyProvider), exception);
            return 2;
        }
    }

    /// <summary>
    /// Boundary wrapper: clears the out handle and returns 1 when something escapes the Core
    /// method.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int CreateThumbnailProvider(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        try
        {
            return CreateThumbnailProviderCore(extensionHandle, callContext, instanceHandle);
        }
        catch (Exception exception)
        {
            if (instanceHandle != null)
            {
                *instanceHandle = 0;
            }

            TryLogException(callContext, nameof(CreateThumbnailProvider) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Applies the UI culture, creates the extension and calls Initialize with a fresh context;
    /// returns 2 when Initialize returns false, 3 on an exception and 0 with a handle on success.
    /// The extension is disposed unless ownership moved into ThumbnailInstances.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int CreateThumbnailProviderCore(
        ulong extensionHandle,
        nint callContext,
        ulong* instanceHandle)
    {
        if (instanceHandle == null)
        {
            return 1;
        }

        *instanceHandle = 0;
        NativeThumbnailProviderContext? context = null;
        IThumbnailProviderExtension? extension = null;
        try
        {
            HostUiLanguage.ApplyDefaultUiCulture(callContext);
            extension = CreateThumbnailExtension(extensionHandle);
            context = new NativeThumbnailProviderContext(callContext);
            if (!extension.Initialize(context))
            {
                return 2;
            }

            var instance = new ManagedThumbnailInstance(extension);
            lock (SyncRoot)
            {
                var handle = ++_nextInstanceHandle;
                ThumbnailInstances.Add(handle, instance);
                *instanceHandle = handle;
                extension = null;
            }

            return 0;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(CreateThumbnailProvider), exception);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            DisposeSafely(extension, callContext,
                "Thumbnail-provider creation disposal");
        }
    }

    /// <summary>
    /// Renders one thumbnail into the host's BGRA buffer. The result struct is reset to zero
    /// dimensions before any check, so every path that produces no image leaves Width and Height at
    /// 0; returns 1 for invalid input or state, 2 for provider failure, 0 otherwise.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static unsafe int GetThumbnailCore(
        ulong instanceHandle,
        nint callContext,
        NativeThumbnailInvocation* invocation,
        byte* pixels,
        uint pixelCapacity,
        NativeThumbnailResult* thumbnailResult)
    {
        if (thumbnailResult == null)
        {
            return 1;
        }

        *thumbnailResult = new NativeThumbnailResult { Size = (uint)sizeof(NativeThumbnailResult) };
        NativeThumbnailProviderContext? context = null;
        ProviderHealth? health = null;
        var started = 0L;
        try
        {
            // Flags above 3 are refused because the value is cast directly to ThumbnailQuality
            // below; both maximum dimensions must lie in 1 to 2048.
            if (invocation == null ||
                invocation->Size < (uint)sizeof(NativeThumbnailInvocation) ||
                invocation->Reserved != 0 ||
                invocation->Flags > 3 ||
                invocation->MaximumWidth is < 1 or > MaximumThumbnailDimension ||
                invocation->MaximumHeight is < 1 or > MaximumThumbnailDimension ||
                pixelCapacity == 0 ||
                pixels == null)
            {
                return 1;
            }

            // The buffer must hold a full image at the requested maximum; for 256 × 256 that is
            // 262,144 bytes, even when the provider later returns something smaller.
            var requiredBytes = checked(invocation->MaximumWidth *
                invocation->MaximumHeight * 4);
            // Unsigned comparison prevents a negative native capacity, including
            // INT32_MIN, from being converted into an enormous Span<byte>.
            if (pixelCapacity < requiredBytes)
            {
                return 1;
            }

            // The path must be non-empty, at most 32,767 characters, free of NUL and fully
            // qualified.
            var fullPath = ReadString(invocation->FullPath, invocation->FullPathLength);
            if (fullPath.Length is 0 or > MaximumThumbnailPathCharacters ||
                fullPath.Contains('\0') || !Path.IsPathFullyQualified(fullPath))
            {
                return 1;
            }

            var instance = GetThumbnailInstance(instanceHandle);
            health = instance.Health;
            // A disabled provider returns success with the empty result, which reads as no
            // thumbnail.
            if (IsProviderDisabled(health))
            {
                return 0;
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    context = new NativeThumbnailProviderContext(callContext);
                    var request = new ThumbnailRequest(
                        fullPath,
                        invocation->MaximumWidth,
                        invocation->MaximumHeight,
                        (ThumbnailQuality)invocation->Flags);
                    started = Stopwatch.GetTimestamp();
                    // A null image is a successful answer of no thumbnail; the result keeps zero
                    // dimensions.
                    var image = instance.Extension.GetThumbnail(request, context);
                    if (image is null)
                    {
                        RecordProviderSuccess(health, callContext, "thumbnail generation", started);
                        return 0;
                    }

                    // The returned image must be 1 to 2048 pixels on each side and no larger than
                    // the request; otherwise it counts as a provider failure.
                    if (image.Width is < 1 or > MaximumThumbnailDimension ||
                        image.Height is < 1 or > MaximumThumbnailDimension ||
                        image.Width > invocation->MaximumWidth ||
                        image.Height > invocation->MaximumHeight)
                    {
                        throw new InvalidOperationException(
                            "The managed thumbnail dimensions exceed the request.");
                    }

                    // Tightly packed BGRA: for a 100 × 80 image the buffer must be exactly 32,000
                    // bytes and the stride written below is 400.
                    var expectedBytes = checked(image.Width * image.Height * 4);
                    if (image.Bgra32Pixels.Length != expectedBytes ||
                        pixelCapacity < expectedBytes)
                    {
                        throw new InvalidOperationException(
                            "The managed thumbnail pixel buffer has an invalid length.");
                    }

                    // Copies exactly expectedBytes; any spare host capacity beyond that is left
                    // untouched.
                    image.Bgra32Pixels.Span.CopyTo(new Span<byte>(pixels, expectedBytes));
                    thumbnailResult->Width = image.Width;
                    thumbnailResult->Height = image.Height;
                    thumbnailResult->Stride = checked(image.Width * 4);
                    thumbnailResult->RequiredBytes = (uint)expectedBytes;
                    RecordProviderSuccess(health, callContext, "thumbnail generation", started);
                    return 0;
                }
            }
        }
        catch (Exception exception)
        {
            *thumbnailResult = new NativeThumbnailResult { Size = (uint)sizeof(NativeThumbnailResult) };
            // A failure also counts toward disabling the provider; the empty result written above
            // tells the host there is no image.
            RecordProviderFailure(health, callContext, "thumbnail generation", exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
        }
    }

    /// <summary>
    /// Boundary wrapper that logs anything escaping the Core method and returns 1.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int DestroyThumbnailProvider(ulong instanceHandle, nint callContext)
    {
        try
        {
            return DestroyThumbnailProviderCore(instanceHandle, callContext);
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(DestroyThumbnailProvider) + " boundary", exception);
            return 1;
        }
    }

    /// <summary>
    /// Same sequence as DestroyFilePropertyProvider: remove the handle, switch services off and
    /// mark destroyed under both locks, then dispose outside them. Returns 0 for an unknown or
    /// already destroyed handle, 1 when Dispose throws and 2 for other failures.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private static int DestroyThumbnailProviderCore(ulong instanceHandle, nint callContext)
    {
        try
        {
            ManagedThumbnailInstance? instance;
            lock (SyncRoot)
            {
                if (!ThumbnailInstances.Remove(instanceHandle, out instance))
                {
                    return 0;
                }
            }

            lock (instance.NativeServiceLock)
            {
                instance.NativeServicesActive = false;
                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 0;
                    }

                    instance.Destroyed = true;
                }
            }

            return DisposeSafely(instance.Extension, callContext,
                "Thumbnail-provider destruction") ? 0 : 1;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(DestroyThumbnailProvider), exception);
            return 2;
        }
    }

    /// <summary>
    /// Runs a registered command on an application instance. Returns 1 when the handle is unknown,
    /// inactive or destroyed, 2 when another callback of the instance is running or the command
    /// reports false, 3 on an exception, and 0 when the command ran or was started in the
    /// background.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int Execute(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength)
    {
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            lock (SyncRoot)
            {
                // The global lock is held only for the lookup; the instance locks below guard
                // everything else.
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    // A command arriving while another callback of this instance is active, for
                    // example from inside a dialog the extension shows, returns 2 without running.
                    if (instance.ActiveCallbackDepth != 0)
                    {
                        return 2;
                    }

                    var context = new NativeExtensionContext(
                        instance,
                        callContext,
                        instance.UiDispatcher,
                        instance.WindowService,
                        instance.Lifetime);
                    // Raised before extension code runs; EndManagedCallback in the finally lowers
                    // it and reports whether a Destroy arrived meanwhile.
                    ++instance.ActiveCallbackDepth;
                    try
                    {
                        var commandIdString = ReadString(commandId, commandIdLength);
                        // An async command is started through the lifetime with the instance-wide
                        // async context instead of this call's context, which is invalidated on
                        // return; 0 is returned at once, and a later failure is only logged by the
                        // lifetime.
                        if (instance.Extension is IAsyncCommandHandler asyncHandler &&
                            asyncHandler.IsAsyncCommand(commandIdString))
                        {
                            instance.Lifetime.RunBackgroundTask($"command:{commandIdString}",
                                cancellationToken => asyncHandler.ExecuteCommandAsync(
                                    commandIdString,
                                    instance.AsyncCommandContext,
                                    cancellationToken));
                            return 0;
                        }

                        // Synchronous commands map true to 0 and false to 2.
                        return instance.Extension.ExecuteCommand(commandIdString, context) ? 0 : 2;
                    }
                    finally
                    {
                        context.Invalidate();
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(Execute), exception);
            return 3;
        }
        finally
        {
            if (completeDestroy && instance is not null)
            {
                // A Destroy deferred during this callback is finished here, after both instance
                // locks have been released.
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Validates the context-menu invocation and paths, then hands the command to
    /// ExecuteContextCommandCore; returns 1 for invalid input, 3 when anything throws, or the
    /// core's result.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int ExecuteContextMenuCommand(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength,
        NativeContextMenuInvocation* invocation)
    {
        ManagedInstance? instance = null;
        try
        {
            // Size is compared with the constant, which Initialize has already matched to sizeof.
            // At most 256 paths may be delivered, and TotalItemCount may be larger than PathCount
            // because the path list can be truncated.
            if (invocation == null || invocation->Size < ExpectedContextMenuInvocationSize ||
                invocation->Reserved != 0 ||
                (invocation->Flags & ~SupportedContextInvocationFlags) != 0 ||
                invocation->PathCount > MaximumFileHandlerOptions ||
                invocation->PathCharacterCount > MaximumFileHandlerCharacters ||
                invocation->TotalItemCount < invocation->PathCount)
            {
                return 1;
            }

            var commandIdString = ReadString(commandId, commandIdLength);
            // Command ids must be 1 to 128 characters with no NUL.
            if (commandIdString.Length is > 128 or 0 || commandIdString.Contains('\0'))
            {
                return 1;
            }

            // Throws when the multi-string does not hold exactly PathCount terminated values; the
            // catch turns that into 3.
            var paths = ReadMultiString(invocation->Paths, invocation->PathCharacterCount,
                invocation->PathCount, "context-menu execution paths");
            // The checked cast throws OverflowException when TotalItemCount exceeds int.MaxValue,
            // which also ends as 3.
            var menuInvocation = new ContextMenuInvocation(
                (invocation->Flags & ContextInvocationBackground) != 0,
                (invocation->Flags & ContextInvocationFiles) != 0,
                (invocation->Flags & ContextInvocationFolders) != 0,
                AsReadOnlyPaths(paths),
                checked((int)invocation->TotalItemCount),
                (invocation->Flags & ContextInvocationPathsTruncated) != 0);
            // The instance comes back through the out parameter so the catch can log through it
            // when the core throws.
            return ExecuteContextCommandCore(instanceHandle, callContext, commandIdString,
                menuInvocation, null, out instance);
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(ExecuteContextMenuCommand), exception);
            return 3;
        }
    }

    /// <summary>
    /// Tab-menu counterpart of ExecuteContextMenuCommand: only Background and Files flags are
    /// allowed, the side must be 1 or 2, the index non-negative, the title at most 512 and the path
    /// at most 32,767 characters.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int ExecuteTabContextMenuCommand(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength,
        NativeTabContextMenuInvocation* invocation)
    {
        ManagedInstance? instance = null;
        try
        {
            if (invocation == null ||
                invocation->Size < (uint)sizeof(NativeTabContextMenuInvocation) ||
                (invocation->Flags & ~(ContextInvocationBackground | ContextInvocationFiles)) != 0 ||
                invocation->PanelSide is not (PanelSideLeft or PanelSideRight) ||
                invocation->TabIndex < 0 || invocation->TitleLength is < 0 or > 512 ||
                invocation->PathLength is < 0 or > MaximumThumbnailPathCharacters)
            {
                return 1;
            }

            var commandIdString = ReadString(commandId, commandIdLength);
            if (commandIdString.Length is > 128 or 0 || commandIdString.Contains('\0'))
            {
                return 1;
            }

            // The title and path are copied into managed strings before the instance is looked up.
            var tabInvocation = new TabContextMenuInvocation(
                (PanelSide)invocation->PanelSide,
                invocation->TabIndex,
                ReadString(invocation->Title, invocation->TitleLength),
                ReadString(invocation->Path, invocation->PathLength),
                (invocation->Flags & ContextInvocationBackground) != 0,
                (invocation->Flags & ContextInvocationFiles) != 0);
            return ExecuteContextCommandCore(instanceHandle, callContext, commandIdString, null,
                tabInvocation, out instance);
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(ExecuteTabContextMenuCommand), exception);
            return 3;
        }
    }

    /// <summary>
    /// Shared body of both context-menu exports; it has no catch, so exceptions reach the caller's
    /// catch with instance already set. A matching context or tab handler is tried first, then the
    /// async command path, then the plain ExecuteCommand, so an extension without the menu
    /// interfaces still receives the command.
    /// </summary>
    private static int ExecuteContextCommandCore(
        ulong instanceHandle,
        nint callContext,
        string commandId,
        ContextMenuInvocation? contextMenuInvocation,
        TabContextMenuInvocation? tabContextMenuInvocation,
        out ManagedInstance? instance)
    {
        NativeExtensionContext? context = null;
        bool completeDestroy = false;
        instance = null;
        try
        {
            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    if (instance.ActiveCallbackDepth != 0)
                    {
                        return 2;
                    }

                    context = new NativeExtensionContext(
                        instance, callContext, instance.UiDispatcher,
                        instance.WindowService, instance.Lifetime);
                    ++instance.ActiveCallbackDepth;

                    try
                    {
                        if (contextMenuInvocation is not null &&
                            instance.Extension is IContextMenuCommandHandler contextMenuHandler)
                        {
                            // true maps to 0 and false to 2, as for ordinary commands.
                            return contextMenuHandler.ExecuteContextMenuCommand(
                                commandId, contextMenuInvocation, context)
                                ? 0 : 2;
                        }

                        if (tabContextMenuInvocation is not null &&
                            instance.Extension is ITabContextMenuCommandHandler tabContextMenuHandler)
                        {
                            return tabContextMenuHandler.ExecuteTabContextMenuCommand(
                                commandId, tabContextMenuInvocation, context)
                                ? 0 : 2;
                        }

                        if (instance.Extension is IAsyncCommandHandler asyncHandler &&
                            asyncHandler.IsAsyncCommand(commandId))
                        {
                            // Create the interface wrapper once for the instance. A
                            // background operation must never call back through the
                            // IExtensionContext it received from Execute, which is
                            // invalid as soon as this call returns.
                            var asyncContext = instance.AsyncCommandContext;
                            instance.Lifetime.RunBackgroundTask($"command:{commandId}",
                                cancellationToken => asyncHandler.ExecuteCommandAsync(
                                    commandId, asyncContext, cancellationToken));
                            return 0;
                        }

                        return instance.Extension.ExecuteCommand(commandId, context) ? 0 : 2;
                    }
                    finally
                    {
                        context.Invalidate();
                        // Cleared so the outer finally does not invalidate the same context a
                        // second time.
                        context = null;
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Delivers a host event to an IHostEventHandler. The event is decoded before the handle is
    /// looked up, so an invalid event returns 3 even for an unknown handle. Panel events are merged
    /// and delivered later through one UI work item; other events call the handler synchronously.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int DispatchHostEvent(
        ulong instanceHandle,
        nint callContext,
        NativeHostEvent* nativeEvent)
    {
        IHostEventHandler? handler = null;
        NativeExtensionContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            if (nativeEvent == null || nativeEvent->Size < (uint)sizeof(NativeHostEvent) ||
                nativeEvent->Reserved != 0)
            {
                return 1;
            }

            var panelEvent = nativeEvent->Kind == HostEventPanelStateChanged;
            // Theme and activation events accept only bit 0, settings events no bits, and panel
            // events need a non-zero kind and no bits outside 0x3001F; panel events map to null
            // here because the event is built when the work item runs.
            HostEvent? managedEvent = nativeEvent->Kind switch
            {
                HostEventThemeChanged when (nativeEvent->Flags & ~1u) == 0 =>
                    new HostThemeChangedEvent((nativeEvent->Flags & 1) != 0),
                HostEventSettingsChanged when nativeEvent->Flags == 0 =>
                    new HostSettingsChangedEvent(),
                HostEventActivationChanged when (nativeEvent->Flags & ~1u) == 0 =>
                    new HostActivationChangedEvent((nativeEvent->Flags & 1) != 0),
                HostEventPanelStateChanged when (nativeEvent->Flags & PanelChangeKindMask) != 0 &&
                                                (nativeEvent->Flags & ~PanelStateChangeRequestedFlags) == 0 => null,
                HostEventFileOperationCompleted =>
                    ReadFileOperationEvent(callContext, nativeEvent->Flags),
                _ => throw new ArgumentException("The native host event is invalid or unsupported.")
            };

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

            lock (instance.SyncRoot)
            {
                if (instance.Destroyed)
                {
                    return 1;
                }

                // An extension that does not handle host events receives nothing, and the call
                // still returns 0.
                if (instance.Extension is not IHostEventHandler eventHandler)
                {
                    return 0;
                }

                handler = eventHandler;
                if (panelEvent)
                {
                    // Flags from panel events that arrive before the work item runs are ORed
                    // together: 0x10001 followed by 0x20002 leaves 0x30003, so one event is
                    // delivered with kind bits 0x03 and both sides.
                    instance.PendingPanelEventFlags |= nativeEvent->Flags;
                    if (instance.PanelEventQueued)
                    {
                        return 0;
                    }

                    // Set before queuing so that a later panel event only adds its flags to the
                    // one pending work item.
                    instance.PanelEventQueued = true;
                    try
                    {
                        // The work-item id is stored so CancelUiWorkItem can recognize this item
                        // and reset the coalescing state.
                        instance.PanelEventWorkItemId = QueueUiWorkItem(instance, callbackContext =>
                        {
                            DispatchPendingPanelEvent(instance, handler, callbackContext);
                        }, null);
                        return 0;
                    }
                    catch
                    {
                        // If queuing fails, the state is reset so the next panel event tries again
                        // from a clean slate.
                        instance.PanelEventQueued = false;
                        instance.PendingPanelEventFlags = 0;
                        throw;
                    }
                }

                context = new NativeExtensionContext(
                    instance,
                    callContext,
                    instance.UiDispatcher,
                    instance.WindowService,
                    instance.Lifetime);
                ++instance.ActiveCallbackDepth;
                try
                {
                    // managedEvent is non-null here because only panel events map to null, and
                    // they returned above.
                    handler.OnHostEvent(managedEvent!, context);
                    return 0;
                }
                finally
                {
                    context.Invalidate();
                    context = null;
                    completeDestroy = EndManagedCallback(instance);
                }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(DispatchHostEvent), exception);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Runs a custom command and answers through the result context. Apart from a zero result
    /// context or null invocation, which return 1 unanswered, every path answers: code 1 when the
    /// instance is unknown, inactive, destroyed or busy, the handler's result on success, and code
    /// 31 on an exception.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int ExecuteCustomCommand(
        ulong instanceHandle,
        nint callContext,
        nint resultContext,
        NativeCustomCommandInvocation* invocation)
    {
        NativeExtensionContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            if (resultContext == 0 || invocation == null)
            {
                return 1;
            }

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return CompleteCustomCommandFailure(resultContext, /* unavailable */ 1);
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return CompleteCustomCommandFailure(resultContext, /* unavailable */ 1);
                }

                lock (instance.SyncRoot)
                {
                if (instance.Destroyed)
                {
                    return CompleteCustomCommandFailure(resultContext, /* unavailable */ 1);
                }

                if (instance.ActiveCallbackDepth != 0)
                {
                    // Unlike Execute, a busy instance is answered as unavailable instead of
                    // returning 2.
                    return CompleteCustomCommandFailure(resultContext, /* unavailable */ 1);
                }

                context = new NativeExtensionContext(
                    instance,
                    callContext,
                    instance.UiDispatcher,
                    instance.WindowService,
                    instance.Lifetime);
                ++instance.ActiveCallbackDepth;

                try
                {
                    // Conversion runs inside the callback, so malformed invocation metadata throws
                    // and is answered with code 31.
                    var managedInvocation = ConvertCustomCommandInvocation(invocation);
                    // An extension without ICustomCommandHandler answers NotHandled instead of
                    // failing.
                    var result = instance.Extension is ICustomCommandHandler customCommandHandler
                        ? customCommandHandler.ExecuteCustomCommand(managedInvocation, context)
                        : CustomCommandResult.NotHandled;
                    // Returns 0 when the host accepts the answer and 2 when it refuses; text over
                    // 65,536 characters or with a NUL throws first and ends in the catch.
                    return CompleteCustomCommandResult(resultContext, result) ? 0 : 2;
                }
                finally
                {
                    context.Invalidate();
                    context = null;
                    completeDestroy = EndManagedCallback(instance);
                }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(ExecuteCustomCommand), exception);
            // internal host error
            CompleteCustomCommandFailure(resultContext, 31);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Runs a script function and answers through the result context; unknown, inactive, destroyed
    /// and busy instances are answered FunctionNotImplemented, and exceptions are answered
    /// InvalidData with return 3.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int ExecuteScriptFunction(
        ulong instanceHandle,
        nint callContext,
        nint resultContext,
        NativeScriptFunctionInvocation* invocation)
    {
        NativeExtensionContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;

        try
        {
            if (resultContext == 0 || invocation == null)
            {
                return 1;
            }

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return CompleteScriptFunctionFailure(resultContext,
                        ScriptFunctionError.FunctionNotImplemented);
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return CompleteScriptFunctionFailure(resultContext,
                        ScriptFunctionError.FunctionNotImplemented);
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return CompleteScriptFunctionFailure(resultContext,
                            ScriptFunctionError.FunctionNotImplemented);
                    }

                    if (instance.ActiveCallbackDepth != 0)
                    {
                        return CompleteScriptFunctionFailure(resultContext,
                            ScriptFunctionError.FunctionNotImplemented);
                    }

                    context = new NativeExtensionContext(
                        instance, callContext, instance.UiDispatcher,
                        instance.WindowService, instance.Lifetime);
                    ++instance.ActiveCallbackDepth;
                    try
                    {
                        // Like the custom-command path, conversion errors in the native invocation
                        // land in the catch and are answered InvalidData.
                        var managedInvocation = ConvertScriptFunctionInvocation(invocation);
                        var result = instance.Extension is IScriptFunctionHandler scriptFunctionHandler
                            ? scriptFunctionHandler.ExecuteScriptFunction(managedInvocation, context)
                            : ScriptFunctionResult.NotHandled;
                        // The return type declared by the invocation decides which result values
                        // are accepted; a mismatch throws before anything is sent.
                        return CompleteScriptFunctionResult(
                                resultContext, result, managedInvocation.ReturnType)
                            ? 0 : 2;
                    }
                    finally
                    {
                        context.Invalidate();
                        context = null;
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext,
                nameof(ExecuteScriptFunction), exception);
            CompleteScriptFunctionFailure(resultContext, ScriptFunctionError.InvalidData);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Reports a command's enabled and checked state as bits. Returns 1 for a null out pointer or
    /// an unusable instance, 2 when the provider throws, 3 for other failures and 0 otherwise. A
    /// command whose query threw once is never asked again for this instance.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int QueryCommandState(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength,
        uint* commandState)
    {
        if (commandState == null)
        {
            return 1;
        }

        *commandState = 0;
        NativeCommandStateContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

            lock (instance.SyncRoot)
            {
                if (instance.Destroyed)
                {
                    return 1;
                }

                // During another callback the extension is not reentered; the command is reported
                // enabled, with the Provided bit only when the extension implements
                // ICommandStateProvider.
                if (instance.ActiveCallbackDepth != 0)
                {
                    *commandState = CommandStateEnabled |
                        (instance.Extension is ICommandStateProvider ? CommandStateProvided : 0);
                    return 0;
                }

                var managedCommandId = ReadString(commandId, commandIdLength);
                // A command recorded as failing answers Provided without Enabled, which is
                // 0x80000000.
                if (instance.DisabledCommandStateQueries.Contains(managedCommandId))
                {
                    *commandState = CommandStateProvided;
                    return 0;
                }

                context = new NativeCommandStateContext(callContext);
                ++instance.ActiveCallbackDepth;
                try
                {
                    // Preserve its native candidate state for any command or
                    // handler instance that does not participate in the handshake.
                    var stateProvider = instance.Extension as ICommandStateProvider;
                    // An extension without the provider interface gets EnabledUnchecked and no
                    // Provided bit, so the answer is just Enabled = 1.
                    var result = stateProvider is not null
                        ? stateProvider.QueryCommandState(managedCommandId, context)
                        : CommandState.EnabledUnchecked;
                    *commandState =
                        (result.Enabled ? CommandStateEnabled : 0) |
                        (result.Checked ? CommandStateChecked : 0) |
                        (stateProvider is not null ? CommandStateProvided : 0);
                    return 0;
                }
                catch (Exception exception)
                {
                    *commandState = 0;
                    // Example: if the query for "X" throws, *commandState becomes 0, "X" joins the
                    // set, and each later query for "X" returns 0x80000000 without calling the
                    // extension.
                    instance.DisabledCommandStateQueries.Add(managedCommandId);
                    TryLogException(callContext,
                        $"{nameof(QueryCommandState)}('{managedCommandId}')", exception);
                    return 2;
                }
                finally
                {
                    context.Invalidate();
                    context = null;
                    completeDestroy = EndManagedCallback(instance);
                }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(QueryCommandState) + " boundary", exception);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Asks an IApplicationCloseHandler whether the host may close. *canClose starts at 1 and stays
    /// 1 on every failure and on reentry, so only a handler that returns false can block closing.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int CanClose(
        ulong instanceHandle,
        nint callContext,
        NativeCloseInvocation* invocation,
        int* canClose)
    {
        if (canClose == null)
        {
            return 1;
        }

        *canClose = 1;
        NativeApplicationCloseContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            // Flags outside Shutdown, DoNotAsk and Many are refused with 1 and *canClose left at
            // 1.
            if (invocation == null || invocation->Size < (uint)sizeof(NativeCloseInvocation) ||
                (invocation->Flags & ~SupportedCloseFlags) != 0)
            {
                return 1;
            }

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                if (instance.Destroyed)
                {
                    return 1;
                }

                // During another callback the answer is 0 with closing allowed, without reentering
                // the extension.
                if (instance.ActiveCallbackDepth != 0)
                {
                    return 0;
                }

                context = new NativeApplicationCloseContext(callContext);
                ++instance.ActiveCallbackDepth;
                try
                {
                    // The three flag bits become the three booleans of the managed request.
                    var request = new ApplicationCloseRequest(
                        (invocation->Flags & CloseShutdown) != 0,
                        (invocation->Flags & CloseDoNotAsk) != 0,
                        (invocation->Flags & CloseMany) != 0);
                    *canClose = instance.Extension is IApplicationCloseHandler closeHandler &&
                                !closeHandler.CanClose(request, context)
                        ? 0 : 1;
                    return 0;
                }
                finally
                {
                    context.Invalidate();
                    context = null;
                    completeDestroy = EndManagedCallback(instance);
                }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(CanClose), exception);
            *canClose = 1;
            return 2;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Removes the handle so no new callback can find the instance, then runs CompleteDestroy,
    /// which either tears down now or defers to the running callback. An unknown handle returns 0,
    /// which makes a repeated Destroy harmless.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int Destroy(ulong instanceHandle, nint callContext)
    {
        try
        {
            ManagedInstance? instance;
            lock (SyncRoot)
            {
                if (!Instances.Remove(instanceHandle, out instance))
                {
                    return 0;
                }
            }

            return CompleteDestroy(instance, callContext);
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(Destroy) + " boundary", exception);
            return 2;
        }
    }

    /// <summary>
    /// Delivers the host's result for a tracked file operation. An unknown instance handle returns
    /// 0 and drops the result; operation id 0 or an outcome outside 1 to 4 returns 1; an id with no
    /// pending ticket is ignored inside CompleteFileOperation.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int CompleteFileOperation(
        ulong instanceHandle,
        ulong operationId,
        uint outcome,
        uint errorCode)
    {
        try
        {
            ManagedInstance? instance;
            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 0;
                }
            }

            if (operationId == 0 || outcome is < 1 or > 4)
            {
                return 1;
            }

            instance.CompleteFileOperation(operationId,
                new FileOperationResult((FileOperationOutcome)outcome, errorCode));
            return 0;
        }
        catch
        {
            // Never throw across the native callback boundary.
            return 2;
        }
    }

    /// <summary>
    /// Runs one queued UI work item on the calling thread. Removing it from both tables under the
    /// global lock means it runs at most once and a concurrent cancel finds nothing. Returns 0 for
    /// an unknown id and after running; 1 only when bookkeeping itself throws.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int ExecuteUiWorkItem(ulong workItemId)
    {
        ManagedInstance? instance = null;
        try
        {
            PendingUiWorkItem? pending;
            lock (SyncRoot)
            {
                if (!PendingUiWorkItems.Remove(workItemId, out pending))
                {
                    return 0;
                }

                pending.Instance.PendingUiWorkItemIds.Remove(workItemId);
            }

            instance = pending.Instance;
            try
            {
                // Items without a completion contain callback exceptions by logging them; for
                // items with one, the exception, including ObjectDisposedException from a
                // torn-down instance, is passed to the waiter, and for the others it is dropped
                // here.
                ExecuteUiAction(pending.Instance, pending.Callback,
                    containExceptions: pending.Completion is null);
                pending.Completion?.TrySetResult(true);
            }
            catch (Exception exception)
            {
                pending.Completion?.TrySetException(exception);
            }
            return 0;
        }
        catch (Exception exception)
        {
            if (instance is not null)
            {
                TryLogInstanceException(instance, instance.CallContext,
                    "UI work-item execution", exception);
            }

            return 1;
        }
    }

    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static int CancelUiWorkItem(ulong workItemId)
    {
        ManagedInstance? instance = null;
        try
        {
            lock (SyncRoot)
            {
                if (PendingUiWorkItems.TryGetValue(workItemId, out var pending))
                {
                    instance = pending.Instance;
                }
            }

            // Cancels the item if it is still queued and fails any waiter with
            // ObjectDisposedException; an id that already ran or was removed is a no-op that still
            // returns 0.
            CancelPendingUiWorkItem(workItemId,
                    new ObjectDisposedException(nameof(IUiDispatcher),
                        "The host canceled the queued UI operation."),
                    complete: true);
            if (instance is not null)
            {
                // A canceled panel-event item never runs, so its flags are dropped and the next
                // panel event queues afresh, as when queuing fails.
                lock (instance.SyncRoot)
                {
                    if (instance.PanelEventQueued && instance.PanelEventWorkItemId == workItemId)
                    {
                        instance.PanelEventQueued = false;
                        instance.PendingPanelEventFlags = 0;
                    }
                }
            }

            return 0;
        }
        catch (Exception exception)
        {
            if (instance is not null)
            {
                TryLogInstanceException(instance, instance.CallContext,
                    "UI work-item cancellation", exception);
            }

            return 1;
        }
    }

    /// <summary>
    /// Runs a callback under the instance locks with a fresh context built from the stored
    /// CallContext. It does not check ActiveCallbackDepth, so it may nest inside another callback
    /// and raise the depth to 2. With containExceptions set, callback exceptions are logged;
    /// otherwise they propagate to the caller.
    /// </summary>
    private static void ExecuteUiAction(
        ManagedInstance instance,
        Action<IExtensionContext> callback,
        bool containExceptions)
    {
        bool completeDestroy = false;
        try
        {
            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    // An instance whose services were switched off refuses the callback with
                    // ObjectDisposedException, which Invoke callers receive and posted items drop.
                    throw new ObjectDisposedException(nameof(IUiDispatcher));
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        throw new ObjectDisposedException(nameof(IUiDispatcher));
                    }

                    var context = new NativeExtensionContext(
                        instance,
                        instance.CallContext,
                        instance.UiDispatcher,
                        instance.WindowService,
                        instance.Lifetime);
                    ++instance.ActiveCallbackDepth;
                    try
                    {
                        callback(context);
                    }
                    catch (Exception exception) when (containExceptions)
                    {
                        TryLogException(instance.CallContext, "UI dispatcher callback", exception);
                    }
                    finally
                    {
                        context.Invalidate();
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        finally
        {
            if (completeDestroy)
            {
                // A Destroy deferred while this callback ran is completed after the locks have
                // been released.
                CompleteDestroy(instance, instance.CallContext);
            }
        }
    }

    /// <summary>
    /// Removes a queued item from both tables; with complete set, its waiter is failed with the
    /// given error. Invoke's timeout path passes false because the caller already throws its own
    /// TimeoutException.
    /// </summary>
    private static void CancelPendingUiWorkItem(
        ulong workItemId,
        Exception error,
        bool complete = true)
    {
        PendingUiWorkItem? pending;
        lock (SyncRoot)
        {
            if (!PendingUiWorkItems.Remove(workItemId, out pending))
            {
                return;
            }

            pending.Instance.PendingUiWorkItemIds.Remove(workItemId);
        }

        if (complete)
        {
            pending.Completion?.TrySetException(error);
        }
    }

    /// <summary>
    /// Stops the instance accepting UI work and removes all of its queued items under the global
    /// lock, then fails their waiters outside it; posted items without a completion are simply
    /// dropped.
    /// </summary>
    private static void CancelPendingUiWork(ManagedInstance instance, Exception error)
    {
        var pending = new List<PendingUiWorkItem>();
        lock (SyncRoot)
        {
            instance.AcceptsUiWork = false;
            foreach (var workId in instance.PendingUiWorkItemIds)
            {
                if (PendingUiWorkItems.Remove(workId, out var current))
                {
                    pending.Add(current);
                }
            }

            instance.PendingUiWorkItemIds.Clear();
        }

        foreach (var work in pending)
        {
            work.Completion?.TrySetException(error);
        }
    }

    /// <summary>
    /// Snapshots and clears the pending tickets under the instance lock, so a native completion
    /// arriving afterwards finds no ticket; each ticket is then asked to cancel and completed as
    /// Failed with error code 1223.
    /// </summary>
    private static void CancelPendingFileOperations(ManagedInstance instance)
    {
        NativeFileOperationTicket[] operations;
        lock (instance.SyncRoot)
        {
            operations = instance.PendingFileOperations.Values.ToArray();
            instance.PendingFileOperations.Clear();
        }

        foreach (var operation in operations)
        {
            try
            {
                operation.RequestCancellation();
            }
            catch (Exception exception)
            {
                // A failed cancellation request is logged and does not stop the loop, so every
                // remaining ticket is still completed.
                TryLogInstanceException(instance, instance.CallContext,
                    "Managed file-operation shutdown cancellation", exception);
            }

            // A late native completion after shutdown must not call back into
            // destroyed managed state.
            operation.Complete(new FileOperationResult(
                FileOperationOutcome.Failed, 1223));
        }
    }

    private static void DeactivateNativeServices(ManagedInstance instance)
    {
        // Acquire under the same service lock used by callback wrappers, making
        // teardown wait for a running callback to finish before its host
        // contract disappears.
        lock (instance.NativeServiceLock)
        {
            instance.NativeServicesActive = false;
        }
    }

    /// <summary>
    /// Must run under the instance SyncRoot, as every caller here does; returns true only when the
    /// outermost callback ends and a Destroy was requested during it.
    /// </summary>
    private static bool EndManagedCallback(ManagedInstance instance)
    {
        --instance.ActiveCallbackDepth;
        return instance.ActiveCallbackDepth == 0 && instance.DestroyRequested;
    }

    /// <summary>
    /// Tears down an application instance once. If a callback is active, it only records
    /// DestroyRequested, fails queued UI work and returns 0; the callback's epilogue calls it
    /// again. Otherwise it stops background work, closes windows, calls Shutdown, waits for tasks,
    /// switches services off and disposes the extension, returning 1 if any step failed.
    /// </summary>
    private static int CompleteDestroy(ManagedInstance instance, nint callContext)
    {
        bool destroyDeferred;
        lock (instance.SyncRoot)
        {
            if (instance.Destroyed)
            {
                return 0;
            }

            if (instance.ActiveCallbackDepth != 0)
            {
                // Record the request; the callback epilogue performs cleanup later.
                instance.DestroyRequested = true;
                destroyDeferred = true;
            }
            else
            {
                // Clearing DestroyRequested and setting Destroyed in one locked step makes
                // teardown run exactly once even when a deferred epilogue and another caller race.
                instance.DestroyRequested = false;
                instance.Destroyed = true;
                destroyDeferred = false;
            }
        }

        if (destroyDeferred)
        {
            // Queued UI work is failed right away even though teardown waits, so waiters do not
            // block until the running callback ends.
            CancelPendingUiWork(instance, new ObjectDisposedException(nameof(IUiDispatcher)));
            return 0;
        }

        int result = 0;
        // Cancelling the stopping token before Shutdown lets background tasks observe it while the
        // extension shuts down.
        instance.Lifetime.BeginStopping();
        CancelPendingUiWork(instance, new ObjectDisposedException(nameof(IUiDispatcher)));
        CancelPendingFileOperations(instance);
        try
        {
            instance.WindowService.CloseAll();
        }
        catch (Exception exception)
        {
            TryLogException(callContext, "Managed window shutdown", exception);
            result = 1;
        }

        try
        {
            // Shutdown runs with native services still active, so the extension can still log or
            // call the host from it.
            instance.Extension.Shutdown();
        }
        catch (Exception exception)
        {
            TryLogException(callContext, nameof(Destroy), exception);
            result = 1;
        }

        // Waits up to 5 seconds for background tasks; services stay active until after the wait,
        // so tasks finishing now can still log through the lifetime.
        instance.Lifetime.WaitForTrackedTasks();
        instance.Lifetime.CloseProgressWindows();
        // From here on, callbacks and service calls on this instance see NativeServicesActive
        // false and stop before reaching the host.
        DeactivateNativeServices(instance);
        instance.Lifetime.Deactivate();
        if (!DisposeSafely(instance.Extension, callContext, nameof(Destroy) + " disposal"))
        {
            result = 1;
        }

        return result;
    }

    /// <summary>
    /// Looks up the descriptor under the global lock, then checks the kind and creates a fresh
    /// object outside it; each call builds a new extension through the parameterless constructor
    /// verified at load.
    /// </summary>
    private static IApplicationExtension CreateApplicationExtension(ulong extensionHandle)
    {
        LoadedExtension? descriptor;
        lock (SyncRoot)
        {
            if (!Extensions.TryGetValue(extensionHandle, out descriptor))
            {
                throw new InvalidOperationException("The managed extension handle is invalid.");
            }
        }

        if (descriptor.Kind != ExtensionKindApplication)
        {
            throw new InvalidOperationException(
                "The managed extension handle is not an application extension.");
        }
        return (IApplicationExtension)Activator.CreateInstance(descriptor.EntryType)!;
    }

    /// <summary>
    /// File-property counterpart of CreateApplicationExtension; a handle of another kind throws.
    /// </summary>
    private static IFilePropertyProviderExtension CreateFilePropertyExtension(ulong extensionHandle)
    {
        LoadedExtension? descriptor;
        lock (SyncRoot)
        {
            if (!Extensions.TryGetValue(extensionHandle, out descriptor))
            {
                throw new InvalidOperationException("The managed extension handle is invalid.");
            }
        }

        if (descriptor.Kind != ExtensionKindFileProperties)
        {
            throw new InvalidOperationException(
                "The managed extension handle is not a file-property provider.");
        }

        return (IFilePropertyProviderExtension)Activator.CreateInstance(descriptor.EntryType)!;
    }

    /// <summary>
    /// Thumbnail counterpart of CreateApplicationExtension; a handle of another kind throws.
    /// </summary>
    private static IThumbnailProviderExtension CreateThumbnailExtension(ulong extensionHandle)
    {
        LoadedExtension? descriptor;
        lock (SyncRoot)
        {
            if (!Extensions.TryGetValue(extensionHandle, out descriptor))
            {
                throw new InvalidOperationException("The managed extension handle is invalid.");
            }
        }

        if (descriptor.Kind != ExtensionKindThumbnailProvider)
        {
            throw new InvalidOperationException(
                "The managed extension handle is not a thumbnail provider.");
        }

        return (IThumbnailProviderExtension)Activator.CreateInstance(descriptor.EntryType)!;
    }

    /// <summary>
    /// Throws for an unknown handle; the provider exports count that as a failure with no health
    /// record.
    /// </summary>
    private static ManagedFilePropertyInstance GetFilePropertyInstance(ulong instanceHandle)
    {
        lock (SyncRoot)
        {
            if (!FilePropertyInstances.TryGetValue(instanceHandle, out var instance))
            {
                throw new InvalidOperationException(
                    "The managed file-property instance handle is invalid.");
            }

            return instance;
        }
    }

    /// <summary>
    /// Throws for an unknown handle; GetThumbnailCore turns that into code 2.
    /// </summary>
    private static ManagedThumbnailInstance GetThumbnailInstance(ulong instanceHandle)
    {
        lock (SyncRoot)
        {
            if (!ThumbnailInstances.TryGetValue(instanceHandle, out var instance))
            {
                throw new InvalidOperationException(
                    "The managed thumbnail instance handle is invalid.");
            }

            return instance;
        }
    }

    /// <summary>
    /// Copies a native string view; a negative length, or a null pointer with a non-zero length,
    /// throws. A null pointer with length 0 gives the empty string. Embedded NUL characters are
    /// kept; callers check for them where they matter.
    /// </summary>
    private static unsafe string ReadString(char* text, int length)
    {
        if (length < 0 || (text == null && length != 0))
        {
            throw new ArgumentException("Invalid native string view.");
        }

        return length == 0 ? string.Empty : new string(text, 0, length);
    }

    /// <summary>
    /// Asks an IContextMenuCommandStateProvider for visibility, enabled and checked state. Anything
    /// short of a provider answer leaves the default 3 without the Provided bit. A command whose
    /// query threw is recorded and not asked again.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int QueryContextMenuCommandState(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength,
        NativeContextMenuInvocation* invocation,
        uint* commandState)
    {
        // State queries are fail-open: the default state is visible and enabled.
        if (commandState == null)
        {
            // Nothing can be reported without an out pointer, so this returns before the default
            // is written.
            return 1;
        }

        *commandState = ContextStateVisible | ContextStateEnabled;
        NativeCommandStateContext? context = null;
        ManagedInstance? instance = null;
        string? managedCommandId = null;
        bool completeDestroy = false;
        try
        {
            if (invocation == null || invocation->Size < ExpectedContextMenuInvocationSize ||
                invocation->Reserved != 0 ||
                (invocation->Flags & ~SupportedContextInvocationFlags) != 0 ||
                invocation->PathCount > MaximumFileHandlerOptions ||
                invocation->PathCharacterCount > MaximumFileHandlerCharacters ||
                invocation->TotalItemCount < invocation->PathCount)
            {
                return 1;
            }

            managedCommandId = ReadString(commandId, commandIdLength);
            if (managedCommandId.Length is > 128 or 0 || managedCommandId.Contains('\0'))
            {
                return 1;
            }

            // Paths are parsed before the instance lookup, so a malformed path list throws while
            // instance is still null and the command is not recorded as failing.
            var paths = ReadMultiString(invocation->Paths, invocation->PathCharacterCount,
                invocation->PathCount, "context-menu paths");

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    // During another callback the default state is returned without reentering the
                    // extension.
                    if (instance.ActiveCallbackDepth != 0)
                    {
                        return 0;
                    }

                    if (instance.Extension is not IContextMenuCommandStateProvider provider)
                    {
                        return 0;
                    }

                    // Commands recorded as failing keep the default state and are not passed to
                    // the extension again.
                    if (instance.DisabledContextMenuStateQueries.Contains(managedCommandId))
                    {
                        return 0;
                    }

                    context = new NativeCommandStateContext(callContext);
                    ++instance.ActiveCallbackDepth;
                    try
                    {
                        var menuInvocation = new ContextMenuInvocation(
                            (invocation->Flags & ContextInvocationBackground) != 0,
                            (invocation->Flags & ContextInvocationFiles) != 0,
                            (invocation->Flags & ContextInvocationFolders) != 0,
                            AsReadOnlyPaths(paths),
                            checked((int)invocation->TotalItemCount),
                            (invocation->Flags & ContextInvocationPathsTruncated) != 0);
                        // Only a real provider answer sets bit 0x80000000 alongside the state
                        // bits; visible, enabled and checked becomes 0x80000007.
                        var state = provider.QueryContextMenuCommandState(
                            managedCommandId, menuInvocation, context);
                        *commandState =
                            (state.Visible ? ContextStateVisible : 0) |
                            (state.Enabled ? ContextStateEnabled : 0) |
                            (state.Checked ? ContextStateChecked : 0) |
                            ContextStateProvided;
                        return 0;
                    }
                    finally
                    {
                        context.Invalidate();
                        context = null;
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            // The catch runs after the instance locks were released, so the failure set is updated
            // under SyncRoot again; only failures after the instance lookup are recorded.
            if (instance is not null && managedCommandId is not null)
            {
                lock (instance.SyncRoot)
                {
                    instance.DisabledContextMenuStateQueries.Add(managedCommandId);
                }
            }

            TryLogInstanceException(instance, callContext, nameof(QueryContextMenuCommandState), exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Tab-menu counterpart of QueryContextMenuCommandState with the same defaults, validation
    /// limits and per-command failure record, using ITabContextMenuCommandStateProvider.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int QueryTabContextMenuCommandState(
        ulong instanceHandle,
        nint callContext,
        char* commandId,
        int commandIdLength,
        NativeTabContextMenuInvocation* invocation,
        uint* commandState)
    {
        if (commandState == null)
        {
            return 1;
        }

        *commandState = ContextStateVisible | ContextStateEnabled;
        NativeCommandStateContext? context = null;
        ManagedInstance? instance = null;
        string? managedCommandId = null;
        bool completeDestroy = false;
        try
        {
            if (invocation == null || invocation->Size < (uint)sizeof(NativeTabContextMenuInvocation) ||
                (invocation->Flags & ~(ContextInvocationBackground | ContextInvocationFiles)) != 0 ||
                invocation->PanelSide is not (PanelSideLeft or PanelSideRight) ||
                invocation->TabIndex < 0 || invocation->TitleLength is < 0 or > 512 ||
                invocation->PathLength is < 0 or > MaximumThumbnailPathCharacters)
            {
                return 1;
            }

            managedCommandId = ReadString(commandId, commandIdLength);
            if (managedCommandId.Length is > 128 or 0 || managedCommandId.Contains('\0'))
            {
                return 1;
            }

            // Title and path are copied before the instance lookup, so a bad string view fails
            // before any instance state is touched.
            var title = ReadString(invocation->Title, invocation->TitleLength);
            var path = ReadString(invocation->Path, invocation->PathLength);

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                    if (instance.Destroyed)
                    {
                        return 1;
                    }

                    if (instance.ActiveCallbackDepth != 0)
                    {
                        return 0;
                    }

                    if (instance.Extension is not ITabContextMenuCommandStateProvider provider)
                    {
                        return 0;
                    }

                    if (instance.DisabledTabContextMenuStateQueries.Contains(managedCommandId))
                    {
                        return 0;
                    }

                    context = new NativeCommandStateContext(callContext);
                    ++instance.ActiveCallbackDepth;
                    try
                    {
                        var tabInvocation = new TabContextMenuInvocation(
                            (PanelSide)invocation->PanelSide, invocation->TabIndex, title, path,
                            (invocation->Flags & ContextInvocationBackground) != 0,
                            (invocation->Flags & ContextInvocationFiles) != 0);
                        var state = provider.QueryTabContextMenuCommandState(
                            managedCommandId, tabInvocation, context);
                        *commandState =
                            (state.Visible ? ContextStateVisible : 0) |
                            (state.Enabled ? ContextStateEnabled : 0) |
                            (state.Checked ? ContextStateChecked : 0) | ContextStateProvided;
                        return 0;
                    }
                    finally
                    {
                        context.Invalidate();
                        context = null;
                        completeDestroy = EndManagedCallback(instance);
                    }
                }
            }
        }
        catch (Exception exception)
        {
            if (instance is not null && managedCommandId is not null)
            {
                lock (instance.SyncRoot)
                {
                    instance.DisabledTabContextMenuStateQueries.Add(managedCommandId);
                }
            }

            TryLogInstanceException(instance, callContext, nameof(QueryTabContextMenuCommandState), exception);
            return 2;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Runs as the coalesced panel-event work item under the instance locks held by
    /// ExecuteUiAction. The flags are taken and cleared before the handler runs, so an event that
    /// arrives later queues a new work item.
    /// </summary>
    private static void DispatchPendingPanelEvent(
        ManagedInstance instance,
        IHostEventHandler handler,
        IExtensionContext context)
    {
        var flags = instance.PendingPanelEventFlags;
        instance.PendingPanelEventFlags = 0;
        instance.PanelEventQueued = false;
        // The low five bits become the change kind; sides come from bit 16 (left) and bit 17
        // (right), so 0x20004 gives kind 4 on the right side only.
        var kind = (PanelChangeKind)(flags & PanelChangeKindMask);
        PanelEventSides sides = default;
        if ((flags & PanelEventLeftSide) != 0)
        {
            sides |= PanelEventSides.Left;
        }

        if ((flags & PanelEventRightSide) != 0)
        {
            sides |= PanelEventSides.Right;
        }

        // A zero kind delivers nothing.
        if (kind != default)
        {
            handler.OnHostEvent(new PanelStateChangedEvent(kind, sides), context);
        }
    }

    /// <summary>
    /// Splits a NUL-terminated multi-string into exactly valueCount values. Each value must end in
    /// a NUL and the block must end right after the last one: "a\0bc\0" with 5 characters and a
    /// count of 2 gives ["a", "bc"], "a\0\0" gives ["a", ""], and "a\0bc" fails.
    /// </summary>
    private static unsafe string[] ReadMultiString(
        char* characters,
        uint characterCount,
        uint valueCount,
        string description)
    {
        // Zero values require zero characters and give an empty array.
        if (valueCount == 0)
        {
            if (characterCount != 0)
            {
                throw new InvalidOperationException(
                    $"Native {description} contains characters without values.");
            }

            return [];
        }

        // Each value needs at least its terminator, so fewer characters than values cannot be
        // canonical; counts above int.MaxValue are refused before any cast.
        if (characters == null || characterCount < valueCount ||
            characterCount > int.MaxValue || valueCount > int.MaxValue)
        {
            throw new InvalidOperationException(
                $"Native {description} metadata is invalid.");
        }

        var values = new string[checked((int)valueCount)];
        var valueStart = 0;
        var parsed = 0;
        var length = checked((int)characterCount);
        for (var index = 0; index < length; ++index)
        {
            if (characters[index] != 0)
            {
                continue;
            }

            // A NUL beyond the declared count means extra values and throws at once.
            if (parsed >= values.Length)
            {
                throw new InvalidOperationException(
                    $"Native {description} contains too many values.");
            }

            values[parsed++] = new string(characters + valueStart, 0, index - valueStart);
            valueStart = index + 1;
        }

        // Too few terminators, or trailing characters after the last one, fail here.
        if (parsed != values.Length || valueStart != length)
        {
            throw new InvalidOperationException(
                $"Native {description} is not a canonical multi-string.");
        }

        return values;
    }

    /// <summary>
    /// Non-empty path arrays are handed out as a read-only wrapper; an empty array is returned as
    /// it is, since it has nothing to change.
    /// </summary>
    private static IReadOnlyList<string> AsReadOnlyPaths(string[] paths) =>
        paths.Length == 0 ? paths : Array.AsReadOnly(paths);

    /// <summary>
    /// Validates the custom-command header, reads the names, arguments and content, and builds the
    /// managed invocation. Any inconsistency throws InvalidOperationException, which
    /// ExecuteCustomCommand answers with code 31.
    /// </summary>
    private static unsafe CustomCommandInvocation ConvertCustomCommandInvocation(
        NativeCustomCommandInvocation* invocation)
    {
        // Every count is capped, TotalContentItemCount must cover the delivered items, and a
        // non-zero count requires a non-null array or text pointer.
        if (invocation->Size < (uint)sizeof(NativeCustomCommandInvocation) ||
            invocation->Reserved != 0 ||
            (invocation->Flags & ~CustomContentItemsTruncated) != 0 ||
            invocation->ArgumentCount > MaximumCustomCommandArguments ||
            invocation->ContentItemCount > MaximumCustomCommandItems ||
            invocation->TotalContentItemCount < invocation->ContentItemCount ||
            invocation->ItemCharacterCount > MaximumCustomCommandItemCharacters ||
            (invocation->ArgumentCount != 0 && invocation->Arguments == null) ||
            (invocation->ContentItemCount != 0 && invocation->ContentItems == null) ||
            (invocation->ItemCharacterCount != 0 && invocation->ItemCharacters == null))
        {
            throw new InvalidOperationException(
                "Native Custom Command metadata is invalid or exceeds host limits.");
        }

        // Namespace and command names are required and at most 128 characters; description and
        // content path may be empty, up to 4096 characters.
        var namespaceName = ReadBoundedCustomString(invocation->NamespaceName,
            invocation->NamespaceNameLength, 128, required: true);
        var commandName = ReadBoundedCustomString(invocation->CommandName,
            invocation->CommandNameLength, 128, required: true);
        var description = ReadBoundedCustomString(invocation->Description,
            invocation->DescriptionLength, 4096);
        var contentPath = ReadBoundedCustomString(invocation->ContentPath,
            invocation->ContentPathLength, 4096);

        // Argument names are compared ordinally, so "Name" and "name" are two arguments; an exact
        // duplicate throws.
        var arguments = new Dictionary<string, CustomCommandArgument>(StringComparer.Ordinal);
        for (uint index = 0; index < invocation->ArgumentCount; ++index)
        {
            var argument = invocation->Arguments[index];
            if (argument.Size < (uint)sizeof(NativeCustomCommandArgument) ||
                (argument.Flags & ~CustomArgumentTrue) != 0)
            {
                throw new InvalidOperationException("Native Custom Command argument metadata is invalid.");
            }

            var name = ReadBoundedCustomString(argument.Name, argument.NameLength,
                128, required: true);
            var value = ReadBoundedCustomString(argument.Value, argument.ValueLength,
                MaximumCustomCommandTextCharacters);
            if (!arguments.TryAdd(name, new CustomCommandArgument(value,
                    (argument.Flags & CustomArgumentTrue) != 0)))
            {
                throw new InvalidOperationException(
                    "Native Custom Command arguments contain a duplicate name.");
            }
        }

        // The truncation flag must match the counts exactly: total 10 with 4 delivered requires
        // the flag, and total 4 with 4 delivered requires it to be clear.
        var itemsTruncated = (invocation->Flags & CustomContentItemsTruncated) != 0;
        if (itemsTruncated != invocation->TotalContentItemCount > invocation->ContentItemCount)
        {
            throw new InvalidOperationException(
                "Native Custom Command item truncation metadata is inconsistent.");
        }

        // Content kinds 0 to 5 are accepted; the cast below relies on that range.
        if (invocation->ContentKind > 5)
        {
            throw new InvalidOperationException("Native Custom Command content kind is unsupported.");
        }

        var kind = (CustomCommandContentKind)invocation->ContentKind;
        // Kinds 1 and 2 carry items, kinds 3 to 5 carry a path, and kind 0 carries neither.
        var hasContentItems = invocation->ContentKind is 1 or 2;
        var hasContentPath = invocation->ContentKind is 3 or 4 or 5;
        // The content must match its kind: no items or truncation for non-item kinds, no path for
        // non-path kinds, no items for path kinds, and at most one item for kind 1.
        if ((!hasContentItems && (invocation->ContentItemCount != 0 ||
                                  invocation->TotalContentItemCount != 0 ||
                                  invocation->ItemCharacterCount != 0 ||
                                  itemsTruncated)) ||
            (!hasContentPath && invocation->ContentPathLength != 0) ||
            (hasContentPath && invocation->ContentItemCount != 0) ||
            (invocation->ContentKind == 1 && invocation->ContentItemCount > 1))
        {
            throw new InvalidOperationException(
                "Native Custom Command content does not match its declared kind.");
        }

        // The checked cast cannot fail after the 1024-item cap, but keeps the conversion explicit.
        var items = new PanelFileItemSnapshot[
            checked((int)invocation->ContentItemCount)];
        for (var index = 0; index < items.Length; ++index)
        {
            items[index] = ConvertCustomCommandItem(
                invocation->ContentItems[index], invocation);
        }

        // contentPath is passed only for path kinds; other kinds get null instead of the empty
        // string read above.
        var content = new CustomCommandContent(kind,
            hasContentPath ? contentPath : null, Array.AsReadOnly(items),
            invocation->TotalContentItemCount, itemsTruncated);
        return new CustomCommandInvocation(namespaceName, commandName, description,
            new ReadOnlyDictionary<string, CustomCommandArgument>(arguments), content);
    }

    /// <summary>
    /// Item names and paths are offset-and-length ranges inside the invocation's shared
    /// ItemCharacters block; file times become UTC offsets or null.
    /// </summary>
    private static unsafe PanelFileItemSnapshot ConvertCustomCommandItem(
        NativePanelFileItemSnapshot item,
        NativeCustomCommandInvocation* invocation)
    {
        if (item.Size < (uint)sizeof(NativePanelFileItemSnapshot))
        {
            throw new InvalidOperationException(
                "Native Custom Command file-item metadata has an invalid size.");
        }

        return new PanelFileItemSnapshot(
            ReadCustomCommandItemString(invocation, item.NameOffset, item.NameLength),
            ReadCustomCommandItemString(invocation, item.FullPathOffset, item.FullPathLength),
            item.FileSize,
            (FileAttributes)item.WindowsAttributes,
            (item.Flags & FileItemDirectory) != 0,
            (item.Flags & FileItemVirtual) != 0,
            (item.Flags & FileItemRemote) != 0,
            ConvertCustomCommandFileTime(item.CreationTime),
            ConvertCustomCommandFileTime(item.LastAccessTime),
            ConvertCustomCommandFileTime(item.LastWriteTime));
    }

    private static unsafe string ReadCustomCommandItemString(
        NativeCustomCommandInvocation* invocation,
        uint offset,
        uint length)
    {
        // The sum is done in ulong so a huge offset cannot wrap around: offset 4,294,967,295 with
        // length 2 gives 4,294,967,297, which exceeds any valid count and throws.
        if ((ulong)offset + length > invocation->ItemCharacterCount)
        {
            throw new InvalidOperationException(
                "Native Custom Command file item contains an invalid string range.");
        }

        return length == 0 ? string.Empty :
            new string(invocation->ItemCharacters + offset, 0,
                checked((int)length));
    }

    /// <summary>
    /// Zero or negative file times mean no timestamp and become null; a value outside
    /// DateTimeOffset's range throws a custom-command error instead of ArgumentOutOfRangeException.
    /// </summary>
    private static DateTimeOffset? ConvertCustomCommandFileTime(long fileTime)
    {
        if (fileTime <= 0)
        {
            return null;
        }

        try
        {
            // FromFileTime produces a local-offset value; ToUniversalTime normalizes it to offset
            // zero.
            return DateTimeOffset.FromFileTime(fileTime).ToUniversalTime();
        }
        catch (ArgumentOutOfRangeException)
        {
            throw new InvalidOperationException(
                "Native Custom Command file item contains an invalid timestamp.");
        }
    }

    /// <summary>
    /// Shared by custom commands and script functions: the length must lie in 0 to maximumLength, a
    /// required string must be non-empty, and an embedded NUL throws after the copy.
    /// </summary>
    private static unsafe string ReadBoundedCustomString(
        char* text,
        int length,
        int maximumLength,
        bool required = false)
    {
        if (length < 0 || length > maximumLength || (text is null && length > 0) ||
            (required && length == 0))
        {
            throw new InvalidOperationException(
                "Native Custom Command contains an invalid string view.");
        }

        var value = length == 0 ? string.Empty : new string(text, 0, length);
        if (value.Contains('\0'))
        {
            throw new InvalidOperationException(
                "Native Custom Command strings cannot contain embedded NUL characters.");
        }

        return value;
    }

    /// <summary>
    /// Validates the script-function header, reads the id and name, and converts the parameters.
    /// Array parameters must take consecutive slices of the shared element table, in parameter
    /// order, that together use every element.
    /// </summary>
    private static unsafe ScriptFunctionInvocation ConvertScriptFunctionInvocation(
        NativeScriptFunctionInvocation* invocation)
    {
        if (invocation->Size < (uint)sizeof(NativeScriptFunctionInvocation) ||
            invocation->Reserved != 0 ||
            invocation->ParameterCount > MaximumScriptFunctionParameters ||
            invocation->ArrayElementCount > MaximumScriptArrayElements ||
            invocation->CharacterCount > MaximumScriptCharacters ||
            (invocation->ParameterCount != 0 && invocation->Parameters == null) ||
            (invocation->ArrayElementCount != 0 && invocation->ArrayElements == null) ||
            (invocation->CharacterCount != 0 && invocation->Characters == null) ||
            !IsSupportedScriptReturnType(invocation->ReturnType))
        {
            throw new InvalidOperationException(
                "Native Script Function metadata is invalid or exceeds host limits.");
        }

        var functionId = ReadBoundedCustomString(invocation->FunctionId,
            invocation->FunctionIdLength, 128, required: true);
        var functionName = ReadBoundedCustomString(invocation->FunctionName,
            invocation->FunctionNameLength, 128, required: true);
        var parameters = new ScriptFunctionValue[
            checked((int)invocation->ParameterCount)];
        // Running total of elements claimed by array parameters so far; each new array must start
        // exactly here.
        uint consumedElements = 0;
        for (var index = 0; index < parameters.Length; ++index)
        {
            var parameter = invocation->Parameters[index];
            // Example: with 5 elements, Array(first 0, count 2), Number, Array(first 2, count 3)
            // passes, while a second array starting at 3 fails because it would skip element 2.
            if (parameter.Type == ScriptValueArray)
            {
                if (parameter.FirstArrayElement != consumedElements ||
                    (ulong)parameter.FirstArrayElement + parameter.ArrayElementCount >
                        invocation->ArrayElementCount)
                {
                    throw new InvalidOperationException(
                        "Native Script Function array ranges are invalid.");
                }

                checked
                {
                    // Cannot overflow after the range check above, but checked arithmetic would
                    // throw rather than wrap.
                    consumedElements += parameter.ArrayElementCount;
                }
            }

            parameters[index] = ConvertScriptValue(parameter, invocation,
                allowArray: true);
        }

        // Elements not claimed by any array parameter are rejected.
        if (consumedElements != invocation->ArrayElementCount)
        {
            throw new InvalidOperationException(
                "Native Script Function contains unused array elements.");
        }

        // ReturnType was limited by IsSupportedScriptReturnType to the raw codes 0, 1, 2 and 4
        // before this cast.
        return new ScriptFunctionInvocation(functionId, functionName,
            (ScriptFunctionDataType)invocation->ReturnType,
            Array.AsReadOnly(parameters));
    }

    /// <summary>
    /// Converts one native value. Fields that the value's type does not use must be zero. Elements
    /// are converted with allowArray false, so an array inside an array falls through to the
    /// default branch and throws.
    /// </summary>
    private static unsafe ScriptFunctionValue ConvertScriptValue(
        NativeScriptValue value,
        NativeScriptFunctionInvocation* invocation,
        bool allowArray)
    {
        if (value.Size < (uint)sizeof(NativeScriptValue) || value.Reserved != 0)
        {
            throw new InvalidOperationException(
                "Native Script Function value metadata is invalid.");
        }

        switch (value.Type)
        {
            case (uint)ScriptFunctionDataType.Number:
                // A number must not carry a text range or an array range.
                if (value.TextOffset != 0 || value.TextLength != 0 ||
                    value.FirstArrayElement != 0 || value.ArrayElementCount != 0)
                {
                    throw new InvalidOperationException(
                        "Native Script Function number metadata is inconsistent.");
                }

                return ScriptFunctionValue.FromNumber(value.Number);

            case (uint)ScriptFunctionDataType.String:
                if (value.Number != 0 || value.FirstArrayElement != 0 ||
                    value.ArrayElementCount != 0)
                {
                    throw new InvalidOperationException(
                        "Native Script Function string metadata is inconsistent.");
                }

                // Text is an offset-and-length slice of the shared Characters block, checked in
                // ReadScriptText.
                return ScriptFunctionValue.FromString(
                    ReadScriptText(invocation, value.TextOffset, value.TextLength));

            case (uint)ScriptFunctionDataType.Array when allowArray:
                // The element range is checked again here against the whole element table.
                if (value.Number != 0 || value.TextOffset != 0 || value.TextLength != 0 ||
                    (ulong)value.FirstArrayElement + value.ArrayElementCount >
                        invocation->ArrayElementCount)
                {
                    throw new InvalidOperationException(
                        "Native Script Function array metadata is inconsistent.");
                }

                // The checked cast cannot fail for ranges under the 4096-element cap.
                var items = new ScriptFunctionValue[checked((int)value.ArrayElementCount)];
                for (uint index = 0; index < value.ArrayElementCount; ++index)
                {
                    items[index] = ConvertScriptValue(
                        invocation->ArrayElements[value.FirstArrayElement + index],
                        invocation, allowArray: false);
                }

                return ScriptFunctionValue.FromArray(items);

            default:
                throw new InvalidOperationException("Native Script Function value type is unsupported.");
        }
    }

    /// <summary>
    /// Reads a slice of the invocation's shared Characters block; the sum is computed in ulong so
    /// it cannot wrap, and embedded NUL is rejected after the copy.
    /// </summary>
    private static unsafe string ReadScriptText(
        NativeScriptFunctionInvocation* invocation,
        uint offset,
        uint length)
    {
        if ((ulong)offset + length > invocation->CharacterCount)
        {
            throw new InvalidOperationException(
                "Native Script Function contains an invalid text range.");
        }

        var value = length == 0 ? string.Empty :
            new string(invocation->Characters + offset, 0, checked((int)length));
        if (value.Contains('\0'))
        {
            throw new InvalidOperationException(
                "Native Script Function strings cannot contain embedded NUL characters.");
        }

        return value;
    }

    /// <summary>
    /// Builds the native form of a result value: all text goes into one shared StringBuilder, and
    /// each string records its offset and length in it. Example: ["ab", 7, "cde"] gives the text
    /// "abcde" and elements (offset 0, length 2), Number 7, (offset 2, length 3), with
    /// ArrayElementCount 3 on the top value.
    /// </summary>
    private static unsafe NativeScriptValue ConvertManagedScriptResultValue(
        ScriptFunctionValue value,
        StringBuilder characters,
        out NativeScriptValue[] arrayElements)
    {
        var result = new NativeScriptValue
        {
            Size = (uint)sizeof(NativeScriptValue),
            Type = (uint)value.Type
        };

        switch (value.Type)
        {
            case ScriptFunctionDataType.Number:
                result.Number = value.Number;
                arrayElements = [];
                return result;

            case ScriptFunctionDataType.String:
                var text = value.Text ??
                    throw new InvalidOperationException("A Script Function string value is null.");
                // The offset is the builder's length before appending, so strings are laid out in
                // the order they are met.
                result.TextOffset = checked((uint)characters.Length);
                result.TextLength = checked((uint)text.Length);
                AppendScriptResultText(characters, text);
                arrayElements = [];
                return result;

            case ScriptFunctionDataType.Array:
                // Result arrays have the same 4096-element cap as incoming arrays.
                if (value.Items.Count > MaximumScriptArrayElements)
                {
                    throw new InvalidOperationException(
                        "A Script Function array result exceeds the host limit.");
                }

                arrayElements = new NativeScriptValue[value.Items.Count];
                result.ArrayElementCount = checked((uint)value.Items.Count);
                for (var index = 0; index < arrayElements.Length; ++index)
                {
                    var item = value.Items[index];
                    // Array elements may only be numbers or strings; anything else throws before
                    // anything is sent.
                    if (item.Type == ScriptFunctionDataType.Number)
                    {
                        arrayElements[index] = new NativeScriptValue
                        {
                            Size = (uint)sizeof(NativeScriptValue),
                            Type = (uint)ScriptFunctionDataType.Number,
                            Number = item.Number
                        };
                    }
                    else if (item.Type == ScriptFunctionDataType.String)
                    {
                        var itemText = item.Text ??
                            throw new InvalidOperationException("A Script Function array string is null.");
                        arrayElements[index] = new NativeScriptValue
                        {
                            Size = (uint)sizeof(NativeScriptValue),
                            Type = (uint)ScriptFunctionDataType.String,
                            TextOffset = checked((uint)characters.Length),
                            TextLength = checked((uint)itemText.Length)
                        };
                        AppendScriptResultText(characters, itemText);
                    }
                    else
                    {
                        throw new InvalidOperationException(
                            "A Script Function array can contain only numbers and strings.");
                    }
                }

                return result;

            default:
                throw new InvalidOperationException(
                    "A Script Function result type is unsupported.");
        }
    }

    /// <summary>
    /// Caps the total result text at MaximumScriptCharacters, written as a subtraction so the check
    /// cannot overflow: with 1,048,570 characters already used, a 10-character string exceeds the 6
    /// left and throws.
    /// </summary>
    private static void AppendScriptResultText(StringBuilder characters, string value)
    {
        if (value.Contains('\0') || value.Length > MaximumScriptCharacters - characters.Length)
        {
            throw new InvalidOperationException(
                "Script Function result text contains an embedded NUL or exceeds the host limit.");
        }

        characters.Append(value);
    }

    /// <summary>
    /// Sends the handler's answer: handled flag, error code and script-result text. Text over the
    /// limit or with a NUL throws before anything is sent. True when the host accepted it.
    /// </summary>
    private static unsafe bool CompleteCustomCommandResult(nint resultContext, CustomCommandResult result)
    {
        // A null script result is sent as empty text.
        var text = result.ScriptResult ?? string.Empty;
        if (text.Length > MaximumCustomCommandScriptResultCharacters || text.Contains('\0'))
        {
            throw new InvalidOperationException(
                "A Custom Command script result contains an embedded NUL or exceeds the host limit.");
        }

        fixed (char* characters = text)
        {
            return _services.CompleteCustomCommand(resultContext, result.Handled ? 1 : 0,
                result.ErrorCode, characters, text.Length) == 0;
        }
    }

    /// <summary>
    /// Answers not handled with the error code and no text. It also runs on failure paths, so it
    /// does not throw: 0 when the host accepted the answer, 2 when it refused it.
    /// </summary>
    private static unsafe int CompleteCustomCommandFailure(nint resultContext, uint errorCode) =>
        _services.CompleteCustomCommand(resultContext, 0, errorCode, null, 0) == 0 ? 0 : 2;

    /// <summary>
    /// A failed result sends its error without a value. A succeeded one must carry a value of the
    /// declared return type, or no value for None; a mismatch throws before anything is sent. The
    /// value travels as one NativeScriptValue with its array elements and one character block.
    /// True when the host accepted the answer.
    /// </summary>
    private static unsafe bool CompleteScriptFunctionResult(
        nint resultContext,
        ScriptFunctionResult result,
        ScriptFunctionDataType returnType)
    {
        if (!result.Succeeded)
        {
            return CompleteScriptFunctionFailure(resultContext, result.Error) == 0;
        }

        // With return type None a value must be absent; otherwise its type must match. Number with
        // a null value also throws, because null is not equal to Number.
        if (returnType == ScriptFunctionDataType.None
                ? result.Value is not null
                : result.Value?.Type != returnType)
        {
            throw new InvalidOperationException(
                "The Script Function result does not match its declared return type.");
        }

        // Reached only for return type None, which succeeds without any payload.
        if (result.Value is null)
        {
            return _services.CompleteScriptFunction(resultContext, 1, (uint)ScriptFunctionError.None,
                null, null, 0, null, 0) == 0;
        }

        var characters = new StringBuilder();
        var value = ConvertManagedScriptResultValue(result.Value, characters, out var arrayElements);
        var text = characters.ToString();
        // Pinning an empty element array yields a null pointer, which is sent with a count of 0.
        fixed (NativeScriptValue* elements = arrayElements)
        fixed (char* textCharacters = text)
        {
            return _services.CompleteScriptFunction(resultContext, 1, (uint)ScriptFunctionError.None,
                &value, elements, (uint)arrayElements.Length, textCharacters, (uint)text.Length) == 0;
        }
    }

    /// <summary>
    /// Answers failure with the error and no value. It also runs on failure paths, so it does not
    /// throw: 0 when the host accepted the answer, 2 when it refused it.
    /// </summary>
    private static unsafe int CompleteScriptFunctionFailure(nint resultContext, ScriptFunctionError error) =>
        _services.CompleteScriptFunction(resultContext, 0, (uint)error, null, null, 0, null, 0) == 0 ? 0 : 2;

    /// <summary>
    /// Compares raw native codes, not the managed enum: 0 none, 1 string, 2 number, 4 array.
    /// </summary>
    private static bool IsSupportedScriptReturnType(uint type) =>
        type is ScriptValueNone or ScriptValueNumber or ScriptValueString or ScriptValueArray;

    /// <summary>
    /// Read with Volatile so a disable recorded by another thread's failure is seen without taking
    /// a lock.
    /// </summary>
    private static bool IsProviderDisabled(ProviderHealth? health) =>
        health is not null && Volatile.Read(in health.Disabled) != 0;

    /// <summary>
    /// Opens files through an IFileHandler. Kind must be 1 to 3, there must be 1 to 1024 paths, at
    /// most 256 options and at most 1,048,576 characters in each block. Returns 1 for invalid input
    /// or an unusable instance, 2 when busy or when Open returns false, 3 on an exception.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int DispatchFileHandler(
        ulong instanceHandle,
        nint callContext,
        NativeFileHandlerInvocation* invocation)
    {
        NativeExtensionContext? context = null;
        ManagedInstance? instance = null;
        bool completeDestroy = false;
        try
        {
            if (invocation == null || invocation->Size < (uint)sizeof(NativeFileHandlerInvocation) ||
                invocation->Reserved != 0 || invocation->Flags != 0 ||
                invocation->Kind is < 1 or > 3 ||
                invocation->PathCount > MaximumFileHandlerPaths || invocation->PathCount == 0 ||
                invocation->OptionCount > MaximumFileHandlerOptions ||
                invocation->PathCharacterCount > MaximumFileHandlerCharacters ||
                invocation->OptionCharacterCount > MaximumFileHandlerCharacters)
            {
                return 1;
            }

            lock (SyncRoot)
            {
                if (!Instances.TryGetValue(instanceHandle, out instance))
                {
                    return 1;
                }
            }

            lock (instance.NativeServiceLock)
            {
                if (!instance.NativeServicesActive)
                {
                    return 1;
                }

                lock (instance.SyncRoot)
                {
                // An instance whose extension does not implement IFileHandler is treated like an
                // unavailable one and returns 1.
                if (instance.Destroyed || instance.Extension is not IFileHandler fileHandler)
                {
                    return 1;
                }

                if (instance.ActiveCallbackDepth != 0)
                {
                    return 2;
                }

                // Paths and options are parsed under the instance locks, before the callback depth
                // is raised.
                var paths = ReadMultiString(invocation->Paths, invocation->PathCharacterCount,
                    invocation->PathCount, "file-handler paths");
                // Options arrive as alternating key and value strings, so the multi-string must
                // hold exactly OptionCount × 2 values; the checked product is at most 512.
                var optionStrings = ReadMultiString(invocation->Options,
                    invocation->OptionCharacterCount, checked(invocation->OptionCount * 2),
                    "file-handler options");
                // Keys compare case-insensitively and a later pair overwrites an earlier one:
                // "Mode", "fast", "mode", "slow" leaves one entry, keyed "Mode", with the value
                // "slow".
                var options = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                for (var index = 0; index < optionStrings.Length; index += 2)
                {
                    options[optionStrings[index]] = optionStrings[index + 1];
                }

                context = new NativeExtensionContext(
                    instance,
                    callContext,
                    instance.UiDispatcher,
                    instance.WindowService,
                    instance.Lifetime);
                ++instance.ActiveCallbackDepth;
                try
                {
                    var fileInvocation = new FileHandlerInvocation(
                        (FileHandlerKind)invocation->Kind,
                        paths, options);
                    return fileHandler.Open(fileInvocation, context) ? 0 : 2;
                }
                finally
                {
                    context.Invalidate();
                    context = null;
                    completeDestroy = EndManagedCallback(instance);
                }
                }
            }
        }
        catch (Exception exception)
        {
            TryLogInstanceException(instance, callContext, nameof(DispatchFileHandler), exception);
            return 3;
        }
        finally
        {
            context?.Invalidate();
            if (completeDestroy && instance is not null)
            {
                CompleteDestroy(instance, callContext);
            }
        }
    }

    /// <summary>
    /// Resets the consecutive-failure count, then logs one warning per provider instance the first
    /// time a call takes two seconds or more; CompareExchange ensures only one thread logs it.
    /// </summary>
    private static void RecordProviderSuccess(
        ProviderHealth health,
        nint callContext,
        string operation,
        long started)
    {
        Volatile.Write(ref health.ConsecutiveFailures, 0);
        var elapsed = Stopwatch.GetTimestamp() - started;
        if (elapsed < Stopwatch.Frequency * 2 ||
            Interlocked.CompareExchange(ref health.SlowWarningLogged, 1, 0) != 0)
        {
            return;
        }

        var duration = TimeSpan.FromSeconds((double)elapsed / Stopwatch.Frequency);
        try
        {
            Log(callContext, ExtensionLogLevel.Warning,
                $"Managed {operation} callback took {duration.TotalMilliseconds:F0} ms. " +
                "Further slow-call warnings are suppressed for this provider instance.");
        }
        catch
        {
            // Logging failures must not change the provider result.
        }
    }

    /// <summary>
    /// Counts consecutive failures: the first is logged in full, the second is silent, the third
    /// disables the provider once and logs a summary, and later ones are silent. Any success in
    /// between resets the count, so fail, fail, success, fail logs the last failure in full again.
    /// </summary>
    private static void RecordProviderFailure(
        ProviderHealth? health,
        nint callContext,
        string operation,
        Exception exception)
    {
        if (health is null)
        {
            TryLogException(callContext, operation, exception);
            return;
        }

        var failures = Interlocked.Increment(ref health.ConsecutiveFailures);
        var disabledNow = failures >= 3 &&
                          Interlocked.CompareExchange(ref health.Disabled, 1, 0) == 0;
        if (failures == 1)
        {
            TryLogException(callContext, operation, exception);
            return;
        }

        if (disabledNow)
        {
            try
            {
                Log(callContext, ExtensionLogLevel.Error,
                    $"Managed {operation} provider was disabled after {failures} consecutive failures. " +
                    "Repeated exception details were suppressed.");
            }
            catch
            {
                // Logging failures must not change the provider result.
            }
        }
    }

    /// <summary>
    /// Logs an operation failure with the full exception text and swallows any failure of logging
    /// itself.
    /// </summary>
    private static void TryLogException(nint callContext, string operation, Exception exception)
    {
        try
        {
            Log(callContext, ExtensionLogLevel.Error,
                $"Managed extension {operation} failed: {exception}");
        }
        catch
        {
            // Logging failures must not hide the original operation result.
        }
    }

    /// <summary>
    /// Logs through the instance only while its native services are active, so a failure reported
    /// after teardown produces no host call; with no instance, it logs directly.
    /// </summary>
    private static void TryLogInstanceException(
        ManagedInstance? instance,
        nint callContext,
        string operation,
        Exception exception)
    {
        try
        {
            if (instance is null)
            {
                TryLogException(callContext, operation, exception);
                return;
            }

            lock (instance.NativeServiceLock)
            {
                if (instance.NativeServicesActive)
                {
                    TryLogException(callContext, operation, exception);
                }
            }
        }
        catch
        {
            // Logging failures must not hide the original operation result.
        }
    }

    /// <summary>
    /// Disposes the extension if it implements IDisposable; returns false and logs when Dispose
    /// throws, which the destroy paths turn into result 1.
    /// </summary>
    private static bool DisposeSafely(IApplicationExtension? extension, nint callContext, string operation)
    {
        try
        {
            (extension as IDisposable)?.Dispose();
            return true;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, operation, exception);
            return false;
        }
    }

    /// <summary>
    /// Overload used for the provider extensions; a null extension counts as disposed.
    /// </summary>
    private static bool DisposeSafely(IDisposable? extension, nint callContext, string operation)
    {
        try
        {
            extension?.Dispose();
            return true;
        }
        catch (Exception exception)
        {
            TryLogException(callContext, operation, exception);
            return false;
        }
    }

    /// <summary>
    /// Keeps the load context referenced alongside the entry type and kind for as long as the
    /// handle stays in Extensions.
    /// </summary>
    private sealed record LoadedExtension(
        ExtensionLoadContext LoadContext,
        Type EntryType,
        uint Kind);

    /// <summary>
    /// State of one application instance. NativeServiceLock is held while a callback or host
    /// service call runs; SyncRoot guards the counters, flags and sets. The service flag is
    /// switched off once during teardown and never turned back on.
    /// </summary>
    internal sealed class ManagedInstance
    {
        public object SyncRoot { get; } = new();
        public object NativeServiceLock { get; } = new();
        /// <summary>
        /// Ordinal sets of command ids whose state query threw; for the rest of the instance's life
        /// those ids are answered without calling the extension.
        /// </summary>
        public HashSet<string> DisabledCommandStateQueries { get; } = new(StringComparer.Ordinal);
        public HashSet<string> DisabledContextMenuStateQueries { get; } = new(StringComparer.Ordinal);
        public HashSet<string> DisabledTabContextMenuStateQueries { get; } = new(StringComparer.Ordinal);
        /// <summary>
        /// Cleared under the global lock by CancelPendingUiWork during teardown; the ids set beside
        /// it are also changed under that lock.
        /// </summary>
        public bool AcceptsUiWork { get; set; } = true;
        public HashSet<ulong> PendingUiWorkItemIds { get; } = [];
        /// <summary>
        /// Pending tracked file operations by operation id, guarded by the instance SyncRoot;
        /// cleared at teardown so a late completion finds no ticket.
        /// </summary>
        public Dictionary<ulong, NativeFileOperationTicket> PendingFileOperations { get; } = [];
        public bool NativeServicesActive { get; set; } = true;

        /// <summary>
        /// Each helper keeps a reference back to this instance, and a single AsyncCommandContext
        /// serves every async command it runs.
        /// </summary>
        public ManagedInstance(IApplicationExtension extension, nint callContext)
        {
            Extension = extension;
            CallContext = callContext;
            UiDispatcher = new NativeUiDispatcher(this);
            WindowService = new NativeWindowService(this);
            Lifetime = new NativeExtensionLifetime(this);
            AsyncCommandContext = new NativeAsyncCommandContext(this);
        }

        public IApplicationExtension Extension { get; }
        /// <summary>
        /// The call context passed to Create; UI work items, logging, progress and file-operation
        /// cancellation use it because they run outside any particular host call.
        /// </summary>
        public nint CallContext { get; }
        public IUiDispatcher UiDispatcher { get; }
        public NativeWindowService WindowService { get; }
        public NativeExtensionLifetime Lifetime { get; }
        public IAsyncCommandContext AsyncCommandContext { get; }
        /// <summary>
        /// Changed only under SyncRoot; non-zero while a callback is in progress, which makes
        /// nested host calls take their busy paths.
        /// </summary>
        public int ActiveCallbackDepth { get; set; }
        public bool DestroyRequested { get; set; }
        public bool Destroyed { get; set; }
        /// <summary>
        /// Panel-event coalescing state: the ORed flags, whether a work item is queued, and that
        /// item's id so a host cancel can reset the state.
        /// </summary>
        public uint PendingPanelEventFlags { get; set; }
        public bool PanelEventQueued { get; set; }
        public ulong PanelEventWorkItemId { get; set; }

        /// <summary>
        /// Takes a new operation id from the process-wide counter, then refuses with
        /// ObjectDisposedException once destroy has started or been requested, so no ticket is
        /// added after teardown has snapshotted the table.
        /// </summary>
        public NativeFileOperationTicket BeginFileOperation()
        {
            var operationId = unchecked((ulong)Interlocked.Increment(
                ref NativeExports._nextFileOperationId));
            var ticket = new NativeFileOperationTicket(this, operationId);
            lock (SyncRoot)
            {
                if (Destroyed || DestroyRequested)
                {
                    throw new ObjectDisposedException(nameof(IFileOperationService));
                }

                PendingFileOperations.Add(operationId, ticket);
            }

            return ticket;
        }

        /// <summary>
        /// Removing the ticket under the lock lets only one caller complete it; an id that is
        /// unknown or already removed is ignored.
        /// </summary>
        public void CompleteFileOperation(ulong operationId, FileOperationResult result)
        {
            NativeFileOperationTicket? ticket;
            lock (SyncRoot)
            {
                if (!PendingFileOperations.Remove(operationId, out ticket))
                {
                    return;
                }
            }

            ticket.Complete(result);
        }

        /// <summary>
        /// Asks the host to cancel a tracked operation that it has not completed yet; true when the
        /// host accepted. After teardown has switched the services off, nothing reaches the host.
        /// </summary>
        public unsafe bool RequestFileOperationCancellation(ulong operationId)
        {
            lock (NativeServiceLock)
            {
                if (!NativeServicesActive)
                {
                    return false;
                }

                int cancelled;
                var result = _services.CancelTrackedFileOperation(CallContext, operationId, &cancelled);
                // Anything other than status 0 with a cancelled value of 0 or 1 is treated as a
                // host failure and throws.
                if (result != 0 || cancelled is not (0 or 1))
                {
                    throw new InvalidOperationException(
                        $"Native file-operation cancellation failed with result {result}.");
                }

                return cancelled == 1;
            }
        }
    }

    /// <summary>
    /// Async-command context built once per instance; it exposes only the lifetime, dispatcher and
    /// window service, which stay valid after the call that started the command returns.
    /// </summary>
    private sealed class NativeAsyncCommandContext : IAsyncCommandContext
    {
        private readonly ManagedInstance _instance;
        public NativeAsyncCommandContext(ManagedInstance instance) => _instance = instance;
        public IExtensionLifetime Lifetime => _instance.Lifetime;
        public IUiDispatcher Ui => _instance.UiDispatcher;
        public IWindowService Windows => _instance.WindowService;
    }

    /// <summary>
    /// Per-instance lifetime: tracks background tasks and progress windows, supplies the stopping
    /// token, and logs to the host until it is deactivated.
    /// </summary>
    internal sealed class NativeExtensionLifetime : IExtensionLifetime, IExtensionLogger
    {
        private readonly ManagedInstance _instance;
        private readonly object _syncRoot = new();
        private readonly CancellationTokenSource _stopping = new();
        private readonly HashSet<Task> _tasks = [];
        private readonly HashSet<NativeExtensionProgress> _progressWindows = [];
        private bool _acceptingTasks = true;
        private bool _loggerActive = true;
        public NativeExtensionLifetime(ManagedInstance instance) => _instance = instance;
        public CancellationToken Stopping => _stopping.Token;
        public IExtensionLogger Logger => this;

        /// <summary>
        /// Runs the operation synchronously under the lifetime lock until its first await, so
        /// BeginStopping cannot slip in between the acceptance check and tracking. A synchronous
        /// throw or a null task becomes a faulted tracked task; each task is removed and any
        /// failure logged when it completes.
        /// </summary>
        public Task RunBackgroundTask(
            string name,
            Func<CancellationToken, Task> operation)
        {
            ArgumentException.ThrowIfNullOrWhiteSpace(name);
            ArgumentNullException.ThrowIfNull(operation);
            // Names are limited to 128 characters without NUL; Execute uses "command:" plus the
            // command id.
            if (name.Length > MaximumOperationNameCharacters || name.Contains('\0'))
            {
                throw new ArgumentException(
                    $"Operation names cannot contain NUL or exceed {MaximumOperationNameCharacters} characters.",
                    nameof(name));
            }

            Task task;
            lock (_syncRoot)
            {
                if (!_acceptingTasks)
                {
                    throw new ObjectDisposedException(nameof(IExtensionLifetime));
                }

                try
                {
                    task = operation(_stopping.Token) ??
                        throw new InvalidOperationException(
                            "The background operation returned a null task.");
                }
                catch (Exception exception)
                {
                    task = Task.FromException(exception);
                }

                _tasks.Add(task);
            }

            // The continuation runs synchronously on the completing thread, and no cancellation
            // token can skip it, so every tracked task is removed exactly once.
            _ = task.ContinueWith(
                completed => CompleteTask(name, completed),
                CancellationToken.None,
                TaskContinuationOptions.ExecuteSynchronously,
                TaskScheduler.Default);
            return task;
        }

        /// <summary>
        /// Throws ObjectDisposedException once the logger is deactivated or native services are
        /// off; the host call itself runs under NativeServiceLock, so teardown waits for it.
        /// </summary>
        public void Log(ExtensionLogLevel level, string message)
        {
            ArgumentNullException.ThrowIfNull(message);

            lock (_syncRoot)
            {
                if (!_loggerActive)
                {
                    throw new ObjectDisposedException(nameof(IExtensionLogger));
                }
            }

            lock (_instance.NativeServiceLock)
            {
                if (!_instance.NativeServicesActive)
                {
                    throw new ObjectDisposedException(nameof(IExtensionLogger));
                }

                NativeExports.Log(_instance.CallContext, level, message);
            }
        }

        /// <summary>
        /// Validates the definition, creates the host progress window under NativeServiceLock and
        /// tracks the wrapper; a non-zero status or a zero handle throws.
        /// </summary>
        public unsafe IExtensionProgress CreateProgress(ExtensionProgressDefinition definition)
        {
            ArgumentNullException.ThrowIfNull(definition);
            ValidateProgressDefinition(definition);
            lock (_instance.NativeServiceLock)
            {
                if (!_instance.NativeServicesActive)
                {
                    throw new ObjectDisposedException(nameof(IExtensionLifetime));
                }

                ulong handle = 0;
                int result;
                fixed (char* title = definition.Title)
                fixed (char* message = definition.Message)
                {
                    result = NativeExports.Services.CreateProgress(_instance.CallContext, title,
                        definition.Title.Length, message, definition.Message.Length, definition.Maximum,
                        (uint)definition.Unit, &handle);
                }

                if (result != 0 || handle == 0)
                {
                    throw new InvalidOperationException(
                        $"Native progress creation failed with result {result}.");
                }

                // Tracked until disposed, so teardown closes any progress window left open.
                var progress = new NativeExtensionProgress(this, _instance, handle, definition.Maximum);
                lock (_syncRoot)
                {
                    _progressWindows.Add(progress);
                }

                return progress;
            }
        }

        /// <summary>
        /// Idempotent: only the first call stops accepting tasks and cancels the token.
        /// Cancellation runs outside the lock, since registered callbacks run synchronously, and a
        /// throwing callback is logged instead of ending teardown.
        /// </summary>
        internal void BeginStopping()
        {
            lock (_syncRoot)
            {
                if (!_acceptingTasks)
                {
                    return;
                }

                _acceptingTasks = false;
            }

            try
            {
                _stopping.Cancel();
            }
            catch (Exception exception)
            {
                TryLog("Managed extension cancellation callback failed during shutdown: " +
                       exception, ExtensionLogLevel.Error);
            }
        }

        /// <summary>
        /// Waits up to five seconds for the tasks tracked at the time of the call and logs how many
        /// were still running on timeout; no new task can be added by then because BeginStopping
        /// ran first.
        /// </summary>
        internal void WaitForTrackedTasks()
        {
            Task[] tasks;
            lock (_syncRoot)
            {
                tasks = _tasks.ToArray();
            }

            if (tasks.Length == 0)
            {
                return;
            }

            try
            {
                if (!Task.WhenAll(tasks).Wait(ShutdownWait))
                {
                    var pending = tasks.Count(task => !task.IsCompleted);
                    TryLog($"Managed extension shutdown timed out with {pending} background task(s) still running.",
                        ExtensionLogLevel.Warning);
                }
            }
            catch (AggregateException)
            {
                // Individual task failures were already observed and logged.
            }
        }

        /// <summary>
        /// After this, Log throws, so later logging attempts from tasks that outlived the wait fail
        /// inside TryLog.
        /// </summary>
        internal void Deactivate()
        {
            lock (_syncRoot)
            {
                _loggerActive = false;
            }
        }

        /// <summary>
        /// Snapshots and clears the set under the lock, then closes each window outside it.
        /// </summary>
        internal void CloseProgressWindows()
        {
            NativeExtensionProgress[] disposable;
            lock (_syncRoot)
            {
                disposable = _progressWindows.ToArray();
                _progressWindows.Clear();
            }

            foreach (var progress in disposable)
            {
                progress.CloseFromOwner();
            }
        }

        internal void RemoveProgress(NativeExtensionProgress progress)
        {
            lock (_syncRoot)
            {
                _progressWindows.Remove(progress);
            }
        }

        /// <summary>
        /// Removes the finished task from tracking and logs the base exception of a faulted task;
        /// canceled tasks are not logged.
        /// </summary>
        private void CompleteTask(string name, Task task)
        {
            lock (_syncRoot)
            {
                _tasks.Remove(task);
            }

            if (task.IsFaulted && task.Exception is not null)
            {
                TryLog($"Managed extension background operation '{name}' failed: " +
                       task.Exception.GetBaseException(), ExtensionLogLevel.Error);
            }
        }

        /// <summary>
        /// Used for teardown messages; a deactivated logger or any other logging failure is
        /// swallowed.
        /// </summary>
        private void TryLog(string message,
            ExtensionLogLevel level = ExtensionLogLevel.Warning)
        {
            try
            {
                Log(level, message);
            }
            catch
            {
                // Logging teardown failures must not hide the original operation result.
            }
        }

        /// <summary>
        /// A title must be 1 to 256 non-whitespace characters without NUL, the message at most 2048
        /// characters without NUL, the maximum above zero and the unit a defined value.
        /// </summary>
        private static void ValidateProgressDefinition(ExtensionProgressDefinition definition)
        {
            if (string.IsNullOrWhiteSpace(definition.Title) || definition.Title.Length > 256 ||
                definition.Title.Contains('\0'))
            {
                throw new ArgumentException(
                    "A progress title must contain 1-256 characters without NUL.",
                    nameof(definition));
            }

            if (definition.Message.Length > 2048 || definition.Message.Contains('\0'))
            {
                throw new ArgumentException(
                    "A progress message cannot exceed 2048 characters or contain NUL.",
                    nameof(definition));
            }

            if (definition.Maximum == 0 || !Enum.IsDefined(definition.Unit))
            {
                throw new ArgumentException(
                    "A progress definition requires a positive maximum and valid unit.",
                    nameof(definition));
            }
        }

        private static readonly TimeSpan ShutdownWait = TimeSpan.FromSeconds(5);
        private const int MaximumOperationNameCharacters = 128;
    }

    internal sealed partial class NativeExtensionProgress : IExtensionProgress
    {
        /// <summary>
        /// Progress window owned by a lifetime; _maximum bounds the current value in Report.
        /// </summary>
        private readonly NativeExtensionLifetime _owner;
        private readonly ManagedInstance _instance;
        private readonly ulong _handle;
        private readonly ulong _maximum;
        private readonly object _syncRoot = new();
        private bool _cancellationRequested;
        private bool _closed;

        public NativeExtensionProgress(
            NativeExtensionLifetime owner,
            ManagedInstance instance,
            ulong handle,
            ulong maximum)
        {
            _owner = owner;
            _instance = instance;
            _handle = handle;
            _maximum = maximum;
        }

        /// <summary>
        /// Returns true at once when the extension is stopping; otherwise it polls through Update
        /// with no new values and then reads _cancellationRequested, checking the stopping token
        /// once more.
        /// </summary>
        public bool IsCancellationRequested
        {
            get
            {
                var extensionStopping = _owner.Stopping;
                if (extensionStopping.IsCancellationRequested)
                {
                    return true;
                }

                Update(null, null, null);
                return _cancellationRequested || extensionStopping.IsCancellationRequested;
            }
        }

        /// <summary>
        /// current may not exceed the declared maximum: with a maximum of 100, Report(101) throws.
        /// item may hold up to 4096 characters and message up to 2048, neither with NUL.
        /// </summary>
        public void Report(ulong current, string? item = null, string? message = null)
        {
            if (current > _maximum)
            {
                throw new ArgumentOutOfRangeException(nameof(current),
                    "Progress cannot exceed its declared maximum.");
            }

            ValidateOptionalText(item, 4096, nameof(item));
            ValidateOptionalText(message, 2048, nameof(message));
            Update(current, item, message);
        }

        /// <summary>
        /// The exception carries the lifetime's stopping token even when the cancellation came from
        /// the host.
        /// </summary>
        public void ThrowIfCancellationRequested()
        {
            if (IsCancellationRequested)
            {
                throw new OperationCanceledException(_owner.Stopping);
            }
        }

        /// <summary>
        /// Removes itself from the owner's tracking before closing, so CloseProgressWindows at
        /// teardown does not close it a second time.
        /// </summary>
        public void Dispose()
        {
            _owner.RemoveProgress(this);
            CloseFromOwner();
        }

        private static void ValidateOptionalText(string? value, int maximumLength,
            string parameterName)
        {
            if (value is not null &&
                (value.Length > maximumLength || value.Contains('\0')))
            {
                throw new ArgumentException(
                    $"Progress text cannot exceed {maximumLength} characters or contain NUL.",
                    parameterName);
            }
        }
    }

    /// <summary>
    /// File-property provider state: the same two-lock scheme as ManagedInstance but without
    /// callback depth, so calls on one provider simply queue on the locks.
    /// </summary>
    private sealed class ManagedFilePropertyInstance
    {
        public ManagedFilePropertyInstance(
            IFilePropertyProviderExtension extension,
            nint callContext)
        {
            Extension = extension;
            CallContext = callContext;
            SyncRoot = new object();
            NativeServiceLock = new object();
            NativeServicesActive = true;
            Health = new ProviderHealth();
        }

        public IFilePropertyProviderExtension Extension { get; }
        public nint CallContext { get; }
        public object SyncRoot { get; }
        public object NativeServiceLock { get; }
        public bool NativeServicesActive { get; set; }
        public bool Destroyed { get; set; }
        public ProviderHealth Health { get; }
    }

    /// <summary>
    /// Thumbnail-provider state with the same locking, destroyed flag and health tracking as the
    /// file-property instance.
    /// </summary>
    private sealed class ManagedThumbnailInstance
    {
        public ManagedThumbnailInstance(IThumbnailProviderExtension extension)
        {
            Extension = extension;
            SyncRoot = new object();
            NativeServiceLock = new object();
            NativeServicesActive = true;
            Health = new ProviderHealth();
        }

        public IThumbnailProviderExtension Extension { get; }
        public object SyncRoot { get; }
        public object NativeServiceLock { get; }
        public bool NativeServicesActive { get; set; }
        public bool Destroyed { get; set; }
        public ProviderHealth Health { get; }
    }

    /// <summary>
    /// Plain int fields so the counters and flags can be changed with Interlocked and read with
    /// Volatile from any thread.
    /// </summary>
    private sealed class ProviderHealth
    {
        public int ConsecutiveFailures;
        public int Disabled;
        public int SlowWarningLogged;
    }

    /// <summary>
    /// Boundary wrapper for GetThumbnailCore: clears the result to zero dimensions, counts the
    /// failure against the provider's health when the handle can be resolved, and returns 2.
    /// </summary>
    [UnmanagedCallersOnly(CallConvs = [typeof(CallConvStdcall)])]
    public static unsafe int GetThumbnail(
        ulong instanceHandle,
        nint callContext,
        NativeThumbnailInvocation* invocation,
        byte* pixels,
        uint pixelCapacity,
        NativeThumbnailResult* thumbnailResult)
    {
        try
        {
            return GetThumbnailCore(instanceHandle, callContext, invocation, pixels,
                pixelCapacity, thumbnailResult);
        }
        catch (Exception exception)
        {
            if (thumbnailResult != null)
            {
                *thumbnailResult = new NativeThumbnailResult
                {
                    Size = (uint)sizeof(NativeThumbnailResult)
                };
            }

            var instance = TryResolve(ThumbnailInstances, instanceHandle);
            RecordProviderFailure(instance?.Health, callContext,
                "thumbnail generation", exception);
            return 2;
        }
    }

    /// <summary>
    /// A queued UI callback with its owning instance; Completion is null for Post and set for
    /// Invoke and InvokeAsync, which wait on it.
    /// </summary>
    private sealed class PendingUiWorkItem(
        ManagedInstance instance,
        Action<IExtensionContext> callback,
        TaskCompletionSource<bool>? completion)
    {
        public ManagedInstance Instance { get; } = instance;
        public Action<IExtensionContext> Callback { get; } = callback;
        public TaskCompletionSource<bool>? Completion { get; } = completion;
    }

    /// <summary>
    /// UI dispatcher for one instance: runs callbacks inline when the host reports the main thread
    /// and otherwise queues them as work items.
    /// </summary>
    private sealed class NativeUiDispatcher(NativeExports.ManagedInstance instance) : IUiDispatcher
    {
        private readonly NativeExports.ManagedInstance _instance = instance;
        private static readonly TimeSpan InvokeTimeout = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Asks the host on each call whether the current thread is its main thread.
        /// </summary>
        public bool CheckAccess() => NativeExports.QueryHostInformation(
            GetInstance()).IsMainThread != 0;

        /// <summary>
        /// Fire-and-forget: the item has no completion, so callback exceptions are logged by
        /// ExecuteUiAction instead of reaching the caller.
        /// </summary>
        public void Post(Action<IExtensionContext> callback)
        {
            ArgumentNullException.ThrowIfNull(callback);

            NativeExports.QueueUiWorkItem(GetInstance(), callback, null);
        }

        /// <summary>
        /// On the main thread the callback runs inline, possibly nested inside another callback;
        /// otherwise it is queued and the caller blocks for up to 30 seconds, rethrowing the
        /// callback's exception.
        /// </summary>
        public void Invoke(Action<IExtensionContext> callback)
        {
            ArgumentNullException.ThrowIfNull(callback);

            var instance = GetInstance();
            if (NativeExports.QueryHostInformation(instance).IsMainThread != 0)
            {
                NativeExports.ExecuteUiAction(instance, callback, containExceptions: false);
                return;
            }

            // Continuations run asynchronously, so completing the task on the host thread does not
            // run the waiter's code inline.
            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            ulong workItemId;
            try
            {
                workItemId = NativeExports.QueueUiWorkItem(instance, callback, completion);
            }
            catch
            {
                // Queuing failed, so the completion is settled as canceled, its Exception read so
                // the abandoned task raises nothing later, and the queuing error rethrown.
                completion.TrySetCanceled();
                _ = completion.Task.Exception;
                throw;
            }

            try
            {
                completion.Task.WaitAsync(InvokeTimeout).GetAwaiter().GetResult();
            }
            catch (TimeoutException)
            {
                // The host callback may still be running. Mark this unretrieved
                // slot so its delayed result is not reported as another exception.
                completion.Task.ContinueWith(static task => task.Exception,
                    CancellationToken.None,
                    TaskContinuationOptions.NotOnRanToCompletion |
                    TaskContinuationOptions.NotOnCanceled |
                    TaskContinuationOptions.ExecuteSynchronously,
                    TaskScheduler.Default);
                // Removes the item if it has not started, so a timed-out callback does not run
                // later; complete is false because the caller already receives the
                // TimeoutException.
                NativeExports.CancelPendingUiWorkItem(workItemId,
                    new TimeoutException(
                        "The UI-thread delegate did not complete within 30 seconds."),
                    complete: false);
                throw;
            }
        }

        /// <summary>
        /// On the main thread the callback runs inline and its exception becomes a faulted task;
        /// otherwise the queued item's completion task is returned without any timeout.
        /// </summary>
        public Task InvokeAsync(Action<IExtensionContext> callback)
        {
            ArgumentNullException.ThrowIfNull(callback);

            var instance = GetInstance();
            if (NativeExports.QueryHostInformation(instance).IsMainThread != 0)
            {
                try
                {
                    NativeExports.ExecuteUiAction(instance, callback, containExceptions: false);
                    return Task.CompletedTask;
                }
                catch (Exception exception)
                {
                    return Task.FromException(exception);
                }
            }

            var completion = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            try
            {
                NativeExports.QueueUiWorkItem(instance, callback, completion);
            }
            catch
            {
                // The task is not returned on this faulting path; retrieve its
                // candidate exception without surfacing an unobserved spurious one.
                completion.TrySetCanceled();
                _ = completion.Task.Exception;
                throw;
            }
            return completion.Task;
        }

        private NativeExports.ManagedInstance GetInstance() => _instance;
    }

    internal sealed partial class NativeWindowService(NativeExports.ManagedInstance instance) : IWindowService
    {
        /// <summary>
        /// Registered managed windows keyed by native handle; the dictionary is created on demand
        /// and set back to null when it empties.
        /// </summary>
        private readonly object _syncRoot = new();
        private readonly NativeExports.ManagedInstance _instance = instance;
        private Dictionary<nint, ManagedWindowRegistration>? _registrations;

        public nint MainWindowHandle => GetMainWindowHandle();

        /// <summary>
        /// Passes the host's main window handle to the callback and returns its result; nothing is
        /// locked or registered.
        /// </summary>
        public TResult ShowModal<TResult>(Func<nint, TResult> showDialog)
        {
            ArgumentNullException.ThrowIfNull(showDialog);

            return showDialog(GetMainWindowHandle());
        }

        /// <summary>
        /// Snapshots and drops the registrations under the lock and detaches each one, so its later
        /// Dispose no longer calls Unregister; the windows are then closed outside the lock, and
        /// only those that closed are unregistered from the host.
        /// </summary>
        internal void CloseAll()
        {
            List<ManagedWindowRegistration> registrations;
            lock (_syncRoot)
            {
                if (_registrations is not { Count: > 0 })
                {
                    return;
                }

                registrations = _registrations.Values.ToList();
                _registrations = null;
                foreach (var registration in registrations)
                {
                    registration.Detach();
                }
            }

            // Handle windows are closed in reverse insertion order. The host's
            // single native UI thread therefore closes pseudo-dialogs before
            // their owner. A host refusal leaves that handle registered.
            for (var index = registrations.Count - 1; index >= 0; --index)
            {
                var registration = registrations[index];
                var closed = false;
                try
                {
                    registration.CloseWindow();
                    closed = true;
                }
                catch (Exception exception)
                {
                    NativeExports.TryLogException(_instance.CallContext,
                        "Managed window shutdown", exception);
                }

                if (closed)
                {
                    TryUnregisterNative(registration.WindowHandle);
                }
            }
        }

        /// <summary>
        /// Removes a registration under the lock and unregisters it from the host only if it was
        /// still present, so a window already handled by CloseAll is not unregistered twice.
        /// </summary>
        private void Unregister(ManagedWindowRegistration registration)
        {
            bool wasPresent;
            lock (_syncRoot)
            {
                wasPresent = _registrations?.Remove(registration.WindowHandle) ?? false;
                if (_registrations?.Count == 0)
                {
                    _registrations = null;
                }
            }

            if (!wasPresent)
            {
                return;
            }

            TryUnregisterNative(registration.WindowHandle);
        }

        /// <summary>
        /// Ties a window handle to its close action; the owner reference is exchanged atomically so
        /// that only the first of Dispose and Detach takes effect.
        /// </summary>
        private sealed class ManagedWindowRegistration(
            NativeWindowService owner,
            nint windowHandle,
            Action closeWindow) : IManagedWindowRegistration
        {
            private NativeWindowService? _owner = owner;

            public nint WindowHandle { get; } = windowHandle;
            internal Action CloseWindow { get; } = closeWindow;

            /// <summary>
            /// Only the first Dispose finds an owner and unregisters; later calls, or calls after
            /// Detach, do nothing.
            /// </summary>
            public void Dispose() => Interlocked.Exchange(ref _owner, null)?.Unregister(this);

            /// <summary>
            /// Drops the owner without unregistering; CloseAll uses it before closing windows
            /// itself.
            /// </summary>
            internal void Detach() => Interlocked.Exchange(ref _owner, null);
        }
    }
}
