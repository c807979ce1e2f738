namespace NxReader.Core;

internal static class Languages
{
    /// <summary>Chinese, Japanese or Korean: read and measured by characters rather than words.</summary>
    public static bool IsCjk(string? language)
        => language is not null
           && (language.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
               || language.StartsWith("ja", StringComparison.OrdinalIgnoreCase)
               || language.StartsWith("ko", StringComparison.OrdinalIgnoreCase));
}
