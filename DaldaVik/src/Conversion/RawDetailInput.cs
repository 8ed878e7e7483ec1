/*
 * Carries the camera values that DescribeRaw reads for RawDetails.Format; each holds the first
 * non-blank dng: or exif: attribute, trimmed, or null.
 */
namespace DaldaVik.Conversion;

public sealed class RawDetailInput
{
    public string? Make { get; init; }
    public string? Model { get; init; }
    public string? Taken { get; init; }
    /// <summary>
    /// Lens is read only from dng:lens, while LensModel tries exif:LensModel first.
    /// </summary>
    public string? Lens { get; init; }
    public string? LensModel { get; init; }
    public string? Exposure { get; init; }
    public string? Aperture { get; init; }
    public string? Iso { get; init; }
    public string? Latitude { get; init; }
    public string? Longitude { get; init; }
}
