/*
 * Lists the three output formats, JPEG, PNG and GIF, that callers choose between.
 */
namespace DaldaVik.Conversion;

public enum OutputFormat { Jpeg, Png, Gif }
