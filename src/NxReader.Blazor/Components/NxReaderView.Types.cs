/*
 * Private nested types for the reader component: a file-read request record and a panel enum.
 */
using Microsoft.AspNetCore.Components;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    private sealed record ReadFileRequest(
        string Url,
        string? ResponseType,
        string? MimeType);

    private enum ReaderPanel
    {
        /// <summary>
        /// Being first, None has value zero and is the enum's default.
        /// </summary>
        None,
        Chapters,
        Bookmarks,
        Style
    }
}
