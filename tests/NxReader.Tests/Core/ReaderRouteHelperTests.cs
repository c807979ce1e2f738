/*
 * Pins down ReaderRouteHelper with pure unit checks. Browser URLs normalize to rooted paths that
 * keep their query. /read/{type}/{id}[/{chapter}] routes parse into ReaderRouteInfo, and reader
 * page ids take the form reader:{type}:{id}. PlanRouteSync takes the active page id, the browser's
 * route, the page's own route and a fallback non-reader route, and returns either no plan or a
 * plan naming browser history or navigation.
 */
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Tests.Core;

public class ReaderRouteHelperTests
{
    [Theory]
    [InlineData(null, "/")]
    [InlineData("  ", "/")]
    [InlineData("read/ebook/b1/2", "/read/ebook/b1/2")]
    [InlineData("http://localhost:5080/read/ebook/b1?globalPage=x&globalPageRoute=%2F", "/read/ebook/b1?globalPage=x&globalPageRoute=%2F")]
    public void Normalizes_to_a_rooted_path_with_its_query(string? route, string expected)
        => Assert.Equal(expected, ReaderRouteHelper.NormalizeBrowserRoute(route));

    /// <summary>
    /// The second case shows three things: the type is lower-cased, the id is URL-decoded and the
    /// query is dropped. A route with no chapter segment gives a null chapter.
    /// </summary>
    [Theory]
    [InlineData("/read/ebook/b1/3", "ebook", "b1", 3)]
    [InlineData("read/Web/my%20page?x=1", "web", "my page", null)]
    public void Parses_reader_routes(string route, string type, string id, int? chapter)
    {
        Assert.True(ReaderRouteHelper.TryParse(route, out var info));
        Assert.Equal(new ReaderRouteInfo(type, id, chapter), info);
    }

    /// <summary>
    /// Each case fails to parse: a missing id segment, a non-numeric chapter, the audio type and a
    /// prefix other than read.
    /// </summary>
    [Theory]
    [InlineData("/")]
    [InlineData("/read/ebook")]
    [InlineData("/read/ebook/b1/two")]
    [InlineData("/read/audio/b1")]
    [InlineData("/library/ebook/b1")]
    public void Rejects_other_routes(string route) => Assert.False(ReaderRouteHelper.TryParse(route, out _));

    [Fact]
    public void Page_ids_of_readers_round_trip()
    {
        var id = ReaderRouteHelper.BuildGlobalPageId("ebook", "b1");
        Assert.Equal("reader:ebook:b1", id);
        Assert.True(ReaderRouteHelper.IsReaderPageId(id));
        Assert.False(ReaderRouteHelper.IsReaderPageId("main"));
        Assert.False(ReaderRouteHelper.IsReaderPageId("reader"));
        Assert.False(ReaderRouteHelper.IsReaderPageId(null));
    }

    [Fact]
    public void Plans_a_history_entry_for_an_active_reader_elsewhere()
    {
        // The last flag is true when the active page and the browser show the same book (b1,
        // chapter 3 to 4). It is false when the book differs (browser on b1, page on b2).
        Assert.Equal(new ReaderRouteSyncPlan(true, ReaderRouteSyncTarget.BrowserHistory, "/read/ebook/b1/4", true),
            ReaderRouteHelper.PlanRouteSync("reader:ebook:b1", "/read/ebook/b1/3", "/read/ebook/b1/4", "/"));
        Assert.Equal(new ReaderRouteSyncPlan(true, ReaderRouteSyncTarget.BrowserHistory, "/read/ebook/b2/0", false),
            ReaderRouteHelper.PlanRouteSync("reader:ebook:b2", "/read/ebook/b1/3", "/read/ebook/b2/0", "/"));
    }

    [Fact]
    public void Plans_navigation_away_from_a_reader_route_when_no_reader_is_active()
        => Assert.Equal(new ReaderRouteSyncPlan(true, ReaderRouteSyncTarget.Navigation, "/library", false),
            ReaderRouteHelper.PlanRouteSync("main", "/read/ebook/b1/3", "/", "/library"));

    /// <summary>
    /// No plan is expected in three cases: the routes already match, the page route is null, or
    /// main is active while the browser shows a non-reader route.
    /// </summary>
    [Theory]
    [InlineData("reader:ebook:b1", "/read/ebook/b1/3", "/read/ebook/b1/3")]
    [InlineData("reader:ebook:b1", "/read/ebook/b1/3", null)]
    [InlineData("main", "/library", "/")]
    public void Plans_nothing_when_the_url_already_fits(string page, string browser, string? pageRoute)
        => Assert.False(ReaderRouteHelper.PlanRouteSync(page, browser, pageRoute, "/").HasValue);
}
