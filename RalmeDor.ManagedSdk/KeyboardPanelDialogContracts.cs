using System;

namespace RalmeDor.ManagedSdk;

/// <summary>Keyboard context identity passed to user hotkey callbacks.</summary>
public enum KeyboardContextType
{
    /// <summary>A shell-global/module context without a more specific view or dialog.</summary>
    Module = 1,

    /// <summary>The managed plugin view/control currently receiving input.</summary>
    View = 2,

    /// <summary>A modal or modeless managed dialog that registered a keyboard context.</summary>
    Dialog = 3
}

/// <summary>Keyboard modifier bit mask used by user hotkey callbacks.</summary>
[Flags]
public enum KeyboardModifiers
{
    /// <summary>No modifiers were supplied.</summary>
    None = 0,

    /// <summary>Control was active.</summary>
    Control = 1 << 0,

    /// <summary>Alt was active.</summary>
    Alt = 1 << 1,

    /// <summary>Shift was active.</summary>
    Shift = 1 << 2
}

/// <summary>Owner modal window lifecycle service.</summary>
public interface IWindowService
{
    /// <summary>Main application owner window handle, or zero when it is not available.</summary>
    nint MainWindowHandle { get; }

    /// <summary>Runs a dialog delegate and passes it the owner window handle.</summary>
    TResult ShowModal<TResult>(Func<nint, TResult> showDialog);

    /// <summary>Registers a modeless window handle for owner lifetime tracking.</summary>
    IManagedWindowRegistration RegisterModelessWindow(
        nint windowHandle,
        Action closeWindow,
        string? keyboardContextId = null);
}

/// <summary>Active panel side exposed to managed scripts/context menus.</summary>
public enum PanelSide
{
    /// <summary>Left panel.</summary>
    Left = 1,

    /// <summary>Right panel.</summary>
    Right = 2
}

/// <summary>Source or target panel role expressed independently from physical side.</summary>
public enum PanelReference
{
    /// <summary>Current source panel.</summary>
    Source = 0,

    /// <summary>Current target/opposite panel.</summary>
    Target = 1
}

/// <summary>Where a panel navigation is opened.</summary>
public enum PanelNavigationMode
{
    /// <summary>Navigate in the current tab.</summary>
    CurrentTab = 0,

    /// <summary>Navigate in a new tab.</summary>
    NewTab = 1
}

/// <summary>Panel mutation kind included with managed panel-change envelopes.</summary>
[Flags]
public enum PanelChangeKind
{
    /// <summary>No granular panel change was recorded.</summary>
    None = 0,

    /// <summary>Path or current folder changed.</summary>
    Path = 1 << 0,

    /// <summary>Selection or cursor changed.</summary>
    Selection = 1 << 1,

    /// <summary>Keyboard/lister focus changed.</summary>
    Focus = 1 << 2,

    /// <summary>Active panel changed.</summary>
    ActivePanel = 1 << 3,

    /// <summary>Tabs changed.</summary>
    Tabs = 1 << 4
}

/// <summary>Physical panel sides affected by a panel event.</summary>
[Flags]
public enum PanelEventSides
{
    /// <summary>No side set.</summary>
    None = 0,

    /// <summary>Left panel side.</summary>
    Left = 1 << 0,

    /// <summary>Right panel side.</summary>
    Right = 1 << 1
}

/// <summary>Dialog button set selector for message dialogs.</summary>
public enum MessageDialogButtons
{
    /// <summary>Ok only.</summary>
    Ok = 0,

    /// <summary>Ok and Cancel.</summary>
    OkCancel = 1,

    /// <summary>Yes and No.</summary>
    YesNo = 2,

    /// <summary>Yes, No, and Cancel.</summary>
    YesNoCancel = 3
}

/// <summary>Dialog icon/severity selector for message dialogs.</summary>
public enum MessageDialogSeverity
{
    /// <summary>Information icon.</summary>
    Information = 0,

    /// <summary>Warning icon.</summary>
    Warning = 1,

    /// <summary>Error icon.</summary>
    Error = 2,

    /// <summary>Question icon.</summary>
    Question = 3
}

/// <summary>Dialog result from a message dialog.</summary>
public enum MessageDialogResult
{
    /// <summary>Ok.</summary>
    Ok = 1,

    /// <summary>Cancel.</summary>
    Cancel = 2,

    /// <summary>Yes.</summary>
    Yes = 6,

    /// <summary>No.</summary>
    No = 7
}
