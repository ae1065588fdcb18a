namespace SytaRio.Core.Engine;

/// <summary>What the engine answered a desktop window that asked to exit.</summary>
public enum EngineDesktopExitStatus
{
    /// <summary>An update exit was refused because other windows are still open.</summary>
    OtherWindowsOpen,
    /// <summary>The window still holds work; ask again later.</summary>
    DesktopBusy,
    /// <summary>The window was closed; other windows keep the engine running.</summary>
    WindowClosed,
    /// <summary>It was the last window: the engine drains and exits.</summary>
    Exiting,
}
