/*
 * Runs the reader shell services against NextUI's GlobalPageService inside a bUnit context, joined
 * the way the example host joins them. Each test's helpers share one page service, close
 * coordinator and context store. HostNavigationHost, built over bUnit's NavigationManager, uses
 * the same page service and store. _changes counts the page service's Changed events. The tests
 * cover opening and renaming reader pages, templates, route coordination, global-page state in
 * query strings, browser sync, closing back to the source page, and the bookkeeping done on page
 * transitions.
 */
using System.Reflection;
using Bunit;
using Microsoft.AspNetCore.Components;
using Microsoft.Extensions.DependencyInjection;
using NextUI.Blazor.Services;
using NextUI.Core;
using NxReader.Blazor;
using NxReader.Blazor.Services;
using NxReader.Core.Contracts;
using NxReader.Host;

namespace NxReader.Tests.Shell;

/// <summary>The shell services run on the NextUI stand-in's global pages, as the example host joins them.</summary>
public class GlobalPageShellTests : BunitContext
{
    /// <summary>
    /// The host's assembly, passed as the route assembly for reader pages and templates.
    /// </summary>
    private static readonly Assembly Routes = typeof(HostNavigationHost).Assembly;
    private readonly GlobalPageService _pages = new();
    private readonly ReaderShellCloseCoordinator _closeCoordinator = new();
    private readonly ReaderGlobalPageContextStore _contexts = new();
    private readonly HostNavigationHost _navigationHost;
    private int _changes;

    public GlobalPageShellTests()
    {
        Services.AddSingleton<IReaderSidebarState>(new ReaderSidebarState());
        Services.AddSingleton<INextUILocalizer>(new NextUILocalizer(ReaderStrings.English));
        // Built after the services are registered, and given the same page service and context
        // store that the tests inspect.
        _navigationHost = new HostNavigationHost(Services.GetRequiredService<NavigationManager>(), _pages, _contexts);
        _pages.Changed += () => _changes++;
    }

    private NavigationManager Navigation => Services.GetRequiredService<NavigationManager>();

    /// <summary>
    /// Opens or registers reader:ebook:{bookId} with an initial route at the given chapter.
    /// ReaderGlobalPageTitleHelper trims the title and falls back to the book id when it is blank.
    /// </summary>
    private void OpenReader(string bookId, int chapter = 0, string? title = null)
        => ReaderGlobalPageOpenHelper.OpenOrRegister(_pages, "reader:ebook:" + bookId, ReaderGlobalPageTitleHelper.Build("Reader", title, bookId),
            "book-open", $"/read/ebook/{bookId}/{chapter}", Routes, bookId);

    [Fact]
    public void Opens_a_reader_page_with_the_sidebar_as_navigation_then_updates_it()
    {
        OpenReader("b1", title: " My Book ");
        var definition = _pages.GetDefinition("reader:ebook:b1")!;
        Assert.Equal(("My Book", "/read/ebook/b1/0", false), (definition.Title, definition.InitialRoute, definition.ShowHomeButton));
        Assert.Equal("reader:ebook:b1", _pages.ActivePageId);
        Assert.NotNull(Render(definition.Navigation!).Find(".reader-sidebar"));

        var before = _changes;
        OpenReader("b1", chapter: 2, title: "Renamed");
        // Opening the same id again keeps a single page after main. It updates the title and
        // initial route in place and raises Changed.
        Assert.Equal(["main", "reader:ebook:b1"], _pages.Pages.Select(p => p.Id));
        Assert.Equal("Renamed", _pages.Pages[1].Title);
        Assert.Equal(("Renamed", "/read/ebook/b1/2"), (_pages.GetDefinition("reader:ebook:b1")!.Title, _pages.GetDefinition("reader:ebook:b1")!.InitialRoute));
        Assert.True(_changes > before);
        Assert.Equal("b1", ReaderGlobalPageTitleHelper.Build("Reader", " ", "b1"));
    }

