namespace NxReader.Core.Models;

/// <summary>A book as the reader shows it: metadata and the chapters in reading order.</summary>
public sealed record BookInfo(
    string Title,
    string? Author,
    string? Language,
    string? ContentVersion,
    IReadOnlyList<ChapterInfo> Chapters);

public sealed record ChapterInfo(int Index, string? Title);

/// <summary>A bookmark; a null <see cref="Cfi"/> marks the whole chapter.</summary>
public sealed record BookmarkEntry(
    string Id,
    string BookId,
    int ChapterIndex,
    string? Cfi,
    string? Note,
    DateTimeOffset CreatedAt);

/// <summary>The saved reading position; <see cref="PageNumber"/> is the 1-based page in the chapter (paged modes only).</summary>
public sealed record ReadingPosition(
    string BookId,
    int ChapterIndex,
    string? Cfi,
    DateTimeOffset UpdatedAt,
    int? PageNumber);

public sealed record ReaderNote(string Id);

public sealed record ReaderHighlight(string Id);

public sealed record ReaderDigest(string BookId, int ChapterIndex, string Text);

public sealed record ReaderDigestGenerateRequest(
    string ReaderBookId,
    int ChapterIndex,
    string PlainText,
    string SourceLanguage,
    string TargetLanguage,
    string ApiKey,
    string? Endpoint,
    string? ModelId);

public sealed record ReaderDigestContent(string? HtmlContent, string? SourceLanguage);

public sealed record ReaderDigestWorkflowRequest(
    string ReaderBookId,
    int ChapterIndex,
    ReaderDigestContent? Content,
    string? NoApiKeyError);

public sealed record ReaderDigestWorkflowResult(ReaderDigest? Digest, string? Error);

/// <summary>One CSS property for the reader frame; JS receives it as <c>{key, value}</c>.</summary>
public sealed record StyleEntry<TKey, TValue>(TKey Key, TValue Value);
