/*
 * Same shape as GlobalKeyboardBindingDefinition, but a distinct record type, so instances of the
 * two never compare equal.
 */
namespace RalmeDor.ManagedSdk;

public sealed record KeyboardBindingDefinition(
    string CommandId,
    string Category,
    IReadOnlyList<KeyboardShortcut> DefaultShortcuts);
