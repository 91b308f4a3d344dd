/*
 * Immutable record of a command's path, item snapshots, total item count and truncation flag.
 */
using System.Collections.Generic;

namespace RalmeDor.ManagedSdk;

public sealed record CustomCommandContent(
    CustomCommandContentKind Kind,
    string Path,
    IReadOnlyList<PanelFileItemSnapshot> Items,
    uint TotalItemCount,
    bool ItemsTruncated);
