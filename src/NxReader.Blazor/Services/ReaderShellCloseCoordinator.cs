/*
 * Keeps per-content state for a reader shell under a key built from content type and id: a persist
 * callback, and a pending route exit with its disposition. Callers Register a persist action and
 * call BeginRouteExit when a transition starts. IsRouteExitSuppressed or
 * TryGetRouteExitDisposition report the pending exit until CompleteRouteExit removes it, while
 * Clear drops all three entries for the key. The collections are plain, with no locking.
 */
using NxReader.Core.Contracts;

namespace NxReader.Blazor.Services;

public sealed class ReaderShellCloseCoordinator
{
    private readonly Dictionary<string, Func<Task>> _persistActions = new(StringComparer.Ordinal);
    private readonly HashSet<string> _routeExitSuppressions = new(StringComparer.Ordinal);
    private readonly Dictionary<string, ReaderShellRouteExitDisposition> _routeExitDispositions = new(StringComparer.Ordinal);

    private static string BuildKey(string contentType, string contentId)
    {
        // For example, ("book", "42") becomes "book|42"; all lookups are ordinal, so case matters.
        return $"{contentType}|{contentId}";
    }

    public void Register(string contentType, string contentId, Func<Task> persistAsync)
    {
        // A later registration for the same key replaces the earlier callback.
        _persistActions[BuildKey(contentType, contentId)] = persistAsync;
    }

    public async Task PersistAsync(string contentType, string contentId)
    {
        if (!_persistActions.TryGetValue(BuildKey(contentType, contentId), out var persistAsync))
        {
            // Content that was never registered makes this a no-op that completes without error.
            return;
        }

        await persistAsync();
    }

    public void BeginRouteExit(string contentType, string contentId, ReaderShellRouteExitDisposition disposition)
    {
        var key = BuildKey(contentType, contentId);
        // The suppression set and the disposition map are written together; a repeated begin for
        // the same key overwrites the disposition.
        _routeExitSuppressions.Add(key);
        _routeExitDispositions[key] = disposition;
    }

    public bool IsRouteExitSuppressed(string contentType, string contentId)
    {
        return _routeExitSuppressions.Contains(BuildKey(contentType, contentId));
    }

    public void CompleteRouteExit(string contentType, string contentId)
    {
        var key = BuildKey(contentType, contentId);
        // The persist action stays registered; only Clear removes it.
        _routeExitSuppressions.Remove(key);
        _routeExitDispositions.Remove(key);
    }

    public bool TryGetRouteExitDisposition(string contentType, string contentId, out ReaderShellRouteExitDisposition disposition)
    {
        return _routeExitDispositions.TryGetValue(BuildKey(contentType, contentId), out disposition);
    }

    public void Clear(string contentType, string contentId)
    {
        var key = BuildKey(contentType, contentId);
        _persistActions.Remove(key);
        _routeExitSuppressions.Remove(key);
        _routeExitDispositions.Remove(key);
    }
}
