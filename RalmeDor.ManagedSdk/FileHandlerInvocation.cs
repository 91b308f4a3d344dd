/*
 * Immutable record of a file handler call: kind, paths and string-keyed options.
 */
using System.Collections.Generic;

namespace RalmeDor.ManagedSdk;

public sealed record FileHandlerInvocation(
    FileHandlerKind Kind,
    IReadOnlyList<string> Paths,
    IReadOnlyDictionary<string, string> Options);
