/*
 * Positional record grouping five directory paths; equality and deconstruction follow the declared
 * parameter order.
 */
namespace RalmeDor.ManagedSdk
{
  public sealed record HostPaths(
    string ApplicationDirectory,
    string ConfigurationDirectory,
    string ExtensionPackageDirectory,
    string ExtensionDataDirectory,
    string TemporaryDirectory);
}
