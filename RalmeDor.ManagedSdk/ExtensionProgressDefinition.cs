/*
 * Immutable description of a progress operation, whose Unit defaults to Items when omitted.
 */
namespace RalmeDor.ManagedSdk
{
  public sealed record ExtensionProgressDefinition(
    string Title,
    string Message,
    ulong Maximum,
    ExtensionProgressUnit Unit = ExtensionProgressUnit.Items);
}
