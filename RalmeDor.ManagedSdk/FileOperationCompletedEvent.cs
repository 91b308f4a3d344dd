/*
 * Reports a completed file operation as a host event.
 */
namespace RalmeDor.ManagedSdk;

public sealed record FileOperationCompletedEvent(
    FileOperationKind Kind,
    FileOperationOutcome Outcome,
    string? DestinationDirectory,
    IReadOnlyList<string> SourcePaths,
    int TotalSourceCount) : HostEvent
{
    /// <summary>
    /// Example: 3 listed of 10 total gives true.
    /// </summary>
    public bool SourcePathsTruncated => SourcePaths.Count < TotalSourceCount;
}
