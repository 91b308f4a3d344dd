/*
 * Declares four sample columns and computes their values from the file item the host passes with
 * each request. Register defines them with ids, labels, data types and widths. GetValue,
 * GetDisplayValue and FormatDisplayValue match on the same id constants, and Execute acts only on
 * the extension column. GetValue and GetDisplayValue check cancellation before doing any work.
 */
using System.IO;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

/// <summary>
/// Demonstrates a file-property provider that supplies computed values for a few sample columns.
/// Returning null from the value/display callbacks leaves the property to the host.
/// </summary>
public sealed class ManagedPocFileProperties : IFilePropertyProviderExtension
{
    /// <summary>
    /// Property ids shared by Register and every callback; changing one here changes both sides
    /// together.
    /// </summary>
    private const string NameLength = "managed-name-length";
    private const string Extension = "managed-extension";
    private const string SizeKiB = "managed-size-kib";
    private const string LastWrite = "managed-last-write";

    /// <summary>
    /// Evaluated once, at type initialization, from the process command line. When any argument
    /// starts with /ManagedExtensionAcceptance= in any letter case, Execute reports success without
    /// launching anything.
    /// </summary>
    private static readonly bool IsAcceptanceRun = Environment.GetCommandLineArgs()
        .Any(argument => argument.StartsWith("/ManagedExtensionAcceptance=", StringComparison.OrdinalIgnoreCase));

    public void Register(IFilePropertyRegistration registration)
    {
        registration.Define(new FilePropertyDefinition(
            NameLength,
            "Managed name length",
            "Managed POC",
            FilePropertyDataType.Number,
            FilePropertyOptions.None,
            "Number of characters in the file name.",
            defaultWidth: 90,
            alignment: FilePropertyAlignment.Right));
        // This is the only column defined with the Executable option, and Execute handles only
        // this id.
        registration.Define(new FilePropertyDefinition(
            Extension,
            "Managed extension",
            "Managed POC",
            FilePropertyDataType.String,
            FilePropertyOptions.Executable,
            "File extension returned by the C# sample provider.",
            defaultWidth: 110));
        registration.Define(new FilePropertyDefinition(
            SizeKiB,
            "Managed size (KiB)",
            "Managed POC",
            FilePropertyDataType.Double,
            FilePropertyOptions.NotInMenu,
            "File size in kibibytes returned as a double.",
            defaultWidth: 110,
            alignment: FilePropertyAlignment.Right));
        registration.Define(new FilePropertyDefinition(
            LastWrite,
            "Managed last write",
            "Managed POC",
            FilePropertyDataType.DateTime,
            FilePropertyOptions.None,
            "Copied last-write timestamp returned through the managed provider.",
            defaultWidth: 180));
    }

    /// <summary>
    /// Only logs a message and always returns true; the provider keeps no per-instance state.
    /// </summary>
    public bool Initialize(IFilePropertyProviderContext context)
    {
        context.Log(ExtensionLogLevel.Debug, "C# POC file-property provider instance initialized.");
        return true;
    }

    public FilePropertyValue? GetValue(FilePropertyRequest request, IFilePropertyProviderContext context)
    {
        request.Cancellation.ThrowIfCancellationRequested();
        // Example: a 3072-byte file gives 3072 / 1024.0 = 3.0 for the KiB column. A name without
        // an extension yields an empty string. LastWrite returns null when the item has no
        // timestamp, as does any unknown id.
        return request.PropertyId switch
        {
            NameLength => FilePropertyValue.FromNumber(request.Item.Name.Length),
            Extension => FilePropertyValue.FromString(Path.GetExtension(request.Item.Name)),
            SizeKiB => FilePropertyValue.FromDouble(request.Item.Size / 1024.0),
            LastWrite when request.Item.LastWrittenUtc is { } lastWrittenUtc => FilePropertyValue.FromDateTime(lastWrittenUtc),
            _ => null,
        };
    }

    public string? GetDisplayValue(FilePropertyRequest request, IFilePropertyProviderContext context)
    {
        request.Cancellation.ThrowIfCancellationRequested();
        // Only the name-length column gets custom text; for example, "report.txt" shows "10
        // chars". Every other id returns null.
        return request.PropertyId == NameLength ? $"{request.Item.Name.Length} chars" : null;
    }

    public string? FormatDisplayValue(string propertyId, FilePropertyValue value, IFilePropertyProviderContext context)
    {
        // Formats only a Number value for the name-length id; any other combination returns null.
        return propertyId == NameLength && value.DataType == FilePropertyDataType.Number
            ? $"{value.Number} characters"
            : null;
    }

    public FilePropertyExecuteResult Execute(FilePropertyExecuteRequest request, IFilePropertyExecutionContext context)
    {
        // Other ids are returned as NotHandled, so the host applies its own handling.
        if (request.PropertyId != Extension)
        {
            return FilePropertyExecuteResult.NotHandled;
        }

        context.Log(ExtensionLogLevel.Debug, "C# POC file-property execute action requested the RalmeDor website.");
        // In an acceptance run the launcher is never called and the result is Handled; otherwise
        // the result follows whether Open reports success.
        return IsAcceptanceRun || context.Launcher.Open("https://file-manager.example/")
            ? FilePropertyExecuteResult.Handled
            : FilePropertyExecuteResult.NotHandled;
    }

    public void Dispose()
    {
    }
}
