/*
 * Immutable record bundling a command's namespace, name, description, arguments keyed by string,
 * and content.
 */
using System.Collections.Generic;

namespace RalmeDor.ManagedSdk;

public sealed record CustomCommandInvocation(
    string Namespace,
    string Name,
    string Description,
    IReadOnlyDictionary<string, CustomCommandArgument> Arguments,
    CustomCommandContent Content);
