namespace RalmeDor.ManagedSdk;

/// <summary>
/// A colour from the host theme; an Alpha of 255 is opaque.
/// </summary>
public readonly record struct HostColor(byte Alpha, byte Red, byte Green, byte Blue);
