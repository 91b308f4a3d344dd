/*
 * Init-only text prompt settings: strings default to empty and MaximumLength to 4096, and neither
 * is validated here.
 */
namespace RalmeDor.ManagedSdk
{
  public sealed record TextPromptOptions
  {
    public string Title { get; init; } = string.Empty;
    public string Prompt { get; init; } = string.Empty;
    public string InitialValue { get; init; } = string.Empty;
    public string CueBanner { get; init; } = string.Empty;
    public int MaximumLength { get; init; } = 4096;
  }
}
