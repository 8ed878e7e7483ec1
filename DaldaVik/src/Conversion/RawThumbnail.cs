using ImageMagick;

namespace DaldaVik.Conversion;

/// <summary>
/// Preview support for RAW files: whether an embedded preview is a JPEG, and which
/// orientation to trust for it. Callers pass the raw bytes and Magick.NET's orientation
/// values, so these decisions stay testable on their own.
/// </summary>
public static class RawThumbnail
{
    // SOI fixed header: FF D8 FF E0 <length> "JFIF" 00 — byte 0-1 is enough to tell a
    // JPEG (any marker 4th byte: E0 JFIF, E1 Exif-only, DB no-app0, ...) apart from
    // PNG (89 50 4E 47), TIFF (49 49 / 4D 4D), JPEG2000 (00 00 00 0C ...) and anything
    // else a camera might stash in a SubFile.
    public static bool IsJpeg(ReadOnlySpan<byte> bytes)
        => bytes.Length >= 2 && bytes[0] == 0xFF && bytes[1] == 0xD8;

    // The thumbnail's own orientation is trusted only when it's explicitly non-default;
    // Undefined and TopLeft fall back to the RAW's orientation.
    public static OrientationType ChooseOrientation(OrientationType thumbnail, OrientationType raw)
        => thumbnail is OrientationType.Undefined or OrientationType.TopLeft
            ? raw
            : thumbnail;
}
