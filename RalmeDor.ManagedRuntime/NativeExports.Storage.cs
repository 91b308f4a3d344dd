using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedRuntime;

public static partial class NativeExports
{
    /// <summary>
    /// A file-operation event's flags carry the operation kind (1-4) in bits 0-7 and its outcome
    /// (1-4, as CompleteFileOperation accepts) in bits 8-15; every other bit must be clear.
    /// </summary>
    private const uint FileOperationEventKindMask = 0xFF;
    private const int FileOperationEventOutcomeShift = 8;
    private const int MaximumFileOperationEventPathCharacters = 32767;
    private const int MaximumFileOperationEventSources = 1024;
    private const int MaximumFileOperationEventCharacters = 1024 * 1024;
    private const int MaximumFileOperationEventAttempts = 3;

    /// <summary>
    /// Asks the host for the operation it just reported: its destination directory (empty for a
    /// delete or rename) and its source paths as a NUL-terminated list, of which the host may send
    /// fewer than the total. The first call asks for the sizes.
    /// </summary>
    private static unsafe FileOperationCompletedEvent ReadFileOperationEvent(nint callContext, uint flags)
    {
        var kind = flags & FileOperationEventKindMask;
        var outcome = flags >> FileOperationEventOutcomeShift;
        if (kind is < 1 or > 4 || outcome is < 1 or > 4)
        {
            throw new ArgumentException("The native host event is invalid or unsupported.");
        }

        var destination = Array.Empty<char>();
        var sources = Array.Empty<char>();
        for (var attempt = 0; attempt < MaximumFileOperationEventAttempts; attempt++)
        {
            int destinationLength;
            int sourceCharacters;
            int sourceCount;
            int totalSourceCount;
            int result;
            fixed (char* destinationPointer = destination)
            fixed (char* sourcesPointer = sources)
            {
                result = _services.GetFileOperationEvent(
                    callContext, destinationPointer, destination.Length, &destinationLength,
                    sourcesPointer, sources.Length, &sourceCharacters, &sourceCount,
                    &totalSourceCount);
            }

            if (result is not 0 and not 3)
            {
                throw new InvalidOperationException(
                    $"Native file-operation event query failed with result {result}.");
            }

            var fits = destinationLength <= destination.Length && sourceCharacters <= sources.Length;
            if (destinationLength is < 0 or > MaximumFileOperationEventPathCharacters ||
                sourceCharacters is < 0 or > MaximumFileOperationEventCharacters ||
                sourceCount is < 0 or > MaximumFileOperationEventSources ||
                totalSourceCount < sourceCount ||
                fits != (result == 0))
            {
                throw new InvalidOperationException(
                    "Native file-operation event returned invalid metadata.");
            }

            if (result == 3)
            {
                destination = new char[destinationLength];
                sources = new char[sourceCharacters];
                continue;
            }

            string[] paths;
            fixed (char* sourcesPointer = sources)
            {
                paths = ReadMultiString(sourcesPointer, (uint)sourceCharacters, (uint)sourceCount,
                    "file-operation event paths");
            }

            return new FileOperationCompletedEvent(
                (FileOperationKind)kind,
                (FileOperationOutcome)outcome,
                destinationLength == 0 ? null : new string(destination, 0, destinationLength),
                AsReadOnlyPaths(paths),
                totalSourceCount);
        }

        throw new InvalidOperationException(
            "The native file-operation event kept changing size while it was read.");
    }
}
