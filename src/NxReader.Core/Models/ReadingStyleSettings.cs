namespace NxReader.Core.Models;

/// <summary>The reader's style choices; null or false means the book's original (or the reader's default).</summary>
public sealed record ReadingStyleSettings
{
    private const string DefaultLanguageKey = "default";

    public static ReadingStyleSettings Default { get; } = new();

    /// <summary>Font size in em (0.8 to 3); null = original.</summary>
    public double? FontSizeScale { get; init; }
    public string? LineHeight { get; init; }
    public string? LetterSpacing { get; init; }
    public string? WordSpacing { get; init; }
    /// <summary>"1" or "2" columns; null = as many as fit.</summary>
    public string? ColumnMode { get; init; }
    public double? ColumnGapRem { get; init; }
    public double? MinColumnWidthRem { get; init; }
    public bool ShowColumnDivider { get; init; }
    /// <summary>h-paged, h-continuous, v-paged or v-continuous; null = the view's default.</summary>
    public string? ScrollMode { get; init; }
    /// <summary>null = original, "auto" = follow the host theme, or a preset key.</summary>
    public string? Theme { get; init; }
    public bool IsThemeInverted { get; init; }
    public bool IsBold { get; init; }
    public bool IsJustified { get; init; }
    public bool PinProgressBar { get; init; }
    public bool ShowBookPageMode { get; init; }
    /// <summary>The chosen font per book language ("default" when the language is unknown).</summary>
    public IReadOnlyDictionary<string, string> FontFamilyKeys { get; init; } = new Dictionary<string, string>();

    /// <summary>The font chosen for books in <paramref name="language"/>; null = original.</summary>
    public string? GetFontFamilyKey(string? language)
        => FontFamilyKeys.TryGetValue(language ?? DefaultLanguageKey, out var key) ? key : null;

    /// <summary>A copy with the font for <paramref name="language"/> set, or cleared when <paramref name="fontKey"/> is null.</summary>
    public ReadingStyleSettings WithFontFamilyKey(string? language, string? fontKey)
    {
        var keys = new Dictionary<string, string>(FontFamilyKeys);
        if (fontKey is null)
            keys.Remove(language ?? DefaultLanguageKey);
        else
            keys[language ?? DefaultLanguageKey] = fontKey;
        return this with { FontFamilyKeys = keys };
    }
}
