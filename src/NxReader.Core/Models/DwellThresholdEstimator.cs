namespace NxReader.Core.Models;

/// <summary>How long a reader must stay on a range before it counts as read.</summary>
public static class DwellThresholdEstimator
{
    public const int DefaultMs = 5000;
    private const int MinMs = 2000;
    private const int MaxMs = 12000;
    private const double CjkCharsPerMinute = 400;
    private const double WordsPerMinute = 230;
    private const double CharsPerWord = 6;

    /// <summary>
    /// The reading time of <paramref name="estimatedCharCount"/> characters (CJK languages by characters, others by
    /// words), shortened for text already read <paramref name="existingMaxReadCount"/> times, clamped around
    /// <see cref="DefaultMs"/>.
    /// </summary>
    public static int EstimateMs(int estimatedCharCount, int existingMaxReadCount, string? language)
    {
        if (estimatedCharCount <= 0)
            return DefaultMs;

        var minutes = Languages.IsCjk(language)
            ? estimatedCharCount / CjkCharsPerMinute
            : estimatedCharCount / CharsPerWord / WordsPerMinute;
        var ms = minutes * 60_000 / (1 + Math.Max(0, existingMaxReadCount));
        return (int)Math.Clamp(ms, MinMs, MaxMs);
    }
}
