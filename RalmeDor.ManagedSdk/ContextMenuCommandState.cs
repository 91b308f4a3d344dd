/*
 * Visible, enabled and checked flags for a context menu command, plus a preset with everything on
 * except checked.
 */
namespace RalmeDor.ManagedSdk;

public readonly record struct ContextMenuCommandState(bool Visible, bool Enabled, bool Checked)
{
    public static ContextMenuCommandState VisibleEnabledUnchecked { get; } = new(Visible: true, Enabled: true, Checked: false);
}
