namespace DaldaVik.Settings;

/// <summary>
/// Whether converted files go straight next to their source or into a subfolder.
/// </summary>
public enum SubfolderMode
{
    /// <summary>
    /// Explicit numbers keep saved settings stable.
    /// </summary>
    Off = 0,

    /// <summary>Everything converted goes into a single subfolder, whatever format each
    /// file was written in.</summary>
    OneFolder = 1,

    /// <summary>Each output lands in a subfolder named after its own format.</summary>
    ByFormat = 2,

}
