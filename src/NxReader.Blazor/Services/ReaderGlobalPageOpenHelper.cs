/*
 * Opens reader global pages and records which global page is showing in the browser URL's query
 * string. BuildBrowserRoute adds globalPage and globalPageRoute to a background route,
 * ExtractBackgroundRoute strips them again, and TryGetGlobalPageState reads them back; all three
 * parse the query with ParseQueryValues, and the first two rebuild it with ComposePathAndQuery.
 */
using System;
using NextUI.Blazor.Services;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageOpenHelper
{
	public static void OpenOrRegister(
		IGlobalPageService globalPages,
		string pageId,
		string title,
		string iconName,
		string route,
		Assembly routeAppAssembly,
		string readerBookId)
	{
		// A page that is already defined keeps its icon and sidebar, and only its title and
		// initial route are refreshed, so routeAppAssembly and readerBookId take effect only on
		// first registration.
		var existingDefinition = globalPages.GetDefinition(pageId);
		if (existingDefinition is not null)
		{
			ReaderGlobalPageRouteHelper.UpdateGlobalPageDefinition(globalPages, pageId, title, route);
			globalPages.Open(new GlobalPageOpenRequest(pageId, title, existingDefinition.IconName ?? iconName, route));
			return;
		}

		globalPages.RegisterDefinition(
			ReaderGlobalPageDefinitionFactory.Create(pageId, title, iconName, route, routeAppAssembly, readerBookId));
		globalPages.Open(new GlobalPageOpenRequest(pageId, title, iconName, route));
	}

	public static string BuildBrowserRoute(string? backgroundRoute, string pageId, string? pageRoute)
	{
		var normalized = string.IsNullOrWhiteSpace(backgroundRoute) ? "/" : backgroundRoute;
		var queryStart = normalized.IndexOf('?');
		var path = queryStart >= 0 ? normalized[..queryStart] : normalized;
		var query = queryStart >= 0 ? normalized[(queryStart + 1)..] : string.Empty;
		var values = ParseQueryValues(query);

		// Keys compare case-insensitively, so an existing GlobalPage value is replaced, not
		// duplicated. Example: "/library?sort=title" with "reader-1" and "/read/ebook/7/0" yields
		// path "/library" with query pairs sort=title, globalPage=reader-1 and
		// globalPageRoute=%2Fread%2Febook%2F7%2F0.
		values["globalPage"] = pageId;
		values["globalPageRoute"] = string.IsNullOrWhiteSpace(pageRoute) ? "/" : pageRoute;

		return values.Count > 0 ? ComposePathAndQuery(path, values) : path;
	}

	public static string ExtractBackgroundRoute(string? browserRoute)
	{
		var normalized = string.IsNullOrWhiteSpace(browserRoute) ? "/" : browserRoute;
		var queryStart = normalized.IndexOf('?');
		var path = queryStart >= 0 ? normalized[..queryStart] : normalized;
		var query = queryStart >= 0 ? normalized[(queryStart + 1)..] : string.Empty;
		var values = ParseQueryValues(query);
		values.Remove("globalPage");
		values.Remove("globalPageRoute");
		return ComposePathAndQuery(path, values);
	}

	public static bool TryGetGlobalPageState(string? browserRoute, out string pageId, out string pageRoute)
	{
		pageId = string.Empty;
		pageRoute = string.Empty;

		var normalized = string.IsNullOrWhiteSpace(browserRoute) ? "/" : browserRoute;
		var queryStart = normalized.IndexOf('?');
		if (queryStart < 0)
		{
			return false;
		}

		var values = ParseQueryValues(normalized[(queryStart + 1)..]);
		// Both values must be present and non-blank; a URL carrying only one of them counts as
		// having no global page state.
		if (!values.TryGetValue("globalPage", out var parsedPageId)
			|| string.IsNullOrWhiteSpace(parsedPageId)
			|| !values.TryGetValue("globalPageRoute", out var parsedPageRoute)
			|| string.IsNullOrWhiteSpace(parsedPageRoute))
		{
			return false;
		}

		pageId = parsedPageId;
		pageRoute = parsedPageRoute;
		return true;
	}

	private static string ComposePathAndQuery(string path, IReadOnlyDictionary<string, string> values)
	{
		var normalizedPath = string.IsNullOrWhiteSpace(path) ? "/" : path;
		// Pairs with a blank key or value are dropped, so a bare flag such as "?debug", parsed to
		// an empty value, disappears on rebuild; with no pairs left the path is returned without a
		// question mark.
		var query = string.Join(
			"&",
			values
				.Where(pair => !string.IsNullOrWhiteSpace(pair.Key) && !string.IsNullOrWhiteSpace(pair.Value))
				.Select(pair => Uri.EscapeDataString(pair.Key) + "=" + Uri.EscapeDataString(pair.Value)));

		return string.IsNullOrEmpty(query) ? normalizedPath : normalizedPath + "?" + query;
	}

	private static Dictionary<string, string> ParseQueryValues(string queryString)
	{
		var values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		if (string.IsNullOrWhiteSpace(queryString))
		{
			return values;
		}

		foreach (var segment in queryString.Split('&', StringSplitOptions.RemoveEmptyEntries))
		{
			// Splitting on the first '=' only keeps any '=' inside the value; a later duplicate
			// key overwrites an earlier one.
			var parts = segment.Split('=', 2, StringSplitOptions.None);
			var key = Uri.UnescapeDataString(parts[0]);
			var value = parts.Length > 1 ? Uri.UnescapeDataString(parts[1]) : string.Empty;
			if (!string.IsNullOrWhiteSpace(key))
			{
				values[key] = value;
			}
		}

		return values;
	}
}
