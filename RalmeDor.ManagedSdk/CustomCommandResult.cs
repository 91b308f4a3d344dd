/*
 * Value result of a custom command: whether it was handled, an error code and script output.
 */
using System.Runtime.InteropServices;

namespace RalmeDor.ManagedSdk;

[StructLayout(LayoutKind.Sequential)]
public readonly record struct CustomCommandResult(
    bool Handled,
    uint ErrorCode = 0,
    string ScriptResult = "")
{
    /// <summary>
    /// Both presets keep the default error code of 0.
    /// </summary>
    public static CustomCommandResult Success { get; } = new(true);

    public static CustomCommandResult NotHandled { get; } = new(false);
}
