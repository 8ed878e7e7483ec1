using System.IO;

namespace DaldaVik.Conversion;

/// <summary>
/// Whether a file really carries JPEG's magic number, as opposed to carrying its name.
///
/// A misnamed .jfif holding PNG or WebP bytes must not be copied byte for byte into a .jpg.
/// JPEG's first two bytes are FF D8; everything else goes through the decoder.
/// </summary>
public static class JpegSniffer
{
    public static bool IsJpeg(string path)
    {
        Span<byte> header = stackalloc byte[2];
        // FileShare.ReadWrite lets the sniff read a file another process still has open for
        // writing.
        using var file = File.Open(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite);
        // A file shorter than two bytes is never JPEG.
        return file.Read(header) == 2 && header[0] == 0xFF && header[1] == 0xD8;
    }
}
