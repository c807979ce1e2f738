using NextUI.Core.Services;
using NxReader.Core.Models;

namespace NxReader.Blazor.Services;

/// <summary>
/// Default <see cref="NxReader.Core.Contracts.IReaderShellViewportHost"/> for platforms that don't mount the host widget.
/// </summary>
public sealed class NullReaderShellViewportHost : NxReader.Core.Contracts.IReaderShellViewportHost
{
    /// <summary>
    /// Ignores every viewport change and returns an already completed task, so awaiting it costs
    /// nothing.
    /// </summary>
    public Task OnViewportChangedAsync(string contentType, string contentId, int chapterIndex, CancellationToken ct = default)
        => Task.CompletedTask;
}
