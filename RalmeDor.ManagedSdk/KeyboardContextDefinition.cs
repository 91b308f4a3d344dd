/*
 * Positional record holding an id, a KeyboardContextType and a display name; an omitted
 * Description becomes an empty string, not null.
 */
namespace RalmeDor.ManagedSdk;

public sealed record KeyboardContextDefinition(
    string Id,
    KeyboardContextType Type,
    string DisplayName,
    string Description = "");
