/*
 * Wraps the host's native exports for logging, host information, language text, visual theme and
 * host paths, and turns their status codes and caller-owned character buffers into managed values.
 * Each native call runs while a lease from AcquireNativeCall is held, and that lease's CallContext
 * is passed to the export. Short language values use a fixed stack buffer and come back null on
 * failure. Theme and language text grow their buffer to the length the host reports and retry a
 * bounded number of times. Host paths use one fixed-size buffer. Other failures raise
 * InvalidOperationException.
 */
using System;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal static partial class HostUiLanguage
{
    /// <summary>
    /// Asks the host's language service for a short value (language code or culture name). A
    /// failed query or an answer longer than MaximumValueCharacters yields null.
    /// </summary>
    private static unsafe string? Query(nint callContext, int query)
    {
        // The capacity passed to the host equals this buffer's size, so the host is never told
        // there is more room than exists.
        var buffer = stackalloc char[MaximumValueCharacters];
        var length = 0;
        // Module -1, text id 0 and no source text are passed, so only the query kind selects the
        // answer; length receives the number of characters written.
        var result = NativeExports.Services.GetLanguageText(
            callContext, query, -1, 0, null, 0, buffer, MaximumValueCharacters, &length);
        // Both ends of the reported length are checked before it is used, so new string never
        // reads outside the stack buffer; a negative or oversized length gives null like a failed
        // call.
        return result == 0 && length is >= 0 and <= MaximumValueCharacters
            ? new string(buffer, 0, length)
            : null;
    }
}

internal abstract partial class NativeHostBase
{
    private const int InitialFontFamilyCharacters = 32;

    public void Log(ExtensionLogLevel level, string message)
    {
        // A null message throws before any lease is taken.
        ArgumentNullException.ThrowIfNull(message);
        using var lease = AcquireNativeCall();
        NativeExports.Log(lease.CallContext, level, message);
    }

    public HostInformation GetHostInformation()
    {
        using var lease = AcquireNativeCall();
        var information = NativeExports.QueryHostInformation(lease.CallContext);
        // The integer flags become booleans by comparing with zero; ProcessArchitecture and
        // Capabilities are cast as they are, so an unknown number becomes an unnamed enum value
        // instead of an error.
        return new HostInformation(
            information.BuildNumber,
            information.IsMainThread != 0,
            information.IsShuttingDown != 0,
            new ManagedApiVersion(information.ManagedApiVersionMajor, information.ManagedApiVersionMinor),
            (HostProcessArchitecture)information.ProcessArchitecture,
            (information.Flags & HostDarkMode) != 0,
            (HostCapabilities)information.Capabilities);
    }

    public unsafe void PutText(int moduleId, int textId, string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ValidateLanguageText(text, nameof(text));
        using var lease = AcquireNativeCall();
        int result;
        // The string is pinned only for the call; the host must not keep the pointer afterwards.
        fixed (char* value = text)
        {
            // The last argument names the query the text answers, so a later GetText finds it.
            result = NativeExports.Services.PutLanguageText(
                lease.CallContext, moduleId, textId, value, text.Length, LanguageGetText);
        }

        if (result != 0)
        {
            throw new InvalidOperationException($"Native language text update failed with result {result}.");
        }
    }

    public string Translate(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        ValidateLanguageText(text, nameof(text));
        // The module -1, text 0 and the query are not passed when translateOnly is set, because
        // TranslateText takes none of them.
        return ReadLanguageText(LanguageTranslate, -1, 0, text, translateOnly: true);
    }

