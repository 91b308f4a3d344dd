using System;

namespace RalmeDor.ManagedSdk;

/// <summary>User-command service.</summary>
public interface IUserCommandService
{
    /// <summary>Requests execution of the user command with the given id.</summary>
    bool RunUserCommand(Guid commandId);
}

/// <summary>Context available to thumbnail providers.</summary>
public interface IThumbnailProviderContext
{
    /// <summary>Writes a message to the host log.</summary>
    void Log(ExtensionLogLevel level, string message);
}

/// <summary>Visual-theme service.</summary>
public interface IVisualThemeService
{
    /// <summary>Returns a typed immutable snapshot of host visual settings.</summary>
    VisualThemeSnapshot GetCurrent();
}

/// <summary>Requested thumbnail quality.</summary>
public enum ThumbnailQuality
{
    /// <summary>Default quality.</summary>
    Default = 0,

    /// <summary>Best quality.</summary>
    Best = 1,

    /// <summary>Balanced quality and speed.</summary>
    Balanced = 2,

    /// <summary>Fastest generation.</summary>
    Fastest = 3
}
