/*
 * Positional record holding a command id, a category and default shortcuts; record equality
 * compares the shortcut list by reference, not by its items.
 */
namespace RalmeDor.ManagedSdk;

public sealed record GlobalKeyboardBindingDefinition(
    string CommandId,
    string Category,
    IReadOnlyList<KeyboardShortcut> DefaultShortcuts);
