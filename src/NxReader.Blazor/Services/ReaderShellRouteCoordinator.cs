/*
 * Tracks the current browser route and the last non-reader route, and reacts to location changes.
 * Entering a reader route opens the reader through the caller's delegate and brings its global
 * page forward. Leaving one persists the reader, then either switches to "main" or closes the
 * active reader page, and finally completes the close handshake. A reentrancy flag makes nested
 * route-change handling only update CurrentRoute. The close coordinator supplies persistence, exit
 * suppression and the recorded exit disposition.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using NextUI.Blazor.Services;
using NxReader.Core.Models;
using NxReader.Core.Contracts;
using NxReader.Core.Services;

namespace NxReader.Blazor.Services;

/// <summary>
/// Coordinates Blazor navigation routes for the shared reader shell.
/// It owns route bookkeeping and delegates reader-specific open behavior
/// back to the shell host.
/// </summary>
public sealed class ReaderShellRouteCoordinator
{
    private readonly IGlobalPageService _globalPages;
    private readonly ReaderShellCloseCoordinator _closeCoordinator;
    /// <summary>
    /// True while HandleRouteChangedAsync is handling a route; a nested call, for example one
    /// caused by openReaderAsync navigating, only records the route and returns.
    /// </summary>
    private bool _handlingRouteChange;

    public ReaderShellRouteCoordinator(
        IGlobalPageService globalPages,
        ReaderShellCloseCoordinator closeCoordinator)
    {
        _globalPages = globalPages;
        _closeCoordinator = closeCoordinator;
    }

    public string CurrentRoute { get; private set; } = "/";

    public string LastNonReaderRoute { get; private set; } = "/";

    public void Initialize(string currentRoute)
    {
        CurrentRoute = ReaderRouteHelper.NormalizeBrowserRoute(currentRoute);
        // A start on a reader route leaves LastNonReaderRoute at its initial "/".
        if (!ReaderRouteHelper.TryParse(CurrentRoute, out _))
        {
            LastNonReaderRoute = CurrentRoute;
        }
    }

    public async Task HandleLocationChangedAsync(
        string route,
        Func<ReaderRouteInfo, Task> openReaderAsync)
    {
        var normalizedRoute = ReaderRouteHelper.NormalizeBrowserRoute(route);
        var previousRoute = CurrentRoute;
        CurrentRoute = normalizedRoute;

        ReaderRouteInfo? exitingReaderRoute = null;

        // Only a reader-to-non-reader transition counts as an exit; moving from one reader route
        // to another skips persistence.
        if (ReaderRouteHelper.TryParse(previousRoute, out var previousReaderRoute) &&
            !ReaderRouteHelper.TryParse(normalizedRoute, out _))
        {
            // Awaited before route handling, so the reader's state is saved before its page may be
            // closed.
            await _closeCoordinator.PersistAsync(
                previousReaderRoute.ContentType,
                previousReaderRoute.ContentId);
            exitingReaderRoute = previousReaderRoute;
        }

        await HandleRouteChangedAsync(normalizedRoute, openReaderAsync, exitingReaderRoute);

        // Completion comes after handling so that the exit disposition is still readable during
        // the ReturnedToMain check.
        if (exitingReaderRoute is { } doneRoute)
        {
            _closeCoordinator.CompleteRouteExit(
                doneRoute.ContentType,
                doneRoute.ContentId);
        }
    }

    public async Task HandleRouteChangedAsync(
        string route,
        Func<ReaderRouteInfo, Task> openReaderAsync,
        ReaderRouteInfo? exitingReaderRoute = null)
    {
        var normalizedRoute = ReaderRouteHelper.NormalizeBrowserRoute(route);

        // Updated even when a reentrant call returns early, so CurrentRoute always reflects the
        // latest location.
        CurrentRoute = normalizedRoute;

        if (_handlingRouteChange)
            return;

        _handlingRouteChange = true;
        try
        {
            if (ReaderRouteHelper.TryParse(normalizedRoute, out var readerRoute))
            {
                // A route-driven close is still in progress. Ignore the removal
                // of that route marker while its completion handshake is pending;
                // active results/TOC URLs are not suppressed because they are not
                // registered as close coordinator exits.
                if (_closeCoordinator.IsRouteExitSuppressed(
                        readerRoute.ContentType,
                        readerRoute.ContentId))
                {
                    return;
                }

                await openReaderAsync(readerRoute);

                // After opening, the reader's page is brought forward only if it exists and is not
                // already active.
                var readerPageId = ReaderRouteHelper.BuildGlobalPageId(
                    readerRoute.ContentType,
                    readerRoute.ContentId);
                if (!string.Equals(_globalPages.ActivePageId, readerPageId, StringComparison.Ordinal) &&
                    _globalPages.Pages.Any(p => string.Equals(p.Id, readerPageId, StringComparison.Ordinal)))
                {
                    _globalPages.SwitchTo(readerPageId);
                }
                return;
            }

            LastNonReaderRoute = normalizedRoute;

            // With a ReturnedToMain disposition the reader page stays open in the background and
            // "main" becomes active.
            if (exitingReaderRoute is { } closedReaderRoute &&
                _closeCoordinator.TryGetRouteExitDisposition(
                    closedReaderRoute.ContentType,
                    closedReaderRoute.ContentId,
                    out var disposition) &&
                disposition == ReaderShellRouteExitDisposition.ReturnedToMain)
            {
                if (!string.Equals(_globalPages.ActivePageId, "main", StringComparison.Ordinal))
                    _globalPages.SwitchTo("main");
                return;
            }

            // Otherwise, a non-reader route shown while a reader page is active closes that page.
            if (ReaderRouteHelper.IsReaderPageId(_globalPages.ActivePageId))
            {
                _globalPages.Close(_globalPages.ActivePageId);
            }
        }
        finally
        {
            // Reset in finally, so an exception from openReaderAsync or the close calls does not
            // block later route handling.
            _handlingRouteChange = false;
        }
    }
}
