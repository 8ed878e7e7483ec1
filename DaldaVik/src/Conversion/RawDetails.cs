using System.Globalization;
using System.Linq;
using System.Text.RegularExpressions;

namespace DaldaVik.Conversion;

/// <summary>
/// Turns the EXIF tags of a RAW file into short, human-readable lines for the batch
/// picker's "Details" column — camera body, time taken, lens, shutter speed, f-number,
/// ISO and whether the image carries GPS — in that order. Every other EXIF tag in a RAW
/// file (copyright strings, serial numbers …) is ignored: the column is meant to be readable
/// at a glance, not an EXIF dump.
///
/// <para>Pure on purpose: it takes the already-read tag values as a <see cref="RawDetailInput"/>
/// (null for an absent tag) and returns a string.</para>
/// </summary>
public static class RawDetails
{
    private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

    /// <summary>Builds the details block: one line per present tag, in the column's fixed order.</summary>
    public static string Format(RawDetailInput input)
    {
        var lines = new List<string>();

        // Make and Model are joined with one space and a missing or blank part is skipped, so
        // "Canon" plus null gives "Canon". When both are blank there is no body line.
        string? body = string.Join(" ", new[] { input.Make, input.Model }.Where(part => !string.IsNullOrWhiteSpace(part))).Trim();
        if (!string.IsNullOrWhiteSpace(body))
            lines.Add(body);

        // The creation time's zone offset, when EXIF recorded one, is what ties a
        // photograph's timestamp to its shooting location — so it's converted to the
        // computer's own local time rather than shown as the camera recorded it.
        string? taken = FormatTaken(input.Taken);
        // A text that is missing or can't be parsed leaves the time line out instead of printing
        // the raw EXIF string.
        if (taken is not null)
            lines.Add(taken);

        string? lens = FormatLens(input.LensModel, input.Lens);
        if (lens is not null)
            lines.Add($"Lens: {lens}");

        // Exposure, aperture and ISO share one line: "1/250 s · f/2.8 · ISO 640".
        string capture = string.Join(
            " · ",
            new[] { FormatExposure(input.Exposure), FormatAperture(input.Aperture), FormatIso(input.Iso) }.Where(part => part is not null));
        if (!string.IsNullOrWhiteSpace(capture))
            lines.Add(capture);

        // The GPS line is always written, so the block is never empty even when every other tag is
        // absent.
        lines.Add(HasGps(input.Latitude, input.Longitude) ? "GPS: yes" : "GPS: no");

        return string.Join("\n", lines);
    }

    /// <summary>
    /// Parses an EXIF date such as DateTimeOriginal, honouring any +03:00 / Z offset, and
    /// shows it in the computer's local time.
    /// </summary>
    public static string? FormatTaken(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        if (!DateTimeOffset.TryParse(
                text.Trim(),
                Invariant,
                DateTimeStyles.RoundtripKind,
                out DateTimeOffset taken))
            return null;

        // RoundtripKind keeps a Z or +03:00 offset, so "2024-05-01T10:00+03:00" prints as 07:00
        // UTC moved into this computer's zone.
        return taken.ToLocalTime().ToString("yyyy-MM-dd HH:mm", Invariant);
    }

    private static string? FormatApertureRange(double minimum, double maximum)
    {
        // Zero or negative stands for an absent value, so 0 and 0 produce no aperture at all.
        if (minimum <= 0 && maximum <= 0) return null;

        // Values within 0.05 of each other count as a fixed aperture. For example 2.8 and 2.82
        // give "f/2.8" rather than a range.
        if (maximum <= 0 || Math.Abs(minimum - maximum) < 0.05)
            return $"f/{Math.Max(minimum, maximum).ToString("0.0", Invariant)}";
        if (minimum <= 0)
            return $"f/{maximum.ToString("0.0", Invariant)}";

        return
            $"f/{minimum.ToString("0.0", Invariant)}-{maximum.ToString("0.0", Invariant)}";
    }

    /// <summary>
    /// Values within 0.05 of a whole number print whole, so 18.02 gives "18". Otherwise one decimal
    /// is kept, so 8.1 gives "8.1".
    /// </summary>
    private static string Plain(double value)
    {
        // Zoom rims are nearly always whole millimetres; a stray .05 (8.1–101 mm) stays.
        return Math.Abs(value - Math.Round(value)) < 0.05
            ? Math.Round(value).ToString("0", Invariant)
            : value.ToString("0.#", Invariant);
    }

    /// <summary>Catches EXIF values like 552.06700–7392 mm before writing nonsense.</summary>
    private static bool IsLensName(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return false;
        // Three letters in a row mark a real name. A purely numeric spec such as "18-135 mm" fails
        // this test and is parsed by FormatLens instead.
        return Regex.IsMatch(text, @"[A-Za-z]{3,}", RegexOptions.CultureInvariant);
    }

