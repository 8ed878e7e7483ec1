namespace DaldaVik.Platform;

/// <summary>What to show after a conversion: select the file, open its folder, or nothing.</summary>
public enum RevealKind { SelectFile, OpenFolder, None }
