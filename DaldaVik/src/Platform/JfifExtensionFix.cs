namespace DaldaVik.Platform;

/// <summary>
/// Per-user fix for downloads saved as .jfif: sets
/// <c>HKCU\Software\Classes\MIME\Database\Content Type\image/jpeg\Extension = .jpg</c> so the
/// image/jpeg content type maps to the .jpg extension.
/// </summary>
public static class JfifExtensionFix
{
    public const string KeyPath = @"Software\Classes\MIME\Database\Content Type\image/jpeg";
    public const string ValueName = "Extension";
    public const string DesiredExtension = ".jpg";

    public static bool IsApplied(IRegistry registry) =>
        string.Equals(registry.GetString(KeyPath, ValueName), DesiredExtension, StringComparison.OrdinalIgnoreCase);

    public static void Apply(IRegistry registry) => registry.SetString(KeyPath, ValueName, DesiredExtension);
}
