/*
 * Loads a logo picture embedded in the assembly and redraws it at a requested pixel height,
 * keeping its aspect ratio. LogoOnDark returns null when the resource is missing, and otherwise
 * hands a new bitmap to the caller, which then owns it and must dispose it.
 */
using System;
using System.Drawing;
using System.Drawing.Drawing2D;
using Image = System.Drawing.Image;

namespace DaldaVik.App;

internal static class BrandImages
{
    public static Bitmap? LogoOnDark(int height)
    {
        using var source = Load("AllToJPG.Assets.brand-logo-dark-800.png");
        if (source == null) return null;
        // Width follows the source's aspect ratio: an 800×200 source asked for height 40 gives 40
        // × 4 = 160. The Max keeps it at least 1 pixel.
        int width = Math.Max(1, (int)Math.Round(height * (double)source.Width / source.Height));
        return Scale(source, width, height);
    }

    private static Bitmap? Load(string name)
    {
        using var stream = typeof(BrandImages).Assembly.GetManifestResourceStream(name);
        if (stream == null) return null;
        using Image original = Image.FromStream(stream);
        // Copying into a new Bitmap lets both the stream and the decoded image be disposed, since
        // a GDI+ image made by FromStream needs its stream to stay open.
        return new Bitmap(original);
    }

    private static Bitmap Scale(Bitmap source, int width, int height)
    {
        var result = new Bitmap(Math.Max(1, width), Math.Max(1, height));
        result.SetResolution(96, 96);
        using Graphics graphics = Graphics.FromImage(result);
        // Starts from a fully transparent canvas, so any transparency in the logo stays
        // transparent after scaling.
        graphics.Clear(Color.Transparent);
        graphics.CompositingMode = CompositingMode.SourceOver;
        graphics.CompositingQuality = CompositingQuality.HighQuality;
        graphics.InterpolationMode = InterpolationMode.HighQualityBicubic;
        graphics.PixelOffsetMode = PixelOffsetMode.HighQuality;
        graphics.SmoothingMode = SmoothingMode.HighQuality;
        graphics.DrawImage(source, new Rectangle(0, 0, result.Width, result.Height), 0, 0, source.Width, source.Height, GraphicsUnit.Pixel);
        return result;
    }
}
