namespace NxReader.Core.Models;

/// <summary>A parsed reader route <c>/read/{ContentType}/{ContentId}[/{ChapterIndex}]</c>.</summary>
public readonly record struct ReaderRouteInfo(string ContentType, string ContentId, int? ChapterIndex);

public enum ReaderRouteSyncTarget
{
    BrowserHistory,
    Navigation
}

/// <summary>What to do so that the browser URL follows the active global page; nothing when <see cref="HasValue"/> is false.</summary>
public readonly record struct ReaderRouteSyncPlan(bool HasValue, ReaderRouteSyncTarget Target, string Route, bool Replace);
