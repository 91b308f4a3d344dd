using System;
using System.Collections.Generic;
using System.IO;

namespace RalmeDor.ManagedSdk;

/// <summary>
/// A copy of one panel's state. SelectedItems may hold fewer items than TotalSelectedItemCount
/// when SelectionTruncated is set; FocusedItem is null when the panel has no focused item.
/// </summary>
public sealed record PanelSnapshot(
    PanelReference Panel,
    PanelSide Side,
    bool IsActive,
    bool IsAvailable,
    string CurrentPath,
    PanelFileItemSnapshot? FocusedItem,
    IReadOnlyList<PanelFileItemSnapshot> SelectedItems,
    uint TotalSelectedItemCount,
    bool SelectionTruncated);

/// <summary>
/// One file or folder of a panel. Times are UTC and null when the host has none.
/// </summary>
public sealed record PanelFileItemSnapshot(
    string Name,
    string FullPath,
    ulong Size,
    FileAttributes Attributes,
    bool IsDirectory,
    bool IsVirtual,
    bool IsRemote,
    DateTimeOffset? CreatedUtc,
    DateTimeOffset? LastAccessedUtc,
    DateTimeOffset? LastWrittenUtc);

/// <summary>
/// One tab of a panel; Index is the tab's position on its side.
/// </summary>
public sealed record PanelTabSnapshot(
    PanelSide Side,
    int Index,
    string Title,
    string Path,
    bool IsActive,
    bool IsLocked);
