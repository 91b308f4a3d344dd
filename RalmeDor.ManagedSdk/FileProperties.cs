using System;
using System.IO;

namespace RalmeDor.ManagedSdk;

/// <summary>
/// A column that a file-property provider offers. Id is ASCII letters, digits, '_' and '-';
/// IdealWidth is in pixels, from 16 to 4096.
/// </summary>
public sealed record FilePropertyDefinition
{
    public FilePropertyDefinition(
        string id,
        string displayName,
        string category,
        FilePropertyDataType dataType,
        FilePropertyOptions options = FilePropertyOptions.None,
        string description = "",
        int defaultWidth = 100,
        FilePropertyAlignment alignment = FilePropertyAlignment.Left)
    {
        Id = id;
        DisplayName = displayName;
        Category = category;
        DataType = dataType;
        Options = options;
        Description = description;
        IdealWidth = defaultWidth;
        Alignment = alignment;
    }

    public string Id { get; init; }
    public string DisplayName { get; init; }
    public string Category { get; init; }
    public FilePropertyDataType DataType { get; init; }
    public FilePropertyOptions Options { get; init; }
    public string Description { get; init; }
    public int IdealWidth { get; init; }
    public FilePropertyAlignment Alignment { get; init; }

    /// <summary>Column header text; empty uses DisplayName.</summary>
    public string ColumnName { get; init; } = string.Empty;

    /// <summary>Subcategory number, from 0 to 8.</summary>
    public uint Subcategory { get; init; }
}

/// <summary>
/// The file or folder a property is asked for. Times are UTC and null when the host has none.
/// </summary>
public sealed record FilePropertyItem(
    string Name,
    string FullPath,
    ulong Size,
    FileAttributes Attributes,
    bool IsDirectory,
    bool IsVirtual,
    bool IsRemote,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? LastAccessedUtc,
    DateTimeOffset? LastWrittenUtc);

/// <summary>
/// A property value; only the member that DataType names is meaningful.
/// </summary>
public sealed record FilePropertyValue
{
    private FilePropertyValue(FilePropertyDataType dataType) => DataType = dataType;

    public FilePropertyDataType DataType { get; }
    public string? Text { get; private init; }
    public long Number { get; private init; }
    public double Double { get; private init; }
    public DateTimeOffset DateTime { get; private init; }

    public static FilePropertyValue FromString(string text) =>
        new(FilePropertyDataType.String) { Text = text ?? throw new ArgumentNullException(nameof(text)) };

    public static FilePropertyValue FromNumber(long number) =>
        new(FilePropertyDataType.Number) { Number = number };

    public static FilePropertyValue FromDouble(double value) =>
        new(FilePropertyDataType.Double) { Double = value };

    public static FilePropertyValue FromDateTime(DateTimeOffset value) =>
        new(FilePropertyDataType.DateTime) { DateTime = value };
}

/// <summary>A request for one property of one item.</summary>
public sealed record FilePropertyRequest(
    string PropertyId,
    FilePropertyItem Item,
    IFilePropertyCancellation Cancellation);

/// <summary>A request to run the action of a property's column for one item.</summary>
public sealed record FilePropertyExecuteRequest(string PropertyId, FilePropertyItem Item);

/// <summary>
/// A file-property provider. Open, Close and FlushCachedValue have bodies, so a provider without
/// per-item state implements only the rest.
/// </summary>
public interface IFilePropertyProviderExtension : IDisposable
{
    void Register(IFilePropertyRegistration registration);
    bool Initialize(IFilePropertyProviderContext context);
    FilePropertyValue? GetValue(FilePropertyRequest request, IFilePropertyProviderContext context);
    string? GetDisplayValue(FilePropertyRequest request, IFilePropertyProviderContext context);
    string? FormatDisplayValue(string propertyId, FilePropertyValue value, IFilePropertyProviderContext context);
    FilePropertyExecuteResult Execute(FilePropertyExecuteRequest request, IFilePropertyExecutionContext context);

    /// <summary>Called before the item's values are asked for; the default accepts every item.</summary>
    bool Open(FilePropertyItem item, IFilePropertyProviderContext context) => true;

    void Close(IFilePropertyProviderContext context)
    {
    }

    void FlushCachedValue(FilePropertyItem item, IFilePropertyProviderContext context)
    {
    }
}