    [Fact]
    public void Registers_templates_and_resolves_their_route_assembly()
    {
        ReaderGlobalPageTemplateRegistrar.RegisterReaderTemplate(_pages, "Reader", Routes);
        ReaderGlobalPageTemplateRegistrar.RegisterWebReaderTemplate(_pages, "Web", Routes);

        // Templates start at placeholder routes for the book id none. ResolveRouteAppAssembly
        // returns the registered assembly for a known template id, and the given fallback for an
        // unknown one.
        Assert.Equal("/read/ebook/none/0", _pages.GetDefinition("reader")!.InitialRoute);
        Assert.Equal("/read/web/none", _pages.GetDefinition("web-reader")!.InitialRoute);
        Assert.Same(Routes, ReaderGlobalPageTemplateRegistrar.ResolveRouteAppAssembly(_pages, "web-reader", typeof(string).Assembly));
        Assert.Same(typeof(string).Assembly, ReaderGlobalPageTemplateRegistrar.ResolveRouteAppAssembly(_pages, "unknown", typeof(string).Assembly));
    }

    [Fact]
    public async Task Routes_open_readers_and_leaving_persists_and_closes_or_returns_to_main()
    {
        // The persist callback is registered for b1 only, so the count tracks only b1's saves.
        var coordinator = new ReaderShellRouteCoordinator(_pages, _closeCoordinator);
        var persisted = 0;
        _closeCoordinator.Register("ebook", "b1", () => { persisted++; return Task.CompletedTask; });
        // Opener passed to the coordinator; a parsed route with no chapter opens at chapter 0.
        Task Open(NxReader.Core.Models.ReaderRouteInfo route) { OpenReader(route.ContentId, route.ChapterIndex ?? 0); return Task.CompletedTask; }
        coordinator.Initialize("/library");

        await coordinator.HandleLocationChangedAsync("/read/ebook/b1/0", Open);
        await coordinator.HandleLocationChangedAsync("/read/ebook/b2/0", Open);
        // Returning to b1 at another chapter reuses its page and makes it active again.
        await coordinator.HandleLocationChangedAsync("/read/ebook/b1/1", Open);
        Assert.Equal("reader:ebook:b1", _pages.ActivePageId);

        await coordinator.HandleLocationChangedAsync("/library", Open);
        // Leaving for a non-reader route does four things: it persists b1 once, reactivates main,
        // records /library and closes b1's page.
        Assert.Equal((1, "main", "/library"), (persisted, _pages.ActivePageId, coordinator.LastNonReaderRoute));
        Assert.DoesNotContain(_pages.Pages, p => p.Id == "reader:ebook:b1");

        // A route exit that returned to main keeps the page open.
        await coordinator.HandleLocationChangedAsync("/read/ebook/b2/0", Open);
        // Because b2's exit is marked ReturnedToMain before the location change, the page stays
        // open and its exit is no longer suppressed afterwards.
        _closeCoordinator.BeginRouteExit("ebook", "b2", ReaderShellRouteExitDisposition.ReturnedToMain);
        await coordinator.HandleLocationChangedAsync("/", Open);
        Assert.Equal("main", _pages.ActivePageId);
        Assert.Contains(_pages.Pages, p => p.Id == "reader:ebook:b2");
        Assert.False(_closeCoordinator.IsRouteExitSuppressed("ebook", "b2"));
    }

    [Fact]
    public void Browser_routes_carry_build_and_lose_the_global_page()
    {
        var route = ReaderGlobalPageOpenHelper.BuildBrowserRoute("/library?q=fox", "reader:ebook:b1", "/read/ebook/b1/2");

        // The page id and its route go into the globalPage and globalPageRoute parameters. Both
        // are percent-encoded and appended with & to the existing query.
        Assert.Equal("/library?q=fox&globalPage=reader%3Aebook%3Ab1&globalPageRoute=%2Fread%2Febook%2Fb1%2F2", route);
        Assert.True(ReaderGlobalPageOpenHelper.TryGetGlobalPageState(route, out var pageId, out var pageRoute));
        Assert.Equal(("reader:ebook:b1", "/read/ebook/b1/2"), (pageId, pageRoute));
        // Removing both parameters gives back the background route with its own query.
        Assert.Equal("/library?q=fox", ReaderGlobalPageOpenHelper.ExtractBackgroundRoute(route));
        Assert.False(ReaderGlobalPageOpenHelper.TryGetGlobalPageState("/library?q=fox", out _, out _));
    }

