/*
 * Loads EPUB books and serves their metadata and per-chapter HTML. LoadAsync reads a book only
 * when the file's version stamp (last write time plus length) differs from the cached one;
 * otherwise it reuses the parsed book. Chapter titles come from the navigation tree, and a chapter
 * with no title falls back to its file name. GetChapterHtmlAsync takes the body of a reading-order
 * file and rewrites each relative image source into an absolute archive path, using ResolveEntry.
 */
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using VersOne.Epub;

namespace NxReader.Core.Services;

/// <summary>
/// EPUB books from <c>{DataDirectory}/books/{bookId}.epub</c>. A chapter is a file of the reading order; its HTML is
/// the inner HTML of <c>&lt;body&gt;</c>, with image sources rewritten to <c>{epub full path}/{entry path}</c>, which
/// the reader frame loads through <c>/EasyRead/api/readFile</c>.
/// </summary>
public sealed partial class EpubBookContentProvider(NxReaderOptions options) : IBookContentProvider
{
    /// <summary>
    /// Chapters is the reading order, so a chapter's index here matches the index in its
    /// ChapterInfo.
    /// </summary>
    private sealed record LoadedBook(string Version, BookInfo Info, List<EpubLocalTextContentFile> Chapters);

    /// <summary>
    /// Keyed by the full file path; an entry is replaced when its version stamp no longer matches.
    /// </summary>
    private readonly ConcurrentDictionary<string, LoadedBook> _books = new(StringComparer.Ordinal);

    public async Task<BookInfo?> GetBookAsync(string bookId) => (await LoadAsync(bookId))?.Info;

    public async Task<string?> GetChapterHtmlAsync(string bookId, int chapterIndex)
    {
        var book = await LoadAsync(bookId);
        // An index out of range gives null rather than throwing.
        if (book is null || chapterIndex < 0 || chapterIndex >= book.Chapters.Count)
            return null;

        var chapter = book.Chapters[chapterIndex];
        var body = BodyRegex().Match(chapter.Content);
        // If no body element is found, the whole file content is used as the HTML.
        var html = body.Success ? body.Groups[1].Value : chapter.Content;
        var epubPath = Path.GetFullPath(PathOf(bookId));
        // Relative sources are resolved from this folder; for example, "OEBPS/Text/ch1.xhtml"
        // gives "OEBPS/Text".
        var chapterFolder = Path.GetDirectoryName(chapter.FilePath)?.Replace('\\', '/') ?? "";
        return ImageSourceRegex().Replace(html, m =>
        {
            var source = m.Groups["src"].Value;
            // Sources with a colon (a scheme such as data: or http:) or a leading slash are left
            // unchanged.
            if (source.Contains(':') || source.StartsWith('/'))
                return m.Value;
            // Example: in folder "OEBPS/Text", the source "../Images/a%20b.png" is unescaped to
            // "../Images/a b.png" and resolves to "OEBPS/Images/a b.png".
            var entry = ResolveEntry(chapterFolder, Uri.UnescapeDataString(source));
            // The joined path is escaped as a whole and its slashes are restored, so spaces and
            // similar characters are encoded but separators stay; head and tail keep the tag, the
            // attribute and its quotes.
            return m.Groups["head"].Value + Uri.EscapeDataString(epubPath + "/" + entry).Replace("%2F", "/") + m.Groups["tail"].Value;
        });
    }

    private string PathOf(string bookId) => Path.Combine(options.DataDirectory, "books", bookId + ".epub");

    private async Task<LoadedBook?> LoadAsync(string bookId)
    {
        var file = new FileInfo(PathOf(bookId));
        if (!file.Exists)
            return null;

        // The stamp is hex ticks, a dash, then hex length, so rewriting or resizing the file
        // forces a reload.
        var version = $"{file.LastWriteTimeUtc.Ticks:x}-{file.Length:x}";
        if (_books.TryGetValue(file.FullName, out var cached) && cached.Version == version)
            return cached;

        var epub = await EpubReader.ReadBookAsync(file.FullName);
        var titles = new Dictionary<string, string>(StringComparer.Ordinal);
        // Flatten yields parents before their children and TryAdd keeps the first title, so an
        // outer entry's title wins over a nested one pointing to the same file.
        foreach (var item in Flatten(epub.Navigation ?? []))
        {
            var path = item.HtmlContentFile?.FilePath ?? item.Link?.ContentFilePath;
            if (path is not null && !string.IsNullOrWhiteSpace(item.Title))
                titles.TryAdd(path, item.Title.Trim());
        }

        var chapters = epub.ReadingOrder;
        // A blank title falls back to the book id, a blank author becomes null, and only the first
        // declared language is used.
        var info = new BookInfo(
            string.IsNullOrWhiteSpace(epub.Title) ? bookId : epub.Title,
            string.IsNullOrWhiteSpace(epub.Author) ? null : epub.Author,
            epub.Schema.Package.Metadata.Languages.FirstOrDefault()?.Language,
            version,
            chapters.Select((c, i) => new ChapterInfo(i, titles.GetValueOrDefault(c.FilePath) ?? Path.GetFileNameWithoutExtension(c.FilePath))).ToList());
        var loaded = new LoadedBook(version, info, chapters);
        // Overwrites any stale entry for this path.
        _books[file.FullName] = loaded;
        return loaded;
    }

    /// <summary>
    /// Depth-first pre-order: each item comes before its nested items.
    /// </summary>
    private static IEnumerable<EpubNavigationItem> Flatten(IEnumerable<EpubNavigationItem> items)
        => items.SelectMany(item => new[] { item }.Concat(Flatten(item.NestedItems ?? [])));

    /// <summary>The archive path of <paramref name="relative"/>, seen from a file in <paramref name="folder"/>.</summary>
    private static string ResolveEntry(string folder, string relative)
    {
        var parts = new List<string>(folder.Split('/', StringSplitOptions.RemoveEmptyEntries));
        // Only the part before the first '#' or '?' is resolved; ".." removes a folder, while
        // empty and "." parts are skipped.
        foreach (var part in relative.Split('#', '?')[0].Split('/'))
        {
            if (part == "..")
            {
                // A ".." at the archive root is ignored, so the result never climbs above the
                // root.
                if (parts.Count > 0)
                    parts.RemoveAt(parts.Count - 1);
            }
            else if (part is not ("" or "."))
                parts.Add(part);
        }

        return string.Join('/', parts);
    }

    /// <summary>
    /// The greedy, single-line match captures everything from the first body tag to the last
    /// closing body tag.
    /// </summary>
    [GeneratedRegex(@"<body[^>]*>(.*)</body>", RegexOptions.IgnoreCase | RegexOptions.Singleline)]
    private static partial Regex BodyRegex();

    /// <summary>
    /// Matches img tags and SVG image tags whose src, xlink:href or href value is quoted; head runs
    /// up to the opening quote so the replacement can keep it.
    /// </summary>
    [GeneratedRegex(@"(?<head><(?:img|image)\b[^>]*?\s(?:src|xlink:href|href)\s*=\s*[""'])(?<src>[^""']+)(?<tail>[""'])", RegexOptions.IgnoreCase)]
    private static partial Regex ImageSourceRegex();
}
