namespace DaldaVik.Conversion;

public sealed class ConversionResult
{
    public bool Success { get; init; }

    public bool Missing { get; init; }

    public bool Retryable { get; init; }

    public bool AlreadyExisted { get; init; }

    /// <summary>The conversion was cancelled.</summary>
    public bool Cancelled { get; init; }

    /// <summary>
    /// Whether this result counts towards a batch's Converted total.
    /// </summary>
    public bool Countable { get; init; }

    public string? OutputPath { get; init; }

    public string? Error { get; init; }

    /// <summary>A non-fatal note shown with the result.</summary>
    public string? Warning { get; init; }

    /// <summary>The format the output file actually has.</summary>
    public OutputFormat ActualFormat { get; init; }

    /// <summary>The source was transparent, so the output is a PNG instead.</summary>
    public bool UsedTransparencyFallback { get; init; }

    /// <summary>The source was already a JPEG and was copied to the output
    /// losslessly instead of being decoded and re-encoded.</summary>
    public bool LosslessJpegCopy { get; init; }

    /// <summary>The source was animated and so is the output.</summary>
    public bool PreservedAnimation { get; init; }

    /// <summary>
    /// Leaves Countable, Missing and Cancelled false, so a batch counts this result as failed.
    /// </summary>
    public static ConversionResult Fail(string error, bool retryable = false) =>
        new()
        {
            Success = false,
            Error = error,
            Retryable = retryable
        };

    public string NotificationText()
    {
        // A success with no output path is treated as a failure, falling back to a generic message
        // when Error is null.
        if (!Success || string.IsNullOrEmpty(OutputPath))
        {
            return Error ?? "Conversion failed.";
        }

        var name = Path.GetFileName(OutputPath);
        // Only one note is shown: animation first, then transparency fallback, then any warning.
        if (PreservedAnimation)
        {
            return $"Saved {name} and kept the animation.";
        }

        if (UsedTransparencyFallback)
        {
            return $"Saved {name} as PNG so the transparency stays.";
        }

        if (!string.IsNullOrEmpty(Warning))
        {
            return $"Saved {name}. {Warning}";
        }

        return $"Saved {name}";
    }
}
