/*
 * Tests the file-backed core services against a temporary DataDirectory. Most tests write through
 * one instance and read through a new one, so the data must come from disk. Other tests check the
 * overall progress percentage, the style service's change event, per-language font lists, and the
 * EPUB content provider reading a book made by TestEpub. xUnit calls Dispose after each test, and
 * it deletes the directory.
 */
using NxReader.Core;
using NxReader.Core.Models;
using NxReader.Core.Services;
using static NxReader.Tests.Core.Cfi;

namespace NxReader.Tests.Core;

public sealed class DefaultServicesTests : IDisposable
{
    private readonly NxReaderOptions _options = new() { DataDirectory = Directory.CreateTempSubdirectory("nxreader-").FullName };

    public void Dispose() => Directory.Delete(_options.DataDirectory, recursive: true);

    [Fact]
    public async Task Positions_survive_a_new_store()
    {
        var position = new ReadingPosition("b1", 2, At(2, 4), DateTimeOffset.UtcNow, 3);
        await new ReadingPositionStore(_options).SetAsync("b1", position);

        // Record equality compares every field of the reloaded position. A book never stored gives
        // null.
        Assert.Equal(position, await new ReadingPositionStore(_options).GetAsync("b1"));
        Assert.Null(await new ReadingPositionStore(_options).GetAsync("other"));
    }

    [Fact]
    public async Task Bookmarks_are_listed_in_chapter_then_cfi_order_and_survive_a_new_store()
    {
        var store = new BookmarkStore(_options);
        // Each mark uses its id as its note, so the later rename is visible.
        BookmarkEntry Mark(string id, int chapter, string? cfi) => new(id, "b1", chapter, cfi, id, DateTimeOffset.UtcNow);
        await store.AddAsync("b1", Mark("late", 1, At(1, 10)));
        await store.AddAsync("b1", Mark("first", 0, At(0, 3)));
        await store.AddAsync("b1", Mark("early", 1, At(1, 9)));
        // This mark has no CFI and is deleted again, so the listing never has to order it.
        await store.AddAsync("b1", Mark("gone", 0, null));
        // UpdateAsync replaces the stored mark that has the same id.
        await store.UpdateAsync("b1", Mark("first", 0, At(0, 3)) with { Note = "renamed" }, CancellationToken.None);
        await store.DeleteAsync("b1", "gone");

        var listed = await new BookmarkStore(_options).ListAsync("b1");
        // The marks were added as late, first, early. They are listed by chapter, then within
        // chapter 1 by block 9 before block 10.
        Assert.Equal(["first", "early", "late"], listed.Select(b => b.Id));
        Assert.Equal("renamed", listed[0].Note);
    }

    [Fact]
    public async Task Progress_keeps_fragments_and_the_pagination_cache()
    {
        var fragments = new CfiFragmentList(null);
        fragments.AddReadRange(At(0, 1), At(0, 4), 0);
        await new ReadProgressService(_options).SaveFragmentsAsync("b1", fragments);
        await new ReadProgressService(_options).SavePaginationJsonBySignatureAsync("b1", "h1", "{}", "{\"data\":[]}");

        var service = new ReadProgressService(_options);
        Assert.Equal(fragments.GetFragments(), (await service.GetFragmentsAsync("b1")).GetFragments());
        // A book with nothing saved gives an empty list, not null.
        Assert.Empty((await service.GetFragmentsAsync("none")).GetFragments());
        Assert.Equal("{\"data\":[]}", await service.GetPaginationJsonBySignatureAsync("b1", "h1"));
        await service.DeletePaginationJsonBySignatureAsync("b1", "h1");
        Assert.Null(await service.GetPaginationJsonBySignatureAsync("b1", "h1"));
    }

