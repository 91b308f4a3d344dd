/*
 * Provides host language queries and a lock-guarded base for native host calls. HostUiLanguage
 * reads the UI language and culture through a call context, falling back to "en" or null when the
 * reply is unusable. NativeHostBase serializes native calls on one lock: AcquireNativeCall enters
 * it, checks the active flag and returns a lease whose Dispose exits it. Callers must dispose the
 * lease on the entering thread, as the using declarations do. Invalidate clears the flag under the
 * same lock, so later acquisitions throw ObjectDisposedException.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal static partial class HostUiLanguage
{
    private const int LanguageGetUiLanguage = 4;
    private const int LanguageGetUiCulture = 5;
    private const int MaximumValueCharacters = 63;

    internal static string GetLanguageCode(nint callContext)
    {
        var value = Query(callContext, LanguageGetUiLanguage);
        // A null or empty reply falls back to "en".
        return value?.Length is > 0 ? value : "en";
    }

    internal static System.Globalization.CultureInfo? GetCulture(nint callContext)
    {
        var value = Query(callContext, LanguageGetUiCulture);
        if (string.IsNullOrEmpty(value)) return null;
        // An unknown culture name yields null rather than an exception.
        try { return System.Globalization.CultureInfo.GetCultureInfo(value); }
        catch (System.Globalization.CultureNotFoundException) { return null; }
    }

    internal static void ApplyDefaultUiCulture(nint callContext)
    {
        var culture = GetCulture(callContext);
        // Only a resolved culture that differs from the current default replaces the process-wide
        // default UI culture for new threads.
        if (culture is null
            || Equals(System.Globalization.CultureInfo.DefaultThreadCurrentUICulture, culture))
        {
            return;
        }
        System.Globalization.CultureInfo.DefaultThreadCurrentUICulture = culture;
    }
}

internal abstract partial class NativeHostBase : IExtensionHost, ILocalizationService, IVisualThemeService
{
    private readonly nint _callContext;
    private const int BufferTooSmall = 3;
    private const int MaximumTranslatedTextCharacters = 1024 * 1024;
    private const int MaximumTranslationAttempts = 3;
    private const int InitialTranslationBufferCharacters = 1024;
    private const int LanguageGetText = 1;
    private const int LanguageGetDescription = 2;
    private const int LanguageTranslate = 3;
    private const uint HostDarkMode = 1;
    private const int MaximumHostPathCharacters = 32767;
    private readonly object _nativeCallLock = new();
    private bool _active = true;

    protected NativeHostBase(nint callContext)
    {
        _callContext = callContext;
    }

    protected NativeCallLease AcquireNativeCall()
    {
        Monitor.Enter(_nativeCallLock);
        // The lock is released before throwing because no lease will exist to release it later.
        if (!_active)
        {
            Monitor.Exit(_nativeCallLock);
            throw new ObjectDisposedException(GetType().FullName);
        }
        return new NativeCallLease(_nativeCallLock, _callContext);
    }

    public HostPaths GetHostPaths()
    {
        return new HostPaths(
            GetHostPath(1),
            GetHostPath(2),
            GetHostPath(3),
            GetHostPath(4),
            GetHostPath(5));
    }

    private static unsafe string ValidateAndCopyHostPath(char* path, int length, int capacity)
    {
        // A length of zero or above the buffer capacity counts as a broken reply, not an empty
        // path.
        if (length is < 1 || length > capacity)
            throw new InvalidOperationException("Native host path query returned invalid metadata.");
        return new string(path, 0, length);
    }

    public ILocalizationService Localization => this;
    public IVisualThemeService VisualTheme => this;

    public string LanguageCode
    {
        get
        {
            using var lease = AcquireNativeCall();
            return HostUiLanguage.GetLanguageCode(lease.CallContext);
        }
    }

    public System.Globalization.CultureInfo UiCulture
    {
        get
        {
            using var lease = AcquireNativeCall();
            // When the host culture is missing or unknown, the calling thread's current UI culture
            // is returned instead.
            return HostUiLanguage.GetCulture(lease.CallContext)
                ?? System.Globalization.CultureInfo.CurrentUICulture;
        }
    }

    public string GetText(int textId) => GetLanguageText(LanguageGetText, -1, textId, string.Empty);
    public string GetDescription(int textId) => GetLanguageText(LanguageGetDescription, -1, textId, string.Empty);
    public string GetText(int moduleId, int textId) => GetLanguageText(LanguageGetText, moduleId, textId, string.Empty);
    public string GetDescription(int moduleId, int textId) => GetLanguageText(LanguageGetDescription, moduleId, textId, string.Empty);
    public string Translate(string text, int moduleId)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Input text has the same 1048576-character limit as results, and NULs are refused.
        ValidateLanguageText(text, nameof(text));
        return GetLanguageText(LanguageTranslate, moduleId, 0, text);
    }

    private static void ValidateLanguageText(string text, string parameterName)
    {
        if (text.Length > MaximumTranslatedTextCharacters || text.Contains('\0'))
        {
            throw new ArgumentException(
                $"Text cannot contain embedded NUL characters or exceed {MaximumTranslatedTextCharacters} characters.",
                parameterName);
        }
    }

    private static void ValidateTranslationMetadata(int result, int requiredLength, int capacity)
    {
        // The result code must be 0 or BufferTooSmall, and the required length must lie in
        // 0..1048576 and agree with the code. With capacity 1024, BufferTooSmall with 2000 is
        // accepted. BufferTooSmall with 500, or 0 with 2000, throws.
        if (result is not 0 and not BufferTooSmall ||
            requiredLength < 0 || requiredLength > MaximumTranslatedTextCharacters ||
            result == 0 && requiredLength > capacity ||
            result == BufferTooSmall && requiredLength <= capacity)
        {
            throw new InvalidOperationException("Native text translation returned invalid metadata.");
        }
    }

    public void Invalidate()
    {
        lock (_nativeCallLock) _active = false;
    }

    /// <summary>
    /// As a ref struct, the lease cannot be boxed, stored in a field or held across an await. This
    /// keeps Monitor.Exit on the thread that entered the lock.
    /// </summary>
    protected readonly ref struct NativeCallLease
    {
        private readonly object _nativeCallLock;
        public NativeCallLease(object nativeCallLock, nint callContext)
        {
            _nativeCallLock = nativeCallLock;
            CallContext = callContext;
        }
        public nint CallContext { get; }
        public void Dispose() => Monitor.Exit(_nativeCallLock);
    }
}
