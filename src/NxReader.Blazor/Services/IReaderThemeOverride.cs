namespace NxReader.Blazor.Services;

/// <summary>The background colour a mounted reader hands to the shell's top bar.</summary>
public interface IReaderThemeOverride
{
    Task SetAsync(string id, string? backgroundSeedHex);

    void Remove(string id);
}
