/*
 * Holds the state a workspace view binds to: panel paths, focused names, selection summaries, the
 * selected items of both panels, status text and a short activity log. UpdateSnapshots copies each
 * panel's selected items into private full lists. RebuildVisibleItems then copies the items
 * matching the current filter into the observable collections, so filtering never discards data.
 * Text properties are announced through PropertyChanged, while the collections raise their own
 * notifications. BuildExportReport reads the full lists, not the filtered ones.
 */
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Globalization;
using RalmeDor.ManagedSdk;

namespace RalmeDor.ManagedPocSample;

internal sealed class ManagedWorkspaceViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Maximum number of activity entries kept; AddActivity drops the oldest entries beyond this
    /// count.
    /// </summary>
    private const int ActivityLimit = 20;

    /// <summary>
    /// Full copies of the last snapshots' selected items; SourceItems and TargetItems are filtered
    /// subsets of these lists.
    /// </summary>
    private readonly List<ManagedWorkspaceItem> _allSourceItems = [];
    private readonly List<ManagedWorkspaceItem> _allTargetItems = [];
    /// <summary>
    /// Stored trimmed; an empty value means no filter is applied.
    /// </summary>
    private string _filter = string.Empty;

    public ManagedWorkspaceViewModel(HostInformation host)
    {
        HostSummary = $"Build {host.BuildNumber} · API {host.ManagedApiVersion}";
    }

    public event PropertyChangedEventHandler? PropertyChanged;

    public string HostSummary { get; }

    public string SourcePath { get; private set; } = "(unavailable)";

    public string TargetPath { get; private set; } = "(unavailable)";

    public string SourceFocus { get; private set; } = "(none)";

    public string TargetFocus { get; private set; } = "(none)";

    public string SourceSelectionSummary { get; private set; } = "No copied selection";

    public string TargetSelectionSummary { get; private set; } = "No copied selection";

    public string StatusText { get; private set; } = "Waiting for panel snapshots";

    public string ApiResultText { get; private set; } = "Choose an example above. Results appear here and detailed diagnostics are written to AppLog.";

    public ObservableCollection<ManagedWorkspaceItem> SourceItems { get; } = new();

    public ObservableCollection<ManagedWorkspaceItem> TargetItems { get; } = new();

    public ObservableCollection<string> ActivityEntries { get; } = new();

    /// <summary>
    /// Replaces all panel state at once. The full lists are refilled before RebuildVisibleItems so
    /// that the filter runs on the new items. The final event, with an empty property name, tells
    /// bindings that every property may have changed.
    /// </summary>
    public void UpdateSnapshots(PanelSnapshot source, PanelSnapshot target)
    {
        SourcePath = DisplayPath(source);
        TargetPath = DisplayPath(target);
        SourceFocus = source.FocusedItem?.Name ?? "(none)";
        TargetFocus = target.FocusedItem?.Name ?? "(none)";
        SourceSelectionSummary = BuildSelectionSummary(source);
        TargetSelectionSummary = BuildSelectionSummary(target);

        ReplaceSnapshotItems(_allSourceItems, source);
        ReplaceSnapshotItems(_allTargetItems, target);
        RebuildVisibleItems();
        // Sums the host's total selection counts, which can exceed the number of items actually
        // copied.
        AddActivity($"Loaded source and target snapshots ({source.TotalSelectedItemCount + target.TotalSelectedItemCount} selected item(s)).");
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
    }

    public void SetFilter(string? filter)
    {
        var normalized = filter?.Trim() ?? string.Empty;
        // Null and whitespace-only input both normalize to empty, meaning clear. The comparison
        // ignores case ordinally, so a change in letter case alone returns early without
        // rebuilding.
        if (string.Equals(_filter, normalized, StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        _filter = normalized;
        RebuildVisibleItems();
        AddActivity(string.IsNullOrEmpty(_filter)
            ? "Cleared the selection filter."
            : $"Filtered selections by '{_filter}'.");
    }

    public void ReportAction(string message)
    {
        StatusText = message;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
        AddActivity(message);
    }

    public void ReportApiResult(string message)
    {
        ApiResultText = message;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(ApiResultText)));

        // The concise status bar is limited to one line so clipboard output cannot push the rest
        // of the sample off screen; the API result box and AppLog retain the exact diagnostics.
        var status = message.Replace('\r', ' ').Replace('\n', ' ');
        // Example: a 300-character message becomes its first 237 characters plus "...", exactly
        // 240 characters.
        if (status.Length > 240)
        {
            status = status[..237] + "...";
        }
        // ReportAction overwrites StatusText and also records the shortened line as an activity
        // entry.
        ReportAction(status);
    }

    public string BuildExportReport()
    {
        var sourceItems = BuildItemReport(_allSourceItems);
        var targetItems = BuildItemReport(_allTargetItems);
        // The timestamp uses the local time with the current culture's G format.
        return $"Managed panel report{Environment.NewLine}"
            + $"Generated: {DateTimeOffset.Now:G}{Environment.NewLine}"
            + Environment.NewLine
            + $"Source path: {SourcePath}{Environment.NewLine}"
            + $"Source focus: {SourceFocus}{Environment.NewLine}"
            + $"Source selection: {SourceSelectionSummary}{Environment.NewLine}"
            + sourceItems + Environment.NewLine
            + $"Target path: {TargetPath}{Environment.NewLine}"
            + $"Target focus: {TargetFocus}{Environment.NewLine}"
            + $"Target selection: {TargetSelectionSummary}{Environment.NewLine}"
            + targetItems;
    }

    private static string DisplayPath(PanelSnapshot snapshot)
    {
        // An available panel with an empty or whitespace-only path also shows as unavailable.
        return snapshot.IsAvailable && !string.IsNullOrWhiteSpace(snapshot.CurrentPath)
            ? snapshot.CurrentPath
            : "(unavailable)";
    }

    private static string BuildSelectionSummary(PanelSnapshot snapshot)
    {
        if (!snapshot.IsAvailable)
        {
            return "Panel unavailable";
        }

        if (snapshot.TotalSelectedItemCount == 0)
        {
            return "No selected items";
        }

        // Example: 500 selected items with 100 copied gives "500 selected item(s); 100 copied by
        // host".
        var truncated = snapshot.SelectionTruncated
            ? $"; {snapshot.SelectedItems.Count} copied by host"
            : string.Empty;
        return $"{snapshot.TotalSelectedItemCount} selected item(s){truncated}";
    }

    private static void ReplaceSnapshotItems(List<ManagedWorkspaceItem> destination, PanelSnapshot snapshot)
    {
        destination.Clear();
        // Each item keeps its panel and that panel's path as of the snapshot.
        destination.AddRange(snapshot.SelectedItems.Select(item => new ManagedWorkspaceItem(
            snapshot.Panel,
            snapshot.CurrentPath,
            item)));
    }

    private void RebuildVisibleItems()
    {
        ReplaceVisibleItems(SourceItems, _allSourceItems);
        ReplaceVisibleItems(TargetItems, _allTargetItems);
        var total = _allSourceItems.Count + _allTargetItems.Count;
        var visible = SourceItems.Count + TargetItems.Count;
        // The total appears only while a filter is active; for example, 3 matches out of 8 gives
        // "Showing 3 of 8 copied selection item(s)."
        StatusText = string.IsNullOrEmpty(_filter)
            ? $"Showing {visible} copied selection item(s)."
            : $"Showing {visible} of {total} copied selection item(s).";
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(StatusText)));
    }

    private void ReplaceVisibleItems(
        ObservableCollection<ManagedWorkspaceItem> destination,
        IEnumerable<ManagedWorkspaceItem> source)
    {
        destination.Clear();
        foreach (var item in source)
        {
            // An item is kept if the filter occurs in its name or its full path, ignoring case
            // under the current culture.
            if (string.IsNullOrEmpty(_filter)
                || item.Name.Contains(_filter, StringComparison.CurrentCultureIgnoreCase)
                || item.FullPath.Contains(_filter, StringComparison.CurrentCultureIgnoreCase))
            {
                destination.Add(item);
            }
        }
    }

    private void AddActivity(string message)
    {
        // The newest entry goes first, then the oldest entries are trimmed from the end until at
        // most ActivityLimit remain.
        ActivityEntries.Insert(0, $"{DateTime.Now:T}  {message}");
        while (ActivityEntries.Count > ActivityLimit)
        {
            ActivityEntries.RemoveAt(ActivityEntries.Count - 1);
        }
    }

    private static string BuildItemReport(IReadOnlyCollection<ManagedWorkspaceItem> items)
    {
        if (items.Count == 0)
        {
            return "  (no copied selection)" + Environment.NewLine;
        }

        // Kind is left-aligned in 12 characters and size right-aligned in 12, so the paths line up
        // in a column.
        return string.Concat(items.Select(item =>
            $"  {item.Kind,-12} {item.SizeDisplay,12}  {item.FullPath}{Environment.NewLine}"));
    }
}

