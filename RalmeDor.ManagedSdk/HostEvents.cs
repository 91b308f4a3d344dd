/*
 * Immutable notification records deriving from HostEvent; each carries the changed state, except
 * settings changes, which carry none.
 */
namespace RalmeDor.ManagedSdk;

public sealed record HostThemeChangedEvent(bool IsDarkMode) : HostEvent;

public sealed record HostSettingsChangedEvent : HostEvent;

public sealed record HostActivationChangedEvent(bool IsActive) : HostEvent;

public sealed record PanelStateChangedEvent(
    PanelChangeKind Changes,
    PanelEventSides Sides) : HostEvent;
