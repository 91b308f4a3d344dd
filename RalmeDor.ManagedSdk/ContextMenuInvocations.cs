/*
 * Two records carry what a context menu was opened on: panel items, or one tab on a panel side.
 */
using System.Collections.Generic;

namespace RalmeDor.ManagedSdk;

/// <summary>
/// Record equality compares Paths through the list's own Equals, which for arrays and List is by
/// reference, not by contents.
/// </summary>
public sealed record ContextMenuInvocation(
    bool IsPanelBackground,
    bool ContainsFiles,
    bool ContainsFolders,
    IReadOnlyList<string> Paths,
    int TotalItemCount,
    bool PathsTruncated);

public sealed record TabContextMenuInvocation(
    PanelSide Side,
    int TabIndex,
    string Title,
    string Path,
    bool IsActive,
    bool IsLocked);
