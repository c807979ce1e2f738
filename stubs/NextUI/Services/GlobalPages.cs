// Stand-in for NextUI (NextUI.Blazor.Services): the global pages of the shell (tabs over the main page),
// with only the members that NxReader calls.
using System.Reflection;
using Microsoft.AspNetCore.Components;

namespace NextUI.Blazor.Services;

public sealed class GlobalPageDefinition
{
    public string PageId { get; set; } = "";
    public string Title { get; set; } = "";
    public string? IconName { get; set; }
    public bool ShowHomeButton { get; set; } = true;
    public bool ShowCloseButton { get; set; } = true;
    public string InitialRoute { get; set; } = "/";
    /// <summary>Shown beside the page's content (its navigation pane).</summary>
    public RenderFragment? Navigation { get; set; }
    public Assembly? RouteAppAssembly { get; set; }
    public IReadOnlyList<Assembly>? RouteAdditionalAssemblies { get; set; }
    public string? BackgroundSeedHex { get; set; }
}

public sealed record GlobalPageOpenRequest(string PageId, string Title, string? IconName, string Route);

public sealed record GlobalPageInfo(string Id, string Title, string? IconName);

public enum GlobalPageTransitionKind
{
    Activated,
    TopmostPageLost,
    CloseRequested
}

public sealed class GlobalPageTransitionContext
{
    public GlobalPageTransitionKind Kind { get; init; }
    /// <summary>The page the handler was registered for.</summary>
    public string PageId { get; init; } = "";
    public string? ActivePageId { get; init; }
    public string? DestinationPageId { get; init; }
}

public interface IGlobalPageService
{
    IReadOnlyList<GlobalPageInfo> Pages { get; }

    string ActivePageId { get; }

    GlobalPageDefinition? GetDefinition(string pageId);

    void RegisterDefinition(GlobalPageDefinition definition);

    void Open(GlobalPageOpenRequest request);

    void Close(string pageId);

    void SwitchTo(string pageId);

    IDisposable RegisterTransitionHandler(string pageId, Func<GlobalPageTransitionContext, CancellationToken, Task<bool>> handler);
}

/// <summary>
/// The open pages, "main" first and active at start. Open, Close and SwitchTo run in order; Close and SwitchTo
/// (and the switch of an Open) first await the transition handlers, and any handler returning false stops them.
/// </summary>
public sealed class GlobalPageService : IGlobalPageService
{
    public const string MainPageId = "main";

    private readonly Dictionary<string, GlobalPageDefinition> _definitions = new(StringComparer.Ordinal);
    private readonly List<GlobalPageInfo> _pages = [new(MainPageId, "Home", "house")];
    private readonly Dictionary<string, string> _openedFrom = new(StringComparer.Ordinal);
    private readonly List<(string PageId, Func<GlobalPageTransitionContext, CancellationToken, Task<bool>> Handler)> _handlers = [];
    private Task _operations = Task.CompletedTask;

    public event Action? Changed;

    public IReadOnlyList<GlobalPageInfo> Pages => _pages;

    public string ActivePageId { get; private set; } = MainPageId;

    public GlobalPageDefinition? GetDefinition(string pageId) => _definitions.GetValueOrDefault(pageId);

    /// <summary>Registers a page definition; the first registration of an id stays.</summary>
    public void RegisterDefinition(GlobalPageDefinition definition)
    {
        if (_definitions.TryAdd(definition.PageId, definition))
            Changed?.Invoke();
    }

    public void Open(GlobalPageOpenRequest request)
    {
        if (!_pages.Any(p => p.Id == request.PageId))
        {
            _pages.Add(new GlobalPageInfo(request.PageId, request.Title, request.IconName));
            _openedFrom[request.PageId] = ActivePageId;
            Changed?.Invoke();
        }

        Enqueue(() => SwitchToAsync(request.PageId));
    }

    public void Close(string pageId) => Enqueue(() => CloseAsync(pageId));

    public void SwitchTo(string pageId) => Enqueue(() => SwitchToAsync(pageId));

    public IDisposable RegisterTransitionHandler(string pageId, Func<GlobalPageTransitionContext, CancellationToken, Task<bool>> handler)
    {
        var entry = (pageId, handler);
        _handlers.Add(entry);
        return new Registration(() => _handlers.Remove(entry));
    }

    private void Enqueue(Func<Task> operation) => _operations = RunAfterAsync(_operations, operation);

    private static async Task RunAfterAsync(Task previous, Func<Task> operation)
    {
        await previous;
        try
        {
            await operation();
        }
        catch (Exception ex)
        {
            Console.Error.WriteLine($"[GlobalPageService] {ex}");
        }
    }

    private async Task SwitchToAsync(string pageId)
    {
        var active = ActivePageId;
        if (pageId == active || !_pages.Any(p => p.Id == pageId))
            return;
        if (!await NotifyAsync(GlobalPageTransitionKind.TopmostPageLost, h => h == active, active, pageId)
            || !await NotifyAsync(GlobalPageTransitionKind.Activated, h => h != active, active, pageId))
            return;

        ActivePageId = pageId;
        Changed?.Invoke();
    }

    private async Task CloseAsync(string pageId)
    {
        var active = ActivePageId;
        if (pageId == MainPageId || !_pages.Any(p => p.Id == pageId))
            return;

        var destination = pageId == active ? ReturnPageOf(pageId) : active;
        if (!await NotifyAsync(GlobalPageTransitionKind.CloseRequested, h => h == pageId, active, destination)
            || (destination != active && !await NotifyAsync(GlobalPageTransitionKind.Activated, h => h != pageId, active, destination)))
            return;

        _pages.RemoveAll(p => p.Id == pageId);
        _openedFrom.Remove(pageId);
        ActivePageId = destination;
        Changed?.Invoke();
    }

    /// <summary>The page <paramref name="pageId"/> was opened from, else the last other page, else main.</summary>
    private string ReturnPageOf(string pageId)
    {
        if (_openedFrom.TryGetValue(pageId, out var opener) && opener != pageId && _pages.Any(p => p.Id == opener))
            return opener;
        return _pages.LastOrDefault(p => p.Id != pageId)?.Id ?? MainPageId;
    }

    private async Task<bool> NotifyAsync(GlobalPageTransitionKind kind, Func<string, bool> pageFilter, string active, string destination)
    {
        foreach (var (pageId, handler) in _handlers.Where(h => pageFilter(h.PageId)).ToList())
        {
            var context = new GlobalPageTransitionContext { Kind = kind, PageId = pageId, ActivePageId = active, DestinationPageId = destination };
            if (!await handler(context, CancellationToken.None))
                return false;
        }

        return true;
    }

    private sealed class Registration(Action dispose) : IDisposable
    {
        private Action? _dispose = dispose;

        public void Dispose() => Interlocked.Exchange(ref _dispose, null)?.Invoke();
    }
}