    [Fact]
    public void Overall_percentage_counts_the_pages_whose_start_is_read()
    {
        // There are four pages, starting at blocks 0 and 5 of chapters 0 and 1. The first fragment
        // covers the start of the first chapter-0 page (block 0), and the second covers the start
        // of the second chapter-1 page (block 5). The third fragment would cover the second
        // chapter-0 page start, but it is filed under chapter 1. So 2 of 4 page starts are
        // covered, which gives 50.
        var pagination = PaginationData.FromJson(PaginationDataTests.Json(
            (0, [At(0, 0), At(0, 5)]), (1, [At(1, 0), At(1, 5)])))!;
        var fragments = new CfiFragmentList(null);
        fragments.AddFragment(At(0, 0), At(0, 4), 0);
        fragments.AddFragment(At(1, 4), At(1, 6), 1);
        fragments.AddFragment(At(0, 5), At(0, 7), 1); // another chapter's index: not this page

        Assert.Equal(50, new ReadProgressService(_options).ComputeOverallPercentage(fragments, pagination));
    }

    [Fact]
    public async Task Style_settings_default_save_and_tell_who_saved()
    {
        var service = new ReadingStyleService(_options);
        // With no file saved yet, LoadAsync returns the shared Default instance itself.
        Assert.Same(ReadingStyleSettings.Default, await service.LoadAsync());

        object? sender = null;
        // The event passes the sender given to SaveAsync, so a listener can ignore its own saves.
        service.SettingsChanged += s => sender = s;
        var settings = ReadingStyleSettings.Default.WithFontFamilyKey("en", "Serif") with { Theme = "paper", FontSizeScale = 1.25 };
        await service.SaveAsync(settings, this);

        Assert.Same(this, sender);
        var loaded = await new ReadingStyleService(_options).LoadAsync();
        Assert.Equal(("paper", 1.25, "Serif"), (loaded.Theme, loaded.FontSizeScale, loaded.GetFontFamilyKey("en")));
        // Font keys are kept per language. Another language has none, and setting null clears a
        // key.
        Assert.Null(loaded.GetFontFamilyKey("zh"));
        Assert.Null(loaded.WithFontFamilyKey("en", null).GetFontFamilyKey("en"));
    }

    [Fact]
    public void Fonts_are_offered_per_language()
    {
        var fonts = new FontService();
        Assert.Contains(fonts.GetFontFamilyList("zh-CN"), f => f.Key == "Song");
        Assert.DoesNotContain(fonts.GetFontFamilyList("en"), f => f.Key == "Song");
        Assert.Contains("serif", fonts.GetFontFamilyCss("en", "Serif"));
        Assert.Null(fonts.GetFontFamilyCss("en", null));
    }

    [Fact]
    public async Task Epub_books_give_chapters_titles_and_body_html_with_archive_image_paths()
    {
        var epubPath = TestEpub.Write(_options.DataDirectory, "b1");
        var provider = new EpubBookContentProvider(_options);

        var book = await provider.GetBookAsync("b1");
        Assert.NotNull(book);
        Assert.Equal(("Test Book", "Ann Author", "en"), (book.Title, book.Author, book.Language));
        Assert.Equal([new ChapterInfo(0, "Chapter 1 Title"), new ChapterInfo(1, "Chapter 2 Title")], book.Chapters);

        var html = await provider.GetChapterHtmlAsync("b1", 0);
        Assert.StartsWith("<h1>Chapter 1 Heading</h1>", html);
        // Image sources are rewritten to the EPUB's path followed by the image's path inside the
        // archive.
        Assert.Contains($"src=\"{epubPath}/OEBPS/images/pic.png\"", html);
        // Index 2 is past the book's two chapters, so it gives null, as does an unknown book.
        Assert.Null(await provider.GetChapterHtmlAsync("b1", 2));
        Assert.Null(await provider.GetBookAsync("missing"));

        // Changing only the file's last-write time must change ContentVersion.
        File.SetLastWriteTimeUtc(epubPath, DateTime.UtcNow.AddHours(1));
        Assert.NotEqual(book.ContentVersion, (await provider.GetBookAsync("b1"))!.ContentVersion);
    }
}
