/*
 * Init-only folder picker settings whose title and start directory both default to empty strings.
 */
namespace RalmeDor.ManagedSdk
{
  public sealed record FolderPickerOptions
  {
    public string Title { get; init; } = string.Empty;
    public string InitialDirectory { get; init; } = string.Empty;
  }
}
