namespace DaldaVik.Conversion;

/// <summary>One RAW's preview for the batch picker: the preview image encoded as PNG,
/// plus the EXIF "details" block. <c>Png</c> is null when no preview could be produced.</summary>
public sealed class RawPreview
{
    /// <summary>
    /// Init-only and required, so whoever builds a preview must state its Png explicitly, even when
    /// that value is null.
    /// </summary>
    public required byte[]? Png { get; init; }

    public string Details { get; init; } = "";
}
