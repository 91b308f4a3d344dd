/*
 * Immutable records pairing a rename request with an operation outcome and numeric error code.
 */
namespace RalmeDor.ManagedSdk;

public sealed record FileRenameRequest(string SourcePath, string NewName);

public readonly record struct FileOperationResult(FileOperationOutcome Outcome, uint ErrorCode);
