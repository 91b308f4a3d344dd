using System;
using System.Collections.Generic;

namespace RalmeDor.ManagedSdk;

/// <summary>
/// A script function. ReturnType None means the function returns nothing; parameters may be
/// String, Number or Array.
/// </summary>
public sealed record ScriptFunctionDefinition(
    string Id,
    string Name,
    ScriptFunctionDataType ReturnType,
    IReadOnlyList<ScriptFunctionDataType>? ParameterTypes = null);

/// <summary>One call of a script function with its converted parameters.</summary>
public sealed record ScriptFunctionInvocation(
    string Id,
    string Name,
    ScriptFunctionDataType ReturnType,
    IReadOnlyList<ScriptFunctionValue> Parameters);

/// <summary>
/// A script value; only the member that Type names is meaningful. Arrays are one level deep.
/// </summary>
public sealed record ScriptFunctionValue
{
    private ScriptFunctionValue(ScriptFunctionDataType type) => Type = type;

    public ScriptFunctionDataType Type { get; }
    public long Number { get; private init; }
    public string? Text { get; private init; }
    public IReadOnlyList<ScriptFunctionValue> Items { get; private init; } = [];

    public static ScriptFunctionValue FromNumber(long number) =>
        new(ScriptFunctionDataType.Number) { Number = number };

    public static ScriptFunctionValue FromString(string text) =>
        new(ScriptFunctionDataType.String) { Text = text ?? throw new ArgumentNullException(nameof(text)) };

    public static ScriptFunctionValue FromArray(IReadOnlyList<ScriptFunctionValue> items) =>
        new(ScriptFunctionDataType.Array) { Items = [.. items ?? throw new ArgumentNullException(nameof(items))] };
}

/// <summary>
/// The outcome of a script function: Succeeded with an optional Value, or an Error.
/// </summary>
public sealed record ScriptFunctionResult(
    bool Succeeded,
    ScriptFunctionError Error = ScriptFunctionError.None,
    ScriptFunctionValue? Value = null)
{
    /// <summary>The function is not this handler's.</summary>
    public static ScriptFunctionResult NotHandled { get; } =
        new(false, ScriptFunctionError.FunctionNotImplemented);

    public static ScriptFunctionResult Success(ScriptFunctionValue? value = null) => new(true, Value: value);
}
