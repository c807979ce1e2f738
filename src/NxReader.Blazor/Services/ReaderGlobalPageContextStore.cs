/*
 * Keeps an in-memory map from global page id to its background route and the previous global page
 * id and route, with exact ordinal id matching; Set overwrites any earlier entry for an id and
 * Clear drops it.
 */
using System;
using System.Collections.Generic;

namespace NxReader.Blazor.Services;

public readonly record struct ReaderGlobalPageContext(
	string BackgroundRoute,
	string PreviousGlobalPageId,
	string PreviousGlobalPageRoute);

public sealed class ReaderGlobalPageContextStore
{
	private readonly Dictionary<string, ReaderGlobalPageContext> _contexts = new(StringComparer.Ordinal);

	public void Set(string pageId, ReaderGlobalPageContext context)
	{
		// Blank ids are dropped silently, so nothing is ever stored under them.
		if (string.IsNullOrWhiteSpace(pageId))
		{
			return;
		}

		_contexts[pageId] = context;
	}

	public bool TryGet(string pageId, out ReaderGlobalPageContext context)
	{
		return _contexts.TryGetValue(pageId, out context);
	}

	public void Clear(string pageId)
	{
		if (string.IsNullOrWhiteSpace(pageId))
		{
			return;
		}

		_contexts.Remove(pageId);
	}
}
