/*
 * Abstract base record for host events, so derived records get value-based equality.
 */
namespace RalmeDor.ManagedSdk;

public abstract record HostEvent;
