namespace RalmeDor.ManagedSdk;

/// <summary>Data type handled by a script function.</summary>
public enum ScriptFunctionDataType
{
    /// <summary>No data type.</summary>
    None = 0,

    /// <summary>String data.</summary>
    String = 1,

    /// <summary>Numeric data.</summary>
    Number = 2,

    /// <summary>Array data.</summary>
    Array = 4
}

/// <summary>Script-function operation failure code.</summary>
public enum ScriptFunctionError
{
    /// <summary>No error was recorded.</summary>
    None = 0,

    /// <summary>An invalid parameter count was supplied.</summary>
    InvalidParameterCount = 4,

    /// <summary>A parameter was invalid.</summary>
    InvalidParameter = 5,

    /// <summary>Data was invalid or unavailable.</summary>
    InvalidData = 6,

    /// <summary>The function exists but is not implemented for the requested operation.</summary>
    FunctionNotImplemented = 10
}
