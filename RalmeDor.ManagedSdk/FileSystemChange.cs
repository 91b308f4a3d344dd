/*
 * Immutable record of one file system change; NewPath defaults to null.
 */
namespace RalmeDor.ManagedSdk;

public sealed record FileSystemChange(FileSystemChangeKind Kind, string Path, string? NewPath = null);
