/*
 * Init-only settings for a file dialog, where every string defaults to empty and every flag
 * defaults to true.
 */
namespace RalmeDor.ManagedSdk
{
  /// <summary>
  /// Being a record, an adjusted copy comes from a with-expression and equality compares every
  /// property by value.
  /// </summary>
  public sealed record FileDialogOptions
  {
    public string DefaultExtension { get; init; } = string.Empty;
    public string Filter { get; init; } = string.Empty;
    public string InitialDirectory { get; init; } = string.Empty;
    public string InitialFileName { get; init; } = string.Empty;
    public bool AddAllFilesFilter { get; init; } = true;
    public bool HideReadOnly { get; init; } = true;
    public bool ConfirmOverwrite { get; init; } = true;
  }
}