/// <summary>
/// Immutable row built from one snapshot item, with its kind, size and modification time
/// preformatted for display.
/// </summary>
internal sealed class ManagedWorkspaceItem
{
    public ManagedWorkspaceItem(PanelReference panel, string panelPath, PanelFileItemSnapshot item)
    {
        Panel = panel;
        PanelPath = panelPath;
        Name = item.Name;
        FullPath = item.FullPath;
        // Checked in order: directory, then virtual, then remote; an item with several of these
        // flags gets the first kind that matches.
        Kind = item.IsDirectory
            ? "Folder"
            : item.IsVirtual
                ? "Virtual"
                : item.IsRemote
                    ? "Remote file"
                    : "File";
        // Folders show a dash instead of a size, and the UTC write time is converted to local
        // time; a missing time also shows a dash.
        SizeDisplay = item.IsDirectory ? "—" : FormatSize(item.Size);
        ModifiedDisplay = item.LastWrittenUtc?.ToLocalTime().ToString("g", CultureInfo.CurrentCulture) ?? "—";
    }

    public PanelReference Panel { get; }

    public string PanelPath { get; }

    public string Name { get; }

    public string FullPath { get; }

    public string Kind { get; }

    public string SizeDisplay { get; }

    public string ModifiedDisplay { get; }

    /// <summary>
    /// Divides by 1024 until the value drops below 1024 or the TiB unit is reached. For example,
    /// 500 gives "500 B" and 1536 gives 1536 / 1024 = 1.5, shown as "1.5 KiB".
    /// </summary>
    private static string FormatSize(ulong bytes)
    {
        ReadOnlySpan<string> units = ["B", "KiB", "MiB", "GiB", "TiB"];
        double value = bytes;
        var index = 0;
        while (value >= 1024 && index < units.Length - 1)
        {
            value /= 1024;
            index++;
        }

        return index == 0 ? $"{bytes:N0} {units[index]}" : $"{value:N1} {units[index]}";
    }
}
