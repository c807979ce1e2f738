/*
 * Checks that a book opens at its first chapter, with the header joining title and author and the
 * status bar showing chapter, page and a one-decimal percentage. It also checks that a route for
 * an unknown book id shows a not-available toast.
 */
namespace NxReader.Tests.EndToEnd;

[Collection(EndToEndCollection.Name)]
public sealed class OpenAndReadTests(ReaderHost host)
{
    [Fact]
    public void Opens_a_book_at_its_first_chapter_with_header_and_status()
    {
        TestEpub.Write(host.DataDirectory, "open", paragraphs: 12, title: "Open Book");
        host.OpenReader("open", expectedText: "Chapter 1 paragraph 1.");

        Assert.Equal("Open Book · Ann Author", host.Text(".reader-header-title"));
        host.WaitFor(_ => host.Status().Chapter == "1/2" && host.Page().Pages > 1);
        Assert.Equal(1, host.Page().Page);
        Assert.Matches(@"^\d+\.\d%", host.Text(".status-percent"));
    }

    [Fact]
    public void A_missing_book_is_not_available()
    {
        host.Driver.Navigate().GoToUrl(host.BaseUrl + "/read/ebook/nothing-here/0");
        host.WaitFor(_ => host.Text(".reader-toast").Contains("This book is not available."));
    }
}
