/*
 * Positional record pairing a command id with an ApplicationMenu; GroupId is null unless supplied.
 */
namespace RalmeDor.ManagedSdk;

public sealed record MenuPlacementDefinition(
    string CommandId,
    ApplicationMenu Menu,
    string? GroupId = null);
