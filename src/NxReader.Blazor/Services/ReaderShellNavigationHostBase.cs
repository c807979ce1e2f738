/*
 * Maps reader shell navigation requests onto Blazor's NavigationManager and the global page
 * service. For each request it either switches or closes an open global page, or navigates the
 * browser route. Leaving, navigating to the default route and closing all record a per-content
 * suppression deadline two seconds ahead. SyncChapterRouteAsync checks that deadline first, so a
 * chapter update raised while a reader is being left does not push its route back. Derived hosts
 * supply page-id building, route building and route parsing, and may override Navigate and
 * ReplaceHistoryOnDefaultRoute.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.AspNetCore.Components;
using NextUI.Blazor.Services;
using NxReader.Core.Contracts;

namespace NxReader.Blazor.Services;

/// <summary>
/// Base adapter around the host-owned route and global-page state for Blazor reader hosts.
/// </summary>
public abstract class ReaderShellNavigationHostBase : IReaderShellNavigationHost
{
    private readonly NavigationManager _navigation;
    private readonly IGlobalPageService _globalPages;
    private readonly ReaderGlobalPageContextStore? _globalPageContexts;
    /// <summary>
    /// Keys are "contentType|contentId" and values are UTC deadlines; an expired entry is removed
    /// only when IsRouteSyncSuppressed next checks it.
    /// </summary>
    private readonly Dictionary<string, DateTimeOffset> _routeSyncSuppressionUntil = new(StringComparer.Ordinal);

    protected ReaderShellNavigationHostBase(
        NavigationManager navigation,
        IGlobalPageService globalPages,
        ReaderGlobalPageContextStore? globalPageContexts = null)
    {
        _navigation = navigation;
        _globalPages = globalPages;
        _globalPageContexts = globalPageContexts;
    }

    /// <summary>
    /// When true, navigations to "/" or to a stored background route replace the current history
    /// entry instead of pushing a new one.
    /// </summary>
    protected virtual bool ReplaceHistoryOnDefaultRoute => false;

    public void BeginRouteExit(
        string contentType,
        string contentId,
        ReaderShellRouteExitDisposition disposition)
    {
        // The caller owns the explicit disposition until the host calls
        // CompleteRouteExit(contentType, contentId). Use a short nominal
        // suppression only as a safety net for drained hosts that cannot
        // complete immediately inside the same navigation-event cycle.
        SuppressRouteSync(contentType, contentId);
    }

    public Task NavigateToDefaultRouteAsync(
        string contentType,
        string contentId,
        CancellationToken ct = default)
    {
        // Suppression is set before navigating, so a chapter sync fired during the departure
        // cannot navigate back to the reader.
        SuppressRouteSync(contentType, contentId);
        Navigate("/", ReplaceHistoryOnDefaultRoute);
        return Task.CompletedTask;
    }

    public Task CloseAsync(
        string contentType,
        string contentId,
        CancellationToken ct = default)
    {
        SuppressRouteSync(contentType, contentId);

        var pageId = BuildGlobalPageId(contentType, contentId);
        var closeContext = GetGlobalPageContext(pageId);
        // The fallback is resolved before Close because ResolveFallbackPageId compares
        // ActivePageId with the page that is still open.
        if (_globalPages.Pages.Any(p => p.Id == pageId))
        {
            var fallbackPageId = ResolveFallbackPageId(pageId, closeContext);
            _globalPages.Close(pageId);
            if (!string.IsNullOrWhiteSpace(fallbackPageId))
                _globalPages.SwitchTo(fallbackPageId);
            return Task.CompletedTask;
        }

        // The reader is not an open global page here, so leaving means navigating to the stored
        // background route, or to "/" when there is no context or the route is blank.
        Navigate(
            string.IsNullOrWhiteSpace(closeContext?.BackgroundRoute) ? "/" : closeContext.Value.BackgroundRoute,
            ReplaceHistoryOnDefaultRoute);
        return Task.CompletedTask;
    }

    public Task SyncChapterRouteAsync(
        string contentType,
        string contentId,
        int chapterIndex,
        bool replace,
        CancellationToken ct = default)
    {
        // Checked first so that an exit in progress for this content turns the sync into a no-op.
        if (IsRouteSyncSuppressed(contentType, contentId))
            return Task.CompletedTask;

        var pageId = BuildGlobalPageId(contentType, contentId);
        var currentRoute = ResolveEffectiveCurrentRoute(_navigation.ToBaseRelativePath(_navigation.Uri));
        // Only syncs when the effective browser route already shows this same content; a late
        // chapter update for a book the user has left is dropped.
        if (!TryParseCurrentRoute(currentRoute, out var currentContentType, out var currentContentId) ||
            !string.Equals(BuildGlobalPageId(currentContentType, currentContentId), pageId, StringComparison.Ordinal))
        {
            return Task.CompletedTask;
        }

        var route = BuildRoute(contentType, contentId, chapterIndex);
        var title = _globalPages.GetDefinition(pageId)?.Title ?? contentId;
        // Keeps the page's existing title and falls back to contentId, so only the stored route
        // changes to the new chapter.
        ReaderGlobalPageRouteHelper.UpdateGlobalPageDefinition(_globalPages, pageId, title, route);

        // An open global page keeps its URL in the page definition, so the browser is not
        // navigated; the page is only brought forward if it is inactive.
        if (_globalPages.Pages.Any(p => string.Equals(p.Id, pageId, StringComparison.Ordinal)))
        {
            if (!string.Equals(_globalPages.ActivePageId, pageId, StringComparison.Ordinal))
                _globalPages.SwitchTo(pageId);
            return Task.CompletedTask;
        }

        Navigate(route, replace);
        return Task.CompletedTask;
    }

    protected abstract string BuildGlobalPageId(string contentType, string contentId);

    protected abstract string BuildRoute(string contentType, string contentId, int? chapterIndex);

    protected abstract bool TryParseCurrentRoute(string currentRoute, out string contentType, out string contentId);

    protected virtual void Navigate(string route, bool replaceHistoryEntry)
    {
        _navigation.NavigateTo(route, new NavigationOptions
        {
            ReplaceHistoryEntry = replaceHistoryEntry
        });
    }

    private void SuppressRouteSync(string contentType, string contentId)
    {
        // Each call restarts the window: a call at time t suppresses syncs until t+2s, and a later
        // call extends it.
        _routeSyncSuppressionUntil[BuildKey(contentType, contentId)] =
            DateTimeOffset.UtcNow.AddSeconds(2);
    }

    private bool IsRouteSyncSuppressed(string contentType, string contentId)
    {
        var key = BuildKey(contentType, contentId);
        if (!_routeSyncSuppressionUntil.TryGetValue(key, out var suppressedUntil))
            return false;

        if (suppressedUntil > DateTimeOffset.UtcNow)
            return true;

        // The deadline has passed, so the entry is dropped and syncing resumes.
        _routeSyncSuppressionUntil.Remove(key);
        return false;
    }

    private static string BuildKey(string contentType, string contentId)
        => contentType + "|" + contentId;

    private ReaderGlobalPageContext? GetGlobalPageContext(string pageId)
    {
        // Null when no context store was injected or when the store has no entry for this page.
        return _globalPageContexts?.TryGet(pageId, out var context) == true ? context : null;
    }

    private string? ResolveFallbackPageId(string closingPageId, ReaderGlobalPageContext? closeContext)
    {
        var previousGlobalPageId = closeContext?.PreviousGlobalPageId;
        // The reader returns to the page it was opened from, but only when the closing page is the
        // active one and that previous page is still open.
        if (!string.IsNullOrWhiteSpace(previousGlobalPageId) &&
            string.Equals(_globalPages.ActivePageId, closingPageId, StringComparison.Ordinal) &&
            _globalPages.Pages.Any(p => string.Equals(p.Id, previousGlobalPageId, StringComparison.Ordinal)))
        {
            return previousGlobalPageId;
        }

        // Closing a background page leaves the active page unchanged, so no switch is needed.
        if (!string.Equals(_globalPages.ActivePageId, closingPageId, StringComparison.Ordinal))
            return null;

        // Falls back to the last open page other than "main" and the closing one; null when none
        // remain, so CloseAsync makes no SwitchTo call.
        return _globalPages.Pages
            .Where(p => !string.Equals(p.Id, "main", StringComparison.Ordinal)
                        && !string.Equals(p.Id, closingPageId, StringComparison.Ordinal))
            .Select(p => p.Id)
            .LastOrDefault();
    }

    private static string ResolveEffectiveCurrentRoute(string currentRoute)
    {
        // When the URL carries global page state for a reader page, the embedded page route is
        // treated as the current route.
        if (ReaderGlobalPageOpenHelper.TryGetGlobalPageState(currentRoute, out var globalPageId, out var pageRoute) &&
            NxReader.Core.Services.ReaderRouteHelper.IsReaderPageId(globalPageId))
        {
            return NxReader.Core.Services.ReaderRouteHelper.NormalizeBrowserRoute(pageRoute);
        }

        return currentRoute;
    }
}