    private static double? Parse(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        // Invariant culture keeps "2.8" parsing the same way on machines that use a decimal comma.
        return double.TryParse(text.Trim(), NumberStyles.Float, Invariant, out double value)
            ? value
            : null;
    }

    /// <summary>
    /// Builds the lens line — prefers a named lens model over a lens specification such as
    /// "18-135 mm f/3.5-5.6", which is reduced to its focal range and aperture range.
    /// </summary>
    public static string? FormatLens(string? lensModel, string? lens)
    {
        // A named model wins even when a spec string is also present.
        if (IsLensName(lensModel))
            return lensModel.Trim();

        if (string.IsNullOrWhiteSpace(lens))
            return null;

        Match spec = Regex.Match(
            lens.Trim(),
            @"^(?<min>[0-9eE.+\-]+)\s*-\s*(?<max>[0-9eE.+\-]+)\s*mm\s+f/(?<fmin>[0-9eE.+\-]+)\s*-\s*(?<fmax>[0-9eE.+\-]+)$",
            RegexOptions.IgnoreCase | RegexOptions.CultureInvariant);

        // Text that isn't a range spec is shown only if it reads like a name. Otherwise the lens
        // line is dropped.
        if (!spec.Success)
            return IsLensName(lens) ? lens.Trim() : null;

        double? min = Parse(spec.Groups["min"].Value);
        double? max = Parse(spec.Groups["max"].Value);

        double? fmin = Parse(spec.Groups["fmin"].Value);
        double? fmax = Parse(spec.Groups["fmax"].Value);

        // A spec with no positive focal length is treated as no lens information.
        if (min.GetValueOrDefault() <= 0 && max.GetValueOrDefault() <= 0)
            return null;

        // Ends less than 0.5 mm apart count as a prime. For example 50-50.2 prints "50 mm" and
        // 18-135 prints "18-135 mm".
        string focal = (min.GetValueOrDefault() > 0 && max.GetValueOrDefault() > 0 && Math.Abs(min!.Value - max!.Value) >= 0.5)

            ? $"{Plain(min.Value)}-{Plain(max.Value)} mm"
            : $"{Plain(Math.Max(min.GetValueOrDefault(), max.GetValueOrDefault()))} mm";

        string? aperture = FormatApertureRange(fmin.GetValueOrDefault(), fmax.GetValueOrDefault());
        
        return aperture is null ? focal : $"{focal} {aperture}";
    }

    public static string? FormatExposure(string? text)
    {
        if (string.IsNullOrWhiteSpace(text)) return null;

        string value = text.Trim();
        int slash = value.IndexOf('/');

        double seconds;

        if (slash > 0)
        {
            double? numerator = Parse(value[..slash]);
            double? denominator = Parse(value[(slash + 1)..]);

            // A zero denominator or a non-positive numerator drops the line rather than dividing
            // by zero.
            if (numerator is null or <= 0 || denominator is null or 0) return null;

            // A ratio already in 1/x form is shown as written, rounded, so "1/250" gives "1/250
            // s".
            if (Math.Abs(numerator.Value - 1) < 0.001 && denominator.Value >= 1)
                return $"1/{Math.Round(denominator.Value):0} s";

            seconds = numerator.Value / denominator.Value;
        }

        else
        {
            double? parsed = Parse(value);
            if (parsed is null or <= 0) return null;
            seconds = parsed.Value;
        }

        // Exposures of one second or longer print in seconds, so "5/2" gives "2.5 s".
        if (seconds >= 1)
            return seconds.ToString("0.#", Invariant) + " s";

        double reciprocal = Math.Round(1 / seconds);
        
        // The fraction form is used only when it lies within 0.02 s of the real value. For example
        // 0.004 gives "1/250 s", while 0.7 stays "0.7 s".
        return reciprocal >= 1 && Math.Abs(1 / reciprocal - seconds) < 0.02
            ? $"1/{reciprocal:0} s"
            : seconds.ToString("0.###", Invariant) + " s";
    }

    public static string? FormatAperture(string? text)
    {
        double? aperture = Parse(text);
        return aperture is null or <= 0 ? null : "f/" + aperture.Value.ToString("0.0", Invariant);
    }

    public static string? FormatIso(string? text)
    {
        double? iso = Parse(text);
        // ISO is rounded to a whole number, so 640.4 gives "ISO 640".
        return iso is null or <= 0 ? null : "ISO " + Math.Round(iso.Value).ToString("0", Invariant);
    }

    /// <summary>
    /// True when both coordinates are present and they are not both the "0 deg 0'"
    /// placeholder some cameras write when no position was recorded.
    /// </summary>
    public static bool HasGps(string? latitude, string? longitude)
        => !string.IsNullOrWhiteSpace(latitude)
           && !string.IsNullOrWhiteSpace(longitude)
           && (!latitude.Trim().StartsWith("0 deg 0'", StringComparison.OrdinalIgnoreCase)
               || !longitude.Trim().StartsWith("0 deg 0'", StringComparison.OrdinalIgnoreCase));
}
