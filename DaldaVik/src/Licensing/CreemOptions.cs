namespace DaldaVik.Licensing;

/// <summary>Creem license proxy endpoints and the product id they must report.</summary>
public sealed record CreemOptions(string ApiBase, string ExpectedProductId)
{
    public static CreemOptions FromConfig() =>
        new CreemOptions(StoreConfig.CreemLicenseApiBase, StoreConfig.CreemProductId);

    /// <summary>
    /// TrimEnd keeps a base URL ending in '/' from producing "//activate".
    /// </summary>
    public string ActivateUrl => ApiBase.TrimEnd('/') + "/activate";

    public string ValidateUrl => ApiBase.TrimEnd('/') + "/validate";

    public string DeactivateUrl => ApiBase.TrimEnd('/') + "/deactivate";
}
