namespace RalmeDor.ManagedSdk;

/// <summary>
/// Icon is optional and defaults to null.
/// </summary>
public sealed record CommandDefinition(
    string Id,
    string DisplayName,
    string Description,
    CommandIconDefinition? Icon = null);

/// <summary>
/// A provider-owned icon for a command button.
/// </summary>
/// <param name="PackageRelativePath">Package-relative image path.</param>
/// <param name="IconIndex">Icon index within the provider image.</param>
public sealed record CommandIconDefinition(string PackageRelativePath, int IconIndex = 0);

public readonly record struct KeyboardShortcut(int VirtualKey, KeyboardModifiers Modifiers = KeyboardModifiers.None)
{
    /// <summary>
    /// Stores the enum's int value, so the result equals a shortcut built from that raw key.
    /// </summary>
    public KeyboardShortcut(VirtualKeyCode key, KeyboardModifiers modifiers = KeyboardModifiers.None)
        : this((int)key, modifiers)
    {
    }
}
