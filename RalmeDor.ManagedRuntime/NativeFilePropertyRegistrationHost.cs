/*
 * Collects and validates a provider's file-property definitions, then passes them to native code
 * as one batch. Define runs every check and only then records a definition, keeping IDs unique in
 * an ordinal set beside an ordered list. Define takes no lock. Commit and Invalidate both use the
 * native-call lock, so a Commit after Invalidate throws ObjectDisposedException. Commit then
 * marshals each recorded definition into a NativeFilePropertyDefinition that uses pinned string
 * pointers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

internal sealed class NativeFilePropertyRegistrationHost : IFilePropertyRegistration
{
    private nint _callContext;
    private const int MaximumProperties = 1024;
    private const int MaximumIdentifierCharacters = 128;
    private const int MaximumDisplayNameCharacters = 512;
    private const int MaximumCategoryCharacters = 512;
    private const int MaximumDescriptionCharacters = 4096;
    private const uint SupportedOptions = 2047;
    private readonly List<FilePropertyDefinition> _properties;
    private readonly HashSet<string> _propertyIds;
    private readonly object _nativeCallLock;
    private bool _active;

    public NativeFilePropertyRegistrationHost(nint callContext)
    {
        _callContext = callContext;
        _properties = [];
        _propertyIds = new HashSet<string>(StringComparer.Ordinal);
        _nativeCallLock = new object();
        _active = true;
    }

    public void Define(FilePropertyDefinition property)
    {
        ArgumentNullException.ThrowIfNull(property);
        // The limit is checked first, so the 1025th call throws even when its definition is
        // otherwise valid.
        if (_properties.Count >= MaximumProperties)
            throw new InvalidOperationException($"A provider cannot define more than {MaximumProperties} file properties.");
        // IDs need 1 to 128 characters. Display name and category must be non-empty. Column name
        // and description may be empty. None of them may contain NUL.
        ValidateIdentifier(property.Id, nameof(property.Id));
        ValidateText(property.DisplayName, nameof(property.DisplayName), MaximumDisplayNameCharacters, false);
        ValidateText(property.Category, nameof(property.Category), MaximumCategoryCharacters, false);
        ValidateText(property.ColumnName, nameof(property.ColumnName), MaximumDisplayNameCharacters, true);
        ValidateText(property.Description, nameof(property.Description), MaximumDescriptionCharacters, true);
        // Enum.IsDefined rejects integers cast to the enum that match no declared member.
        if (!Enum.IsDefined(property.DataType)) throw new ArgumentOutOfRangeException(nameof(property.DataType));
        if (!Enum.IsDefined(property.Alignment)) throw new ArgumentOutOfRangeException(nameof(property.Alignment));
        // Any option bit outside the SupportedOptions mask is refused before the pairwise option
        // rules below are checked.
        if ((property.Options & ~(FilePropertyOptions)SupportedOptions) is not 0) throw new ArgumentOutOfRangeException(nameof(property.Options));
        // FilesOnly and FoldersOnly exclude each other. Either one alone, or neither, is accepted.
        if ((property.Options & (FilePropertyOptions.FilesOnly | FilePropertyOptions.FoldersOnly)) == (FilePropertyOptions.FilesOnly | FilePropertyOptions.FoldersOnly))
            throw new ArgumentException("A file property cannot be both file-only and folder-only.", nameof(property));
        // Each formatting flag needs a data type. FormatAsFileSize needs Number, DisplayDateAsUtc
        // needs DateTime, and CustomDisplayFormat accepts Number or Double.
        if (property.Options.HasFlag(FilePropertyOptions.FormatAsFileSize)
            && property.DataType is not FilePropertyDataType.Number)
        {
            throw new ArgumentException("FormatAsFileSize requires a numeric property.", nameof(property));
        }
        if (property.Options.HasFlag(FilePropertyOptions.DisplayDateAsUtc)
            && property.DataType is not FilePropertyDataType.DateTime)
        {
            throw new ArgumentException("DisplayDateAsUtc requires a date property.", nameof(property));
        }
        if (property.Options.HasFlag(FilePropertyOptions.CustomDisplayFormat)
            && property.DataType is not FilePropertyDataType.Number and not FilePropertyDataType.Double)
        {
            throw new ArgumentException("CustomDisplayFormat requires a number or double property.", nameof(property));
        }
        // The bounds are inclusive: widths 16 and 4096 pass, and 15 and 4097 throw. Subcategory
        // values above 8 throw.
        if (property.IdealWidth is < 16 or > 4096) throw new ArgumentOutOfRangeException(nameof(property.IdealWidth));
        if (property.Subcategory > 8) throw new ArgumentOutOfRangeException(nameof(property.Subcategory));
        // The duplicate check runs last, so a definition that fails an earlier check leaves no ID
        // behind. IDs differing only in case, such as "Size" and "size", count as distinct.
        if (!_propertyIds.Add(property.Id))
            throw new InvalidOperationException($"Duplicate file-property ID '{property.Id}'.");
        _properties.Add(property);
    }

    /// <summary>
    /// Hands the recorded definitions to the host, in definition order, between
    /// BeginFilePropertyRegistration and EndFilePropertyRegistration; End receives the number of
    /// properties defined. A definition the host refuses throws, and End is then not called.
    /// </summary>
    public unsafe void Commit()
    {
        lock (_nativeCallLock)
        {
            ThrowIfInactive();
            // Begin is called even when nothing was defined; End then receives a count of 0.
            CheckHostResult(NativeExports.Services.BeginFilePropertyRegistration(_callContext), "the file-property registration");
            foreach (var property in _properties)
            {
                // Pinning keeps the five strings' character buffers from moving while native code
                // reads the pointers. The pointers are valid only inside this block.
                fixed (char* id = property.Id, displayName = property.DisplayName, category = property.Category,
                    columnName = property.ColumnName, description = property.Description)
                {
                    // Size records the struct's byte size. Each length counts UTF-16 characters,
                    // because the strings travel as pointer plus length.
                    var definition = new NativeFilePropertyDefinition
                    {
                        Size = (uint)sizeof(NativeFilePropertyDefinition),
                        Type = (uint)property.DataType,
                        Options = (uint)property.Options,
                        IdealWidth = property.IdealWidth,
                        Alignment = (uint)property.Alignment,
                        Subcategory = property.Subcategory,
                        PropertyId = id,
                        PropertyIdLength = property.Id.Length,
                        DisplayName = displayName,
                        DisplayNameLength = property.DisplayName.Length,
                        Category = category,
                        CategoryLength = property.Category.Length,
                        ColumnName = columnName,
                        ColumnNameLength = property.ColumnName.Length,
                        Description = description,
                        DescriptionLength = property.Description.Length,
                    };
                    CheckHostResult(NativeExports.Services.DefineFileProperty(_callContext, &definition), $"file property '{property.Id}'");
                }
            }

            CheckHostResult(NativeExports.Services.EndFilePropertyRegistration(_callContext, _properties.Count), "the end of the file-property registration");
        }
    }

    /// <summary>
    /// Any nonzero native result becomes an InvalidOperationException whose message names the item
    /// and the numeric code.
    /// </summary>
    private static void CheckHostResult(int result, string definition)
    {
        if (result != 0)
            throw new InvalidOperationException($"The host refused {definition} (result {result}).");
    }

    public void Invalidate()
    {
        lock (_nativeCallLock) _active = false;
    }

    private void ThrowIfInactive()
    {
        if (!_active) throw new ObjectDisposedException(GetType().FullName);
    }

    private static void ValidateIdentifier(string value, string parameterName)
    {
        ValidateText(value, parameterName, MaximumIdentifierCharacters, false);
        // The ID is checked character by character against ASCII ranges, so a space, '.' or a
        // non-ASCII letter such as 'é' throws.
        if (value.Any(
            static character => character is not ((>= 'A' and <= 'Z') or (>= 'a' and <= 'z') or (>= '0' and <= '9') or '_' or '-')))
        {
            throw new ArgumentException(
                "File-property IDs may contain only ASCII letters, digits, '_' and '-'.",
                parameterName);
        }
    }

    private static void ValidateText(string value, string parameterName, int maximumLength, bool allowEmpty)
    {
        ArgumentNullException.ThrowIfNull(value, parameterName);
        // A null value throws ArgumentNullException. An empty string passes only when allowEmpty
        // is true. Any embedded NUL throws.
        if ((!allowEmpty && value.Length is 0) || value.Length > maximumLength || value.Contains('\0'))
        {
            throw new ArgumentException(
                $"Text must contain 1 through {maximumLength} characters without NULs.",
                parameterName);
        }
    }
}
