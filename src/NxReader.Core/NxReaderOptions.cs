namespace NxReader.Core;

/// <summary>Where the reader keeps its data (books, positions, bookmarks, progress, style, caches).</summary>
public sealed class NxReaderOptions
{
    public string DataDirectory { get; set; } = "data";
}