    public unsafe VisualThemeSnapshot GetCurrent()
    {
        using var lease = AcquireNativeCall();
        var capacity = InitialFontFamilyCharacters;
        // One retry: a first answer that reports a longer font family name is asked again with a
        // buffer of exactly that size.
        for (var attempt = 0; attempt < 2; attempt++)
        {
            // Size is set before each attempt, and the struct is rebuilt each time, so no field
            // from a failed attempt carries over.
            var theme = new NativeVisualTheme { Size = (uint)sizeof(NativeVisualTheme) };
            var buffer = new char[capacity];
            int result;
            fixed (char* fontFamily = buffer)
            {
                result = NativeExports.Services.GetVisualTheme(lease.CallContext, &theme, fontFamily, capacity);
            }

            var required = theme.RequiredFontFamilyCharacters;
            // Success also needs the reported length to fit, because required is used as the
            // string length; for example, capacity 32 and required 12 gives a 12-character font
            // family.
            if (result == 0 && required <= (uint)capacity)
            {
                return new VisualThemeSnapshot(
                    (theme.Flags & HostDarkMode) != 0,
                    theme.DpiX / 96.0,
                    theme.DpiY / 96.0,
                    new string(buffer, 0, (int)required),
                    theme.FontPointSizeTenths / 10.0,
                    ToHostColor(theme.WindowBackground),
                    ToHostColor(theme.WindowText),
                    ToHostColor(theme.DialogBackground),
                    ToHostColor(theme.DialogText),
                    ToHostColor(theme.ControlBackground),
                    ToHostColor(theme.ControlText),
                    ToHostColor(theme.Border),
                    ToHostColor(theme.HighlightBackground),
                    ToHostColor(theme.HighlightText),
                    ToHostColor(theme.DisabledText),
                    ToHostColor(theme.Accent),
                    ToHostColor(theme.AccentText),
                    ToHostColor(theme.TooltipBackground),
                    ToHostColor(theme.TooltipText));
            }

            // Retrying only makes sense for BufferTooSmall with a larger requirement. For example,
            // capacity 32 with a reported 40 leads to a second attempt with 40 characters; any
            // other error stops the loop.
            if (result != BufferTooSmall || required <= (uint)capacity)
            {
                break;
            }

            // checked makes a requirement above int.MaxValue throw OverflowException instead of
            // wrapping to a negative capacity.
            capacity = checked((int)required);
        }

        // This is reached after a non-retryable answer or after two attempts that did not fit.
        throw new InvalidOperationException("Native visual theme query returned invalid metadata.");
    }

    /// <summary>Host colours travel as 0xAARRGGBB.</summary>
    private static HostColor ToHostColor(uint argb) =>
        new((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);

    private unsafe string GetHostPath(int kind)
    {
        using var lease = AcquireNativeCall();
        var buffer = new char[MaximumHostPathCharacters];
        var length = 0;
        fixed (char* path = buffer)
        {
            var result = NativeExports.Services.GetHostPath(lease.CallContext, kind, path, buffer.Length, &length);
            if (result != 0)
            {
                throw new InvalidOperationException($"Native host path query failed with result {result}.");
            }

            // The copy happens inside the fixed block, while the pointer is still valid.
            return ValidateAndCopyHostPath(path, length, buffer.Length);
        }
    }

    private string GetLanguageText(int query, int moduleId, int textId, string text) =>
        ReadLanguageText(query, moduleId, textId, text, translateOnly: false);

    /// <summary>
    /// Calls GetLanguageText, or TranslateText for the one-argument Translate, and retries with the
    /// reported length while the host answers BufferTooSmall.
    /// </summary>
    private unsafe string ReadLanguageText(int query, int moduleId, int textId, string text, bool translateOnly)
    {
        using var lease = AcquireNativeCall();
        var capacity = InitialTranslationBufferCharacters;
        for (var attempt = 0; attempt < MaximumTranslationAttempts; attempt++)
        {
            var buffer = new char[capacity];
            var requiredLength = 0;
            int result;
            fixed (char* source = text)
            fixed (char* destination = buffer)
            {
                result = translateOnly
                    ? NativeExports.Services.TranslateText(
                        lease.CallContext, source, text.Length, destination, capacity, &requiredLength)
                    : NativeExports.Services.GetLanguageText(
                        lease.CallContext, query, moduleId, textId, source, text.Length, destination, capacity,
                        &requiredLength);
            }

            // This runs before requiredLength is used as either the string length or the next
            // capacity.
            ValidateTranslationMetadata(result, requiredLength, capacity);
            if (result == 0)
            {
                return new string(buffer, 0, requiredLength);
            }

            // The next attempt uses exactly the reported length. For example, a first answer that
            // needs 300 characters is asked again with a 300-character buffer.
            capacity = requiredLength;
        }

        // Every attempt returned a nonzero result that passed validation, so no buffer size was
        // accepted.
        throw new InvalidOperationException("Native text translation did not settle on a buffer size.");
    }
}
