/*
 * Drives the example host in headless Chromium to check three frame features. The first is
 * read-aloud highlighting, which pauses on a second click and stops on a chapter change. The
 * second is the easyreadApi object inside the reader frame, whose async calls save the position
 * and bookmarks to the data folder and navigate back home. The third is the easy-read bar's Words,
 * Sentences, Parallel and Off modes. Each test writes its own book through TestEpub and opens it
 * through the shared ReaderHost.
 */
using OpenQA.Selenium;

namespace NxReader.Tests.EndToEnd;

/// <summary>Read-aloud, the frame's API and easy-read, in the example host with the plugin stand-ins.</summary>
[Collection(EndToEndCollection.Name)]
public sealed class FrameAndEasyReadTests(ReaderHost host)
{
    /// <summary>
    /// ExecuteAsyncScript passes a callback as the script's last argument; the script must call it
    /// with the value to return, which is cast here to a string.
    /// </summary>
    private string? FrameScript(string script) => host.InFrame(d => (string?)((IJavaScriptExecutor)d).ExecuteAsyncScript(script));

    /// <summary>
    /// Gives the data-ti attribute of the first element carrying nx-tts-on, or null while nothing
    /// is highlighted, so WaitFor keeps polling.
    /// </summary>
    private string? HighlightedSentence() => host.InFrame(d => d.FindElements(By.CssSelector(".nx-tts-on")).FirstOrDefault()?.GetDomAttribute("data-ti"));

    [Fact]
    public void Read_aloud_highlights_the_spoken_sentence_and_pauses()
    {
        TestEpub.Write(host.DataDirectory, "aloud", paragraphs: 4);
        host.OpenReader("aloud", expectedText: "Chapter 1 paragraph 1.");

        host.Click("button.reader-action-btn[title='Read aloud']");
        var first = host.WaitFor(_ => HighlightedSentence());
        // Waits for a second, different sentence, which shows that speech moves on rather than
        // only starting.
        host.WaitFor(_ => HighlightedSentence() is { } now && now != first);

        // A second click pauses: the icon switches to fa-volume-high while aria-pressed stays
        // true.
        host.Click("button.reader-action-btn[title='Read aloud']");
        host.WaitFor(d => d.FindElement(By.CssSelector("button.reader-action-btn[title='Read aloud'] i")).GetDomAttribute("class")!.Contains("fa-volume-high")
                          && d.FindElement(By.CssSelector("button.reader-action-btn[title='Read aloud']")).GetDomAttribute("aria-pressed") == "true");

        host.Menu("Next chapter"); // a chapter change stops it
        host.WaitFor(d => host.Status().Chapter == "2/2"
                          && d.FindElement(By.CssSelector("button.reader-action-btn[title='Read aloud']")).GetDomAttribute("aria-pressed") == "false");
    }

    [Fact]
    public void The_frame_api_loads_images_keeps_the_position_and_bookmarks_and_goes_back()
    {
        TestEpub.Write(host.DataDirectory, "frameapi", paragraphs: 4);
        host.OpenReader("frameapi", expectedText: "Chapter 1 paragraph 1.");

        // The frame's first img must end up with a data:image/png source.
        host.WaitFor(_ => host.InFrame(d => d.FindElement(By.TagName("img")).GetDomProperty("src")!.StartsWith("data:image/png")));
        // Prefix shared by every call: it binds done to the async callback and api to the frame's
        // easyreadApi.
        const string api = "var done = arguments[arguments.length - 1], api = window.easyreadApi;";
        Assert.Equal("true", FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/putLastPosition', JSON.stringify({ cfi: 'epubcfi(/6/2!/4/8:3)', endCfi: 'epubcfi(/6/2!/4/10:0)' })).then(done);"));
        // The put call is checked on disk: positions/{bookId}.json must hold the start CFI under a
        // Cfi key.
        Assert.Contains("\"Cfi\":\"epubcfi(/6/2!/4/8:3)\"", File.ReadAllText(Path.Combine(host.DataDirectory, "positions", "frameapi.json")));
        Assert.Equal("true", FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/addBookMark', JSON.stringify({ bookMark: { cfi: 'epubcfi(/6/2!/4/6:5)', text: 'From the frame' } })).then(done);"));
        // The text given as the bookmark's text comes back under a note key.
        Assert.Contains("\"note\":\"From the frame\"", FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/getBookMarks', '').then(done);"));
        FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/removeBookMark', JSON.stringify({ cfi: 'epubcfi(/6/2!/4/6:5)' })).then(done);");
        Assert.Equal("[]", FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/getBookMarks', '').then(done);"));

        FrameScript(api + "api.invokeMethodAsync('/EasyRead/api/goBack', '').then(done);");
        host.WaitFor(d => d.Url == host.BaseUrl + "/");
    }

    private void EasyRead(string mode) => host.WaitFor(d => d.FindElements(By.CssSelector(".host-easyread-bar button")).Single(b => b.Text == mode)).Click();

    [Fact]
    public void Easy_read_annotates_words_with_a_popup_and_translates_sentences()
    {
        TestEpub.Write(host.DataDirectory, "easy", paragraphs: 3);
        host.OpenReader("easy", expectedText: "Chapter 1 paragraph 1.");

        EasyRead("Words");
        host.WaitFor(_ => host.InFrame(d => d.FindElements(By.CssSelector("ruby.nx-w rt")).Any(rt => rt.Text.StartsWith("[zh]"))));
        // Clicks the first visible annotated word, since Selenium refuses to click a hidden
        // element.
        host.InFrame(d => { d.FindElements(By.CssSelector("ruby.nx-w")).First(r => r.Displayed).Click(); return true; });
        host.WaitFor(d => d.FindElement(By.CssSelector(".nxr-pop")).Displayed && host.Text(".nxr-pop-b").Contains("[zh]"));

        EasyRead("Sentences");
        host.WaitFor(_ => host.FrameText().Contains("[zh] Chapter 1 paragraph 1."));

        EasyRead("Parallel");
        host.WaitFor(_ => host.InFrame(d => d.FindElements(By.CssSelector(".er-parallel .er-pt")).Any(e => e.Text.StartsWith("[zh] Chapter 1 paragraph"))));

        EasyRead("Off");
        host.WaitFor(_ => !host.FrameText().Contains("[zh]") && host.InFrame(d => d.FindElements(By.CssSelector("ruby.nx-w")).Count == 0));
    }
}
