/*
 * Positional record holding a group id and display name; Menu is ApplicationMenu.Tools unless
 * given.
 */
namespace RalmeDor.ManagedSdk;

public sealed record MenuGroupDefinition(
    string Id,
    string DisplayName,
    ApplicationMenu Menu = ApplicationMenu.Tools);
