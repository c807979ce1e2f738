// Stand-in for NextUI (NextUI.Core): the theme state and the localizer that NxReader injects.
namespace NextUI.Core;

public interface IThemeState
{
    /// <summary>Raised when the host switches between light and dark.</summary>
    event Action? Changed;
}

public interface INextUILocalizer
{
    string this[string key] { get; }
}

/// <summary>The host's light/dark switch.</summary>
public sealed class ThemeState : IThemeState
{
    public event Action? Changed;

    public bool IsDark { get; private set; }

    public void SetDark(bool dark)
    {
        if (IsDark == dark)
            return;
        IsDark = dark;
        Changed?.Invoke();
    }
}

/// <summary>Looks keys up in the table the host hands it; an unknown key shows the key.</summary>
public sealed class NextUILocalizer(IReadOnlyDictionary<string, string> table) : INextUILocalizer
{
    public string this[string key] => table.TryGetValue(key, out var text) ? text : key;
}
