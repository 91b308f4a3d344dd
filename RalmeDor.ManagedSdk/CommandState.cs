/*
 * Immutable pair of enabled and checked flags for a command, with a shared enabled-but-unchecked
 * preset.
 */
namespace RalmeDor.ManagedSdk;

public readonly record struct CommandState(bool Enabled, bool Checked)
{
    public static CommandState EnabledUnchecked { get; } = new(Enabled: true, Checked: false);
}
