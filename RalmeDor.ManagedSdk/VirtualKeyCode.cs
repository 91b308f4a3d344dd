namespace RalmeDor.ManagedSdk;

/// <summary>
/// Windows virtual-key codes for keyboard shortcuts; each value is the key's native code, so a
/// cast to int gives what KeyboardShortcut stores.
/// </summary>
public enum VirtualKeyCode
{
    M = 0x4D,
    W = 0x57
}
