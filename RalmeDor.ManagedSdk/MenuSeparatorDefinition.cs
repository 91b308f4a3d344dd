/*
 * Positional record holding an ApplicationMenu and an optional GroupId, with no command id, unlike
 * MenuPlacementDefinition.
 */
namespace RalmeDor.ManagedSdk;

public sealed record MenuSeparatorDefinition(
    ApplicationMenu Menu,
    string? GroupId = null);
