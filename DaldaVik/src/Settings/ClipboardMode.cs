namespace DaldaVik.Settings;

/// <summary>How clipboard images are handled.</summary>
public enum ClipboardMode
{
    /// <summary>
    /// The numbers are fixed explicitly, which keeps stored settings meaning the same if members
    /// are reordered.
    /// </summary>
    Off = 0,
    Ask = 1,
    Automatic = 2,
}
