/*
 * Positional record holding a command id, a ContextMenuTarget value and an optional group name,
 * which is null when omitted.
 */
namespace RalmeDor.ManagedSdk;

public sealed record ContextMenuPlacementDefinition(
    string CommandId,
    ContextMenuTarget Targets,
    string? GroupName = null);
