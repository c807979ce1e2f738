/*
 * Hooks a reader page into the global page service so that every transition first persists reading
 * state. On close, loss of topmost position or activation toward main, it then records a route
 * exit on both the close coordinator and the navigation host. Register returns the IDisposable
 * from RegisterTransitionHandler, or null when no page service is given.
 */
using NextUI.Blazor.Services;
using NxReader.Core.Contracts;
using NxReader.Core.Services;

namespace NxReader.Blazor.Services;

public sealed class ReaderShellGlobalPageTransitionRegistrar
{
    public IDisposable? Register(
        IGlobalPageService globalPages,
        string contentType,
        string contentId,
        Func<Task> persistAsync,
        Func<string?> getCurrentBrowserRoute,
        IReaderShellNavigationHost navigationHost,
        ReaderShellCloseCoordinator closeCoordinator)
    {
        if (globalPages is null)
        {
            // With no page service, no handler is registered and null is returned.
            return null;
        }

        var pageId = ReaderRouteHelper.BuildGlobalPageId(contentType, contentId);
        return globalPages.RegisterTransitionHandler(pageId, async (context, _) =>
        {
            // Runs for every transition kind before any route decision; if it throws, the route
            // checks below do not run.
            await persistAsync();

            // The type is compared ignoring case and the id ordinally. A browser route of type
            // "Book" with id "42" matches "book"/"42", but id "42a" does not, and a route that
            // fails to parse counts as no match.
            var currentBrowserRouteMatches = ReaderRouteHelper.TryParse(getCurrentBrowserRoute(), out var browserRoute)
                && string.Equals(browserRoute.ContentType, contentType, StringComparison.OrdinalIgnoreCase)
                && string.Equals(browserRoute.ContentId, contentId, StringComparison.Ordinal);

            switch (context.Kind)
            {
                case GlobalPageTransitionKind.CloseRequested:
                case GlobalPageTransitionKind.TopmostPageLost:
                {
                    // Any one of three conditions is enough: this page is the active one, the
                    // browser route still points at this content, or the destination page id is
                    // exactly "main".
                    var shouldHandleRouteExit = string.Equals(context.PageId, context.ActivePageId, StringComparison.Ordinal)
                        || currentBrowserRouteMatches
                        || string.Equals(context.DestinationPageId, "main", StringComparison.Ordinal);

                    if (shouldHandleRouteExit)
                    {
                        // The coordinator is updated before the navigation host, and both receive
                        // the same disposition.
                        closeCoordinator.BeginRouteExit(contentType, contentId, ReaderShellRouteExitDisposition.ReturnedToMain);
                        navigationHost.BeginRouteExit(contentType, contentId, ReaderShellRouteExitDisposition.ReturnedToMain);
                    }

                    break;
                }
                case GlobalPageTransitionKind.Activated:
                {
                    // Only a move to main while the browser still shows this content's route
                    // counts as a restore through browser history.
                    if (context.DestinationPageId == "main" && currentBrowserRouteMatches)
                    {
                        closeCoordinator.BeginRouteExit(contentType, contentId, ReaderShellRouteExitDisposition.RestoredViaBrowserHistory);
                        navigationHost.BeginRouteExit(contentType, contentId, ReaderShellRouteExitDisposition.RestoredViaBrowserHistory);
                    }

                    break;
                }
            }

            // The handler returns true for every kind, including kinds the switch does not handle.
            return true;
        });
    }
}
