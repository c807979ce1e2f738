/*
 * Holds the reader view's parameters, its per-instance reading state and a set of static option
 * tables that every instance shares. Each preset table pairs a key string with a value, and most
 * of them begin with an entry whose value is null. Several index and generation fields start at
 * -1, a value no list index can take.
 */
using System;
using System.Collections.Generic;
using System.Text.Json;
using Microsoft.AspNetCore.Components;
using Microsoft.AspNetCore.Components.Web;
using Microsoft.JSInterop;
using NextUI.Blazor.Components;
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    [Parameter]
    public string BookId { get; set; } = "";

    /// <summary>
    /// The default "h-paged" is one of the modes listed in ScrollModePresets.
    /// </summary>
    [Parameter]
    public string DefaultScrollMode { get; set; } = "h-paged";

    private List<BookmarkEntry> Bookmarks { get; set; } = new();

    private string _contentViewSrcdoc = "";
    /// <summary>
    /// Guid format "N" gives 32 hex digits with no hyphens, so each component instance builds its
    /// own frame id.
    /// </summary>
    private readonly string _frameId = $"easyread-frame-{Guid.NewGuid():N}";

    // ------------------------------------------------------------------
    // Reader state fields
    // ------------------------------------------------------------------
    private int _loadedChapterIndex = -1;
    /// <summary>
    /// The key of each numeric entry is its value written as text; for example, "1.25" maps to
    /// 1.25. Only the leading entry carries null.
    /// </summary>
    private static readonly (string Key, double? Value)[] FontSizePresets =
    [
        ("Style.Original", null),
        ("0.8", 0.8), ("1", 1.0), ("1.1", 1.1), ("1.2", 1.2), ("1.25", 1.25),
        ("1.5", 1.5), ("1.75", 1.75), ("2", 2.0), ("2.5", 2.5), ("3", 3.0),
    ];
    private static readonly (string Key, string? Value)[] LineHeightPresets =
    [
        ("Style.Original", null),
        ("1", "1"), ("Style.Normal", "normal"), ("1.5", "1.5"), ("1.75", "1.75"),
        ("2", "2"), ("2.5", "2.5"),
    ];
    /// <summary>
    /// The key gives the spacing as a percent of the em, so "5%" becomes "0.05em" and "-5%" becomes
    /// "-0.05em".
    /// </summary>
    private static readonly (string Key, string? Value)[] LetterSpacingPresets =
    [
        ("Style.Original", null),
        ("-5%", "-0.05em"), ("Style.Normal", "0em"), ("3%", "0.03em"),
        ("5%", "0.05em"), ("10%", "0.1em"),
    ];
    private static readonly (string Key, string? Value)[] ColumnModePresets =
    [
        ("Style.Auto", null),
        ("1", "1"),
        ("2", "2"),
    ];
    /// <summary>
    /// This is the only table here with no null entry, so every choice sets a gap, from 3 to 6 rem.
    /// </summary>
    private static readonly (string Key, double? GapRem)[] ColumnGapPresets =
    [
        ("3rem", 3),
        ("4rem", 4),
        ("6rem", 6),
    ];
    private static readonly (string Key, double? MinWidthRem)[] MinColumnWidthPresets =
    [
        ("Style.Default", null),
        ("12rem", 12),
        ("15rem", 15),
        ("18rem", 18),
        ("20rem", 20),
        ("25rem", 25),
        ("30rem", 30),
    ];
    private static readonly (string Key, string? Value)[] WordSpacingPresets =
    [
        ("Style.Original", null),
        ("-10%", "-0.1em"), ("Style.Normal", "normal"),
        ("5%", "0.05em"), ("10%", "0.1em"), ("20%", "0.2em"),
    ];
    private static readonly (string Key, string? Mode)[] ScrollModePresets =
    [
        ("Style.ScrollDefault", null),
        ("Style.ScrollHPaged", "h-paged"),
        ("Style.ScrollHContinuous", "h-continuous"),
        ("Style.ScrollVPaged", "v-paged"),
        ("Style.ScrollVContinuous", "v-continuous"),
    ];
    /// <summary>
    /// In every theme except "quiet", the dark pair is the light foreground and background swapped.
    /// The "quiet" theme uses its own dark foreground instead.
    /// </summary>
    private static readonly ThemeDef[] ThemePresets =
    [
        new("quiet", "Style.ThemeQuiet",
            LightFg: "#4a4a4d", LightBg: "#cacacc", DarkFg: "#aaaabc", DarkBg: "#4a4a4d"),
        new("paper", "Style.ThemePaper",
            LightFg: "#1f1a1a", LightBg: "#eeeded", DarkFg: "#eeeded", DarkBg: "#1f1a1a"),
        new("bold", "Style.ThemeBold",
            LightFg: "#1c1c1e", LightBg: "#ffffff", DarkFg: "#ffffff",  DarkBg: "#1c1c1e"),
        new("calm", "Style.ThemeCalm",
            LightFg: "#392d23", LightBg: "#f4e1c6", DarkFg: "#f4e1c6", DarkBg: "#392d23"),
        new("focus", "Style.ThemeFocus",
            LightFg: "#141200", LightBg: "#fffcf3", DarkFg: "#fffcf3", DarkBg: "#141200"),
    ];

    /// <summary>
    /// Key identifies the theme, and TrKey holds a separate "Style." key like those used in the
    /// other tables.
    /// </summary>
    private sealed record ThemeDef(
        string Key,
        string TrKey,
        string? LightFg,
        string? LightBg,
        string? DarkFg,
        string? DarkBg);

    private int _chapterPage = 1;
    private int _chapterTotalPages = 1;
    /// <summary>
    /// Starts at -1.0, below any fraction in the range 0 to 1.
    /// </summary>
    private double _chapterScrollFraction = -1.0;
    private sealed record PendingPagedNavigation(int ChapterIndex, double ChapterFraction);
    /// <summary>
    /// Records a jump to a bookmark: its id, the chapter, a CFI string, and whether to show an
    /// indicator.
    /// </summary>
    private sealed record PendingBookmarkNavigation(
        string BookmarkId,
        int ChapterIndex,
        string Cfi,
        bool ShowIndicator);
    private sealed record ReaderNavigationNotice(
        string Message,
        string Detail,
        bool CanCancel);
    /// <summary>
    /// Pairs the sentence list with the index to start from, and each SentenceDto keeps its own
    /// index beside its text.
    /// </summary>
    private sealed record PrepareTtsResult(SentenceDto[] Sentences, int StartIndex);
    private sealed record SentenceDto(int Index, string Text);
    private int _positionLoadGeneration = -1;
    private int _currentChapterPaginationGeneration = -1;
    private CfiFragmentList _cfiFragments = new(null);
    private int _dwellSpineIndex = -1;
    private int _dwellThresholdMs = DwellThresholdEstimator.DefaultMs;
    private HashSet<string> _previousViewportCfis = [];
    /// <summary>
    /// The ordinal comparer matches chapter keys exactly and is case-sensitive.
    /// </summary>
    private readonly HashSet<string> _bookmarkSnippetRepairedChapters = new(StringComparer.Ordinal);
    private ReadingStyleSettings _styleSettings = ReadingStyleSettings.Default;
    private int _readAloudSpeed = 1;
    /// <summary>
    /// Both delays are in milliseconds, as the field names state: 300 ms before showing a notice
    /// and at least 2000 ms of visibility once shown.
    /// </summary>
    private int _navigationNoticeDelayMs = 300;
    private int _navigationNoticeMinVisibleMs = 2000;
}
