/*
 * Immutable record of one provider file entry; any of its three timestamps may be null.
 */
namespace RalmeDor.ManagedSdk;

public sealed record ProviderFileInfo(
    string Path,
    string Name,
    ulong Size,
    ulong Attributes,
    bool IsDirectory,
    bool IsVirtual,
    bool IsRemote,
    DateTimeOffset? CreationTime,
    DateTimeOffset? LastAccessTime,
    DateTimeOffset? LastWriteTime);
