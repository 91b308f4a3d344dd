/*
 * Positional record holding a command id and an optional group name, with no target value, unlike
 * ContextMenuPlacementDefinition.
 */
namespace RalmeDor.ManagedSdk;

public sealed record TabContextMenuPlacementDefinition(
    string CommandId,
    string? GroupName = null);
