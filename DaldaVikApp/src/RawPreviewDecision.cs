/*
 * Holds one answer about a raw preview: the action taken, output format, JPEG quality, resize
 * limit and GPS removal.
 */
using System.IO;
using DaldaVik.Conversion;
using DaldaVik.Settings;

namespace DaldaVik.App;

internal enum RawPreviewChoice
{
    Convert,
    ConvertAll,
    Skip,
    CancelAll
}

internal readonly record struct RawPreviewDecision(RawPreviewChoice Choice, OutputFormat Format, int JpegQuality = 90, int MaxLongEdge = 0, bool RemoveGps = false);
