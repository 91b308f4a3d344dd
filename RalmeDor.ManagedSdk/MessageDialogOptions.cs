/*
 * Init-only message dialog settings defaulting to empty text, an Ok button and Information
 * severity.
 */
namespace RalmeDor.ManagedSdk
{
  public sealed record MessageDialogOptions
  {
    public string Title { get; init; } = string.Empty;
    public string Message { get; init; } = string.Empty;
    public MessageDialogButtons Buttons { get; init; } =
      MessageDialogButtons.Ok;
    public MessageDialogSeverity Severity { get; init; } =
      MessageDialogSeverity.Information;
    /// <summary>
    /// A plain int with no range check that stays zero unless set.
    /// </summary>
    public int DefaultButton { get; init; }
  }
}