    [Fact]
    public async Task Browser_sync_follows_the_active_page()
    {
        var calls = new List<string>();
        // Sync reads the browser's current route from a lambda, uses /library as the fallback
        // non-reader route, and records each history or navigation call with its replace flag.
        Task<bool> Sync(string browserRoute) => ReaderGlobalPageBrowserSyncHelper.SyncAsync(_pages, () => Task.FromResult<string?>(browserRoute), "/library",
            (r, replace) => { calls.Add($"history {r} {replace}"); return Task.CompletedTask; },
            (r, replace) => { calls.Add($"navigate {r} {replace}"); return Task.CompletedTask; });

        OpenReader("b1", chapter: 3);
        Assert.True(await Sync("/read/ebook/b1/1"));
        // The browser already shows the page's route, so nothing is called and the result is
        // false.
        Assert.False(await Sync("/read/ebook/b1/3"));
        _pages.SwitchTo("main");
        Assert.True(await Sync("/read/ebook/b1/3"));

        // Exactly two calls are expected: a history replace to the reader's own route, then a
        // plain navigation to the fallback once main is active.
        Assert.Equal(["history /read/ebook/b1/3 True", "navigate /library False"], calls);
    }

    [Fact]
    public async Task Navigation_host_closes_to_the_page_it_came_from_and_keeps_the_chapter_in_the_route()
    {
        OpenReader("b1");
        // b2's context records that it was opened from b1, with /library as its background route.
        _contexts.Set("reader:ebook:b2", new ReaderGlobalPageContext("/library", "reader:ebook:b1", "/read/ebook/b1/0"));
        OpenReader("b2");
        Navigation.NavigateTo("/read/ebook/b2/0");

        // The chapter sync must move the page's initial route to chapter 4.
        await _navigationHost.SyncChapterRouteAsync("ebook", "b2", 4, replace: true);
        Assert.Equal("/read/ebook/b2/4", _pages.GetDefinition("reader:ebook:b2")!.InitialRoute);
        await _navigationHost.CloseAsync("ebook", "b2");
        // Closing b2 returns to b1, its recorded source page, leaving main and b1.
        Assert.Equal(("reader:ebook:b1", 2), (_pages.ActivePageId, _pages.Pages.Count));

        // A reader that is not open as a page: close goes to its background route, then the default route.
        _contexts.Set("reader:ebook:b9", new ReaderGlobalPageContext("/library", "main", "/"));
        // b9 has no page, so closing it navigates to its context's background route.
        await _navigationHost.CloseAsync("ebook", "b9");
        Assert.EndsWith("/library", Navigation.Uri);
        await _navigationHost.NavigateToDefaultRouteAsync("ebook", "b9");
        // The default route is the app root, that is, the navigation manager's base URI.
        Assert.Equal(Navigation.BaseUri, Navigation.Uri);
    }

    [Fact]
    public void Transitions_persist_the_reader_and_start_the_route_exit()
    {
        var browserRoute = "/read/ebook/b1/0";
        var persisted = new List<string>();
        var registrar = new ReaderShellGlobalPageTransitionRegistrar();
        // Registers one book's transition handler with its own persist callback. Every handler
        // reads the same browserRoute local.
        IDisposable? Register(string bookId) => registrar.Register(_pages, "ebook", bookId,
            () => { persisted.Add(bookId); return Task.CompletedTask; }, () => browserRoute, _navigationHost, _closeCoordinator);
        OpenReader("b1");
        using var b1 = Register("b1");

        _pages.SwitchTo("main");
        // Switching to main records a ReturnedToMain exit for b1.
        Assert.True(_closeCoordinator.TryGetRouteExitDisposition("ebook", "b1", out var switched));
        Assert.Equal((ReaderShellRouteExitDisposition.ReturnedToMain, "main"), (switched, _pages.ActivePageId));

        // Closing b2 returns to main; b1's handler sees main activated while the browser shows b1 again.
        OpenReader("b2");
        using var b2 = Register("b2");
        // Completes b1's pending exit, so the disposition read below comes from the next
        // transition.
        _closeCoordinator.CompleteRouteExit("ebook", "b1");
        // browserRoute still names b1's route, which is why b1's handler records
        // RestoredViaBrowserHistory.
        _pages.Close("reader:ebook:b2");
        Assert.True(_closeCoordinator.TryGetRouteExitDisposition("ebook", "b2", out var closed));
        Assert.True(_closeCoordinator.TryGetRouteExitDisposition("ebook", "b1", out var restored));
        Assert.Equal((ReaderShellRouteExitDisposition.ReturnedToMain, ReaderShellRouteExitDisposition.RestoredViaBrowserHistory), (closed, restored));
        // Closing b2 leaves main and b1.
        Assert.Equal(("main", 2), (_pages.ActivePageId, _pages.Pages.Count));
        // b1 persists on each transition it hears of: losing the top, b2's activation, b2's close.
        Assert.Equal(["b1", "b1", "b2", "b1"], persisted);
    }
}
