namespace DaldaVik.Conversion;

using ImageMagick;
using System;
using System.Linq;

/// <summary>
/// Resizing and privacy work done to a decoded image before it is written out.
/// Both steps only ever REMOVE metadata or shrink the picture, never the other
/// way round.
/// </summary>
public static class ImageAdjustments
{
    /// <summary>
    /// Scales the image down so its longest edge is at most <paramref name="maxLongEdge"/>,
    /// keeping the aspect ratio. Smaller images and a limit of zero are left
    /// alone. Returns whether anything was resized.
    /// </summary>
    public static bool ApplyResize(IMagickImage<byte> image, int maxLongEdge)
    {
        if (maxLongEdge <= 0)
        {
            return false;
        }

        var longest = Math.Max(image.Width, image.Height);
        // Images exactly at the limit are left untouched.
        if (longest <= (uint)maxLongEdge)
        {
            return false;
        }

        image.FilterType = FilterType.Lanczos;
        // Greater = true shrinks only and never enlarges; the box keeps aspect ratio, so the
        // longer edge lands on the limit.
        var geometry = new MagickGeometry((uint)maxLongEdge, (uint)maxLongEdge)
        {
            IgnoreAspectRatio = false,
            Greater = true
        };

        image.Resize(geometry);
        return true;
    }

    /// <summary>
    /// The dimensions an image will come out at once it is shrunk to fit
    /// <paramref name="maxLongEdge"/> — not changed at all when the limit is
    /// zero or less, or when every edge already fits.
    /// </summary>
    public static (uint Width, uint Height) PlannedSize(uint width, uint height, int maxLongEdge)
    {
        if (maxLongEdge <= 0 || Math.Max(width, height) <= (uint)maxLongEdge)
        {
            return (width, height);
        }

        var ratio = (double)maxLongEdge / Math.Max(width, height);
        // Each edge is clamped to at least 1, so for example 4000x10 limited to 1000 comes out as
        // 1000x3, and a 1 px edge never becomes 0.
        var plannedWidth = (uint)Math.Max(1, Math.Round(width * ratio));
        var plannedHeight = (uint)Math.Max(1, Math.Round(height * ratio));
        return (plannedWidth, plannedHeight);
    }

    /// <summary>
    /// Removes every GPS tag from the image's EXIF and XMP data. Metadata without
    /// the prefix stays in place.
    /// </summary>
    public static bool StripGps(IMagickImage<byte> image)
    {
        var removed = false;

        var exif = image.GetExifProfile();
        // The offset tag alone is enough to trigger the rewrite, so a dangling GPS pointer with no
        // values is still removed.
        if (exif is not null && (exif.Values.Any(v => v.Tag.ToString().StartsWith("GPS", StringComparison.Ordinal))
                                 || exif.GetValue(ExifTag.GPSIFDOffset) is not null))
        {
            // The edit is done on a copy built from the serialized bytes, then swapped in; the
            // original profile is removed either way.
            var copy = new ExifProfile(exif.ToByteArray() ?? Array.Empty<byte>());
            foreach (var tag in copy.Values.Select(v => v.Tag).Where(t => t.ToString().StartsWith("GPS", StringComparison.Ordinal)).Distinct().ToList())
            {
                copy.RemoveValue(tag);
            }

            // The strip can leave the offset to the GPS IFD behind with
            // neither an IFD nor any values, and readers warn about the
            // dangling pointer. Removing it is harmless: GPS values that
            // would still be there were removed too.
            copy.RemoveValue(ExifTag.GPSIFDOffset);

            var data = copy.ToByteArray();
            image.RemoveProfile("exif");
            // If nothing is left after stripping, the image ends up with no EXIF profile at all
            // instead of an empty one.
            if (data is not null && data.Length > 0)
            {
                image.SetProfile(new ExifProfile(data));
            }

            removed = true;
        }

        var xmp = image.GetXmpProfile();
        if (xmp is not null)
        {
            var xmpData = xmp.ToByteArray();
            if (xmpData is not null && xmpData.Length > 0)
            {
                var xmpText = System.Text.Encoding.UTF8.GetString(xmpData);
                var stripped = StripXmpGps(xmpText);
                // A null result means the packet could not be parsed, so the XMP is kept as it was
                // and nothing is reported removed.
                if (stripped is not null && stripped != xmpText)
                {
                    image.RemoveProfile("xmp");
                    image.SetProfile(new XmpProfile(System.Text.Encoding.UTF8.GetBytes(stripped)));
                    removed = true;
                }
            }
        }

        return removed;
    }

    /// <summary>
    /// Removes the GPS properties from an XMP packet. Only the
    /// <c>&lt;x:xmpmeta&gt;</c> document is parsed and serialized again
    /// (without adding formatting to it); the text around it — the
    /// <c>&lt;?xpacket begin=...?&gt;</c> header and the packet padding —
    /// is copied as it stands.
    /// <para>Pure text function: the profile round trip lives in
    /// <see cref="StripGps"/>, this is unit-testable without an image.</para>
    /// Returns null when the packet cannot be processed.
    /// </summary>
    public static string? StripXmpGps(string xmp)
    {
        // A packet without "GPS" anywhere is returned unchanged without parsing, which also avoids
        // failing on malformed XMP that has nothing to strip.
        if (xmp.IndexOf("GPS", StringComparison.Ordinal) < 0)
        {
            return xmp;
        }

        try
        {
            var start = xmp.IndexOf("<x:xmpmeta", StringComparison.Ordinal);
            // LastIndexOf takes the outermost closing tag, so the slice covers the whole document
            // even if the text repeats the tag.
            var end = xmp.LastIndexOf("</x:xmpmeta>", StringComparison.Ordinal);
            if (start < 0 || end < 0)
            {
                return null;
            }

            var endOfDocument = end + "</x:xmpmeta>".Length;
            var document = xmp[start..endOfDocument];
            var root = System.Xml.Linq.XDocument.Parse(document, System.Xml.Linq.LoadOptions.PreserveWhitespace);
            // Attributes are removed first, because properties can appear as attributes on
            // rdf:Description as well as child elements.
            foreach (var element in root.Descendants().ToList())
            {
                foreach (var attribute in element.Attributes().Where(a => IsGps(a.Name)).ToList())
                {
                    attribute.Remove();
                }
            }

            // Removing a GPS element also removes everything inside it.
            foreach (var element in root.Descendants().Where(e => IsGps(e.Name)).ToList())
            {
                element.Remove();
            }

            // Only the slice between the tags is re-serialized; the header and padding on either
            // side are kept as they were.
            return xmp[..start] + root.ToString(System.Xml.Linq.SaveOptions.DisableFormatting) + xmp[endOfDocument..];
        }
        catch (Exception)
        {
            return null;
        }
    }

    /// <summary>
    /// Matches on the local name only, so a "GPS" prefix in any namespace counts.
    /// </summary>
    internal static bool IsGps(System.Xml.Linq.XName name) =>
        name.LocalName.StartsWith("GPS", StringComparison.Ordinal);

    /// <summary>
    /// Applies the processing in order: resize first, then GPS removal.
    /// </summary>
    public static void Apply(IMagickImage<byte> image, int maxLongEdge, bool removeGps)
    {
        // Resizing first lets the GPS strip run on the final image; neither step depends on the
        // other's result.
        ApplyResize(image, maxLongEdge);

        if (removeGps)
        {
            StripGps(image);
        }
    }
}
