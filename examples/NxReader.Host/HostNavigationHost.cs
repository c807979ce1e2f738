/*
 * Supplies this host's reader route format to the reader shell. The base class does the navigation
 * with the injected NavigationManager, global page service and context store, and calls these
 * overrides to name a reader's global page, to build its URL, and to read the type and id back
 * from the current route.
 */
using Microsoft.AspNetCore.Components;
using NextUI.Blazor.Services;
using NxReader.Blazor.Services;
using NxReader.Core.Services;

namespace NxReader.Host;

/// <summary>The host's reader routes, <c>/read/{type}/{id}[/{chapter}]</c>, for the shell's navigation.</summary>
public sealed class HostNavigationHost(NavigationManager navigation, IGlobalPageService globalPages, ReaderGlobalPageContextStore contexts)
    : ReaderShellNavigationHostBase(navigation, globalPages, contexts)
{
    protected override string BuildGlobalPageId(string contentType, string contentId)
        => ReaderRouteHelper.BuildGlobalPageId(contentType, contentId);

    /// <summary>
    /// Only the id is escaped, so an id containing a slash stays one segment. For type "epub", id
    /// "a b" and chapter 3 this gives /read/epub/a%20b/3; a null chapter drops the last segment.
    /// </summary>
    protected override string BuildRoute(string contentType, string contentId, int? chapterIndex)
        => $"/read/{contentType}/{Uri.EscapeDataString(contentId)}" + (chapterIndex is null ? "" : $"/{chapterIndex}");

    protected override bool TryParseCurrentRoute(string currentRoute, out string contentType, out string contentId)
    {
        var parsed = ReaderRouteHelper.TryParse(currentRoute, out var route);
        (contentType, contentId) = (route.ContentType ?? "", route.ContentId ?? "");
        return parsed;
    }
}
