/*
 * Immutable record describing a file handler by kind, display name, filter and options.
 */
namespace RalmeDor.ManagedSdk;

public sealed record FileHandlerDefinition(
    FileHandlerKind Kind,
    string DisplayName,
    string Filter,
    FileHandlerOptions Options = FileHandlerOptions.None);
