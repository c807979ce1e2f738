/*
 * Builds an EPUB zip on disk for tests. Write creates the archive under the data directory's books
 * folder and adds the mimetype entry, a container pointing at the package file, the package, the
 * nav, the chapters and finally the image. Add stores UTF-8 text entries. The Using extension
 * closes each entry stream right after writing, before the next entry is created.
 */
using System.IO.Compression;
using System.Text;

namespace NxReader.Tests;

/// <summary>Writes a small EPUB 3 book: a nav document, chapters of numbered paragraphs, one PNG image in chapter 1.</summary>
internal static class TestEpub
{
    // A 2×2 red PNG.
    public static readonly byte[] Png = Convert.FromBase64String(
        "iVBORw0KGgoAAAANSUhEUgAAAAIAAAACCAIAAAD91JpzAAAAFklEQVR4nGP8z8DAwMDAxMDAwMDAAAANHQEDasKb6QAAAABJRU5ErkJggg==");

    /// <summary>
    /// Returns the full path of the written archive, dataDirectory/books/{bookId}.epub.
    /// </summary>
    public static string Write(string dataDirectory, string bookId, int chapters = 2, int paragraphs = 3, string title = "Test Book")
    {
        var path = Path.Combine(dataDirectory, "books", bookId + ".epub");
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Create mode opens the file as a new file, so writing the same bookId twice into one
        // directory throws.
        using var zip = ZipFile.Open(path, ZipArchiveMode.Create);
        // The mimetype entry comes first and is stored uncompressed, as the EPUB container format
        // expects.
        Add(zip, "mimetype", "application/epub+zip", CompressionLevel.NoCompression);
        Add(zip, "META-INF/container.xml", """
            <?xml version="1.0"?><container version="1.0" xmlns="urn:oasis:names:tc:opendocument:xmlns:container"><rootfiles><rootfile full-path="OEBPS/content.opf" media-type="application/oebps-package+xml"/></rootfiles></container>
            """);
        // One list drives the manifest, spine, nav and chapter loop, so ids c1..cN and hrefs
        // text/chN.xhtml always match; chapters = 0 gives an empty spine.
        var range = Enumerable.Range(1, chapters).ToList();
        Add(zip, "OEBPS/content.opf", $"""
            <?xml version="1.0" encoding="utf-8"?>
            <package xmlns="http://www.idpf.org/2007/opf" version="3.0" unique-identifier="id"><metadata xmlns:dc="http://purl.org/dc/elements/1.1/">
            <dc:identifier id="id">urn:test:{bookId}</dc:identifier><dc:title>{title}</dc:title><dc:creator>Ann Author</dc:creator><dc:language>en</dc:language></metadata>
            <manifest><item id="nav" href="nav.xhtml" media-type="application/xhtml+xml" properties="nav"/><item id="pic" href="images/pic.png" media-type="image/png"/>
            {string.Concat(range.Select(i => $"<item id=\"c{i}\" href=\"text/ch{i}.xhtml\" media-type=\"application/xhtml+xml\"/>"))}</manifest>
            <spine>{string.Concat(range.Select(i => $"<itemref idref=\"c{i}\"/>"))}</spine></package>
            """);
        Add(zip, "OEBPS/nav.xhtml", $"""
            <?xml version="1.0" encoding="utf-8"?>
            <html xmlns="http://www.w3.org/1999/xhtml" xmlns:epub="http://www.idpf.org/2007/ops"><head><title>Contents</title></head><body>
            <nav epub:type="toc"><ol>{string.Concat(range.Select(i => $"<li><a href=\"text/ch{i}.xhtml\">Chapter {i} Title</a></li>"))}</ol></nav></body></html>
            """);
        foreach (var i in range)
        {
            // Only chapter 1 gets the image, referenced relative to text/ as ../images/pic.png.
            var image = i == 1 ? "<p><img src=\"../images/pic.png\" alt=\"pic\"/></p>" : "";
            // With the defaults, each of 2 chapters has 3 paragraphs, each starting with "Chapter
            // i paragraph p." followed by the sentence repeated 8 times.
            var text = string.Concat(Enumerable.Range(1, paragraphs).Select(p =>
                $"<p>Chapter {i} paragraph {p}. {string.Concat(Enumerable.Repeat("The quick brown fox jumps over the lazy dog. ", 8))}</p>"));
            Add(zip, $"OEBPS/text/ch{i}.xhtml", $"""
                <?xml version="1.0" encoding="utf-8"?>
                <html xmlns="http://www.w3.org/1999/xhtml"><head><title>ch{i}</title></head><body><h1>Chapter {i} Heading</h1>{image}{text}</body></html>
                """);
        }

        zip.CreateEntry("OEBPS/images/pic.png").Open().Using(s => s.Write(Png));
        return path;
    }

    private static void Add(ZipArchive zip, string name, string text, CompressionLevel level = CompressionLevel.Optimal)
        => zip.CreateEntry(name, level).Open().Using(s => s.Write(Encoding.UTF8.GetBytes(text)));

    /// <summary>
    /// The stream is disposed even if write throws.
    /// </summary>
    private static void Using(this Stream stream, Action<Stream> write)
    {
        using (stream)
            write(stream);
    }
}
