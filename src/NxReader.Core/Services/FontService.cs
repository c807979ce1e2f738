/*
 * Picks one of two fixed font tables depending on whether Languages.IsCjk accepts the language,
 * then either lists that table or looks up one key's CSS stack in it. Keys are matched only within
 * the chosen table.
 */
using NxReader.Core.Contracts;

namespace NxReader.Core.Services;

/// <summary>A built-in list of font families for Latin and CJK books: font key → CSS font stack.</summary>
public sealed class FontService : IFontService
{
    private static readonly List<KeyValuePair<string, string>> LatinFonts =
    [
        new("Serif", "Georgia, 'Times New Roman', serif"),
        new("Sans-serif", "'Helvetica Neue', Arial, sans-serif"),
        new("Monospace", "'DejaVu Sans Mono', Menlo, Consolas, monospace"),
    ];

    private static readonly List<KeyValuePair<string, string>> CjkFonts =
    [
        new("Song", "'Noto Serif CJK SC', 'Songti SC', SimSun, serif"),
        new("Hei", "'Noto Sans CJK SC', 'PingFang SC', 'Microsoft YaHei', sans-serif"),
        new("Kai", "'Kaiti SC', STKaiti, KaiTi, serif"),
    ];

    /// <summary>
    /// Returns a new list on each call, so callers cannot alter the static tables.
    /// </summary>
    public List<KeyValuePair<string, string>> GetFontFamilyList(string? language) => [.. FontsFor(language)];

    public string? GetFontFamilyCss(string? language, string? fontKey)
        => fontKey is null ? null : FontsFor(language).FirstOrDefault(f => f.Key == fontKey).Value;

    private static List<KeyValuePair<string, string>> FontsFor(string? language)
        => Languages.IsCjk(language) ? CjkFonts : LatinFonts;
}
