namespace NxReader.Blazor.Services;

/// <summary>
/// Shared holder for the background seed hex written by mounted reader sidebars and read
/// by the shell's top bar.
///
/// Last active writer wins. A mounted sidebar child calls Set/Remove on Initialize/Dispose.
/// </summary>
public sealed class ReaderThemeOverride : IReaderThemeOverride
{
    /// <summary>
    /// Process-level hook a host shell can set to receive title bar colour overrides.
    /// </summary>
    public static System.Action<string>? NativeTitleBarOverride { get; set; }

    /// <summary>
    /// Mounted child writes its background-derived hex here.
    /// Last writer wins; cleared once no writer holds a value.
    /// </summary>
    public string? BackgroundSeedHex { get; private set; }

    /// <summary>
    /// Raised and awaited when <see cref="BackgroundSeedHex"/> changes.
    /// </summary>
    public event Func<Task>? ChangedAsync;

    public Task SetAsync(string id, string? backgroundSeedHex)
    {
        // Removing first moves the id to the end of insertion order, so the latest Set call wins
        // even for an id that is already present.
        _active.Remove(id);
        _active[id] = backgroundSeedHex;
        return UpdateCurrentAsync();
    }

    public void Remove(string id)
    {
        _active.Remove(id);
        // Not awaited, so Remove returns before ChangedAsync handlers finish, and their exceptions
        // don't reach the caller.
        _ = UpdateCurrentAsync();
    }

    private async Task UpdateCurrentAsync()
    {
        string? next = null;
        // The last non-null value in insertion order wins. Null entries stay registered but are
        // skipped, and if none is non-null the seed becomes null.
        foreach (var kv in _active)
        {
            if (kv.Value != null)
                next = kv.Value;
        }
        if (BackgroundSeedHex != next)
        {
            BackgroundSeedHex = next;
            var handler = ChangedAsync;
            if (handler != null)
                await handler();
        }
    }

    private readonly OrderedDictionary<string, string?> _active = new();
}
