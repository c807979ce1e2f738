/*
 * Holds a single sidebar retention for the current book, swapping it when BookId changes, and
 * re-applies styles on theme changes once a frame id exists.
 */
using Microsoft.AspNetCore.Components;
using NxReader.Blazor.Services;
using NxReader.Core;
using System;
using System.Text.Json;

namespace NxReader.Blazor.Components;

public partial class NxReaderView : ComponentBase, IDisposable
{
    private void EnsureSidebarBookRetained()
    {
        if (string.IsNullOrWhiteSpace(BookId))
            return;

        // Repeated calls for the same book return here, so the retain count is not raised twice.
        if (string.Equals(_retainedSidebarBookId, BookId, StringComparison.Ordinal))
            return;

        if (!string.IsNullOrWhiteSpace(_retainedSidebarBookId))
            SidebarState.ReleaseBook(_retainedSidebarBookId);

        SidebarState.RetainBook(BookId);
        _retainedSidebarBookId = BookId;
    }

    private async void OnThemeChanged()
    {
        try
        {
            // InvokeAsync runs the work on the component's dispatcher, and the empty catch
            // swallows any failure.
            await InvokeAsync(async () =>
            {
                if (string.IsNullOrEmpty(_frameId))
                {
                    return;
                }

                await ApplyStylesBatchAsync();
            });
        }
        catch
        {
        }
    }
}
