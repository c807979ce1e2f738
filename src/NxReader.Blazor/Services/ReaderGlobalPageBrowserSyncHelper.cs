using NextUI.Blazor.Services;
using NxReader.Core.Services;

namespace NxReader.Blazor.Services;

/// <summary>
/// Browser-route synchronization policy for the NextUI reader shell.
///
/// Internal routes represent page/history state. Browser URLs are kept in step with the
/// active page, either by updating browser history or by navigating to the planned route.
/// </summary>
public static class ReaderGlobalPageBrowserSyncHelper
{
    /// <summary>
    /// Returns true when a history update or navigation was issued, and false when PlanRouteSync
    /// yields no plan.
    /// </summary>
    public static async Task<bool> SyncAsync(
        IGlobalPageService globalPages,
        Func<Task<string?>> getCurrentBrowserRouteAsync,
        string? fallbackRoute,
        Func<string, bool, Task> setBrowserHistoryRouteAsync,
        Func<string, bool, Task> navigateToRouteAsync)
    {
        ArgumentNullException.ThrowIfNull(globalPages);
        ArgumentNullException.ThrowIfNull(getCurrentBrowserRouteAsync);
        ArgumentNullException.ThrowIfNull(setBrowserHistoryRouteAsync);
        ArgumentNullException.ThrowIfNull(navigateToRouteAsync);

        var activePageId = globalPages.ActivePageId;
        // Null when no definition exists for the active page; PlanRouteSync receives it unchanged.
        var activePageRoute = globalPages.GetDefinition(activePageId)?.InitialRoute;
        var currentBrowserRoute = ReaderRouteHelper.NormalizeBrowserRoute(await getCurrentBrowserRouteAsync());

        // A null or blank fallback becomes "/", so the planner never gets an empty fallback.
        var effectiveFallbackRoute = string.IsNullOrWhiteSpace(fallbackRoute) ? "/" : fallbackRoute;
        var plan = ReaderRouteHelper.PlanRouteSync(activePageId, currentBrowserRoute, activePageRoute, effectiveFallbackRoute);
        if (!plan.HasValue)
            return false;

        // Only the BrowserHistory target updates history; every other target goes to
        // navigateToRouteAsync with the same replace flag.
        if (plan.Target == NxReader.Core.Models.ReaderRouteSyncTarget.BrowserHistory)
        {
            await setBrowserHistoryRouteAsync(plan.Route, plan.Replace);
            return true;
        }

        await navigateToRouteAsync(plan.Route, plan.Replace);
        return true;
    }
}
