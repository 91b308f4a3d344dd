/*
 * Declares immutable records describing a custom command and a single argument value.
 */
namespace RalmeDor.ManagedSdk;

/// <summary>
/// Only Name and Description are required; Options stays null, not empty, when omitted.
/// </summary>
public sealed record CustomCommandDefinition(
    string Name,
    string Description,
    CustomCommandContentKind ContentKind = CustomCommandContentKind.None,
    CustomCommandContentSource ContentSource = CustomCommandContentSource.Source,
    CustomCommandTarget Target = CustomCommandTarget.Any,
    CustomCommandExecutionOptions ExecutionOptions = CustomCommandExecutionOptions.None,
    IReadOnlyList<CustomCommandOptionDefinition>? Options = null);

public readonly record struct CustomCommandArgument(string Value, bool IsTrue);
