/*
 * Immutable value bundling three flags that describe a request to close the application.
 */
namespace RalmeDor.ManagedSdk;

public readonly record struct ApplicationCloseRequest(bool IsShutdown, bool DoNotAsk, bool ClosingMany);
