/*
 * Describes one custom-command option; omitting Required leaves the option optional.
 */
namespace RalmeDor.ManagedSdk;

public sealed record CustomCommandOptionDefinition(
    string Name,
    CustomCommandOptionKind Kind,
    string Description,
    bool Required = false);
