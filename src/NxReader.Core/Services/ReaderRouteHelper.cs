using System.Diagnostics.CodeAnalysis;
using NxReader.Core.Models;

namespace NxReader.Core.Services;

/// <summary>
/// Reader routes <c>/read/{contentType}/{contentId}[/{chapter}]</c> (content types <c>ebook</c> and <c>web</c>)
/// and the global page ids <c>reader:{contentType}:{contentId}</c> of the readers they open.
/// </summary>
public static class ReaderRouteHelper
{
    private const string PageIdPrefix = "reader:";
    private static readonly string[] ContentTypes = ["ebook", "web"];

    /// <summary>A rooted path with its query kept: scheme and host are dropped, "/" for blank.</summary>
    public static string NormalizeBrowserRoute(string? route)
    {
        if (string.IsNullOrWhiteSpace(route))
            return "/";

        var text = route.Trim();
        if (Uri.TryCreate(text, UriKind.Absolute, out var uri) && uri.Scheme is "http" or "https")
            text = uri.PathAndQuery + uri.Fragment;
        return text.StartsWith('/') ? text : "/" + text;
    }

    public static bool TryParse(string? route, out ReaderRouteInfo info)
    {
        info = default;
        var path = NormalizeBrowserRoute(route);
        var end = path.IndexOfAny(['?', '#']);
        if (end >= 0)
            path = path[..end];

        var segments = path.Split('/', StringSplitOptions.RemoveEmptyEntries);
        if (segments.Length is < 3 or > 4
            || !string.Equals(segments[0], "read", StringComparison.OrdinalIgnoreCase)
            || !ContentTypes.Contains(segments[1], StringComparer.OrdinalIgnoreCase))
            return false;

        int? chapter = null;
        if (segments.Length == 4)
        {
            if (!int.TryParse(segments[3], out var index) || index < 0)
                return false;
            chapter = index;
        }

        info = new ReaderRouteInfo(segments[1].ToLowerInvariant(), Uri.UnescapeDataString(segments[2]), chapter);
        return true;
    }

    public static string BuildGlobalPageId(string contentType, string contentId)
        => PageIdPrefix + contentType.ToLowerInvariant() + ":" + contentId;

    public static bool IsReaderPageId([NotNullWhen(true)] string? pageId)
        => pageId is not null
           && pageId.StartsWith(PageIdPrefix, StringComparison.Ordinal)
           && pageId.Split(':', 3) is [_, { Length: > 0 }, { Length: > 0 }];

    /// <summary>
    /// A reader page is active and the browser shows another route: put the page's route into the history
    /// (replacing the entry when only the chapter changed). A non-reader page is active while the browser still
    /// shows a reader route: navigate to <paramref name="fallbackRoute"/>. Otherwise nothing.
    /// </summary>
    public static ReaderRouteSyncPlan PlanRouteSync(string? activePageId, string currentBrowserRoute, string? activePageRoute, string fallbackRoute)
    {
        var browserRoute = NormalizeBrowserRoute(currentBrowserRoute);
        if (IsReaderPageId(activePageId))
        {
            if (string.IsNullOrWhiteSpace(activePageRoute))
                return default;

            var pageRoute = NormalizeBrowserRoute(activePageRoute);
            if (string.Equals(pageRoute, browserRoute, StringComparison.Ordinal))
                return default;

            var sameContent = TryParse(pageRoute, out var page) && TryParse(browserRoute, out var browser)
                && page.ContentType == browser.ContentType && page.ContentId == browser.ContentId;
            return new ReaderRouteSyncPlan(true, ReaderRouteSyncTarget.BrowserHistory, pageRoute, sameContent);
        }

        return TryParse(browserRoute, out _)
            ? new ReaderRouteSyncPlan(true, ReaderRouteSyncTarget.Navigation, NormalizeBrowserRoute(fallbackRoute), false)
            : default;
    }
}
