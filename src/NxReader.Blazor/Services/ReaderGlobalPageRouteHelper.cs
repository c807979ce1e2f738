/*
 * Changes the title and initial route of an already registered global page and pushes the new
 * title to any open page entry. It first re-registers a copied definition through
 * IGlobalPageService; if reading the definition back does not show the new values, it writes the
 * copy into the service's private _definitions dictionary by reflection. The open-page list
 * (_pages) and the Changed callback are also reached by reflection, by field name on the service's
 * runtime type or its base types.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using NextUI.Blazor.Services;

namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageRouteHelper
{
	public static bool UpdateGlobalPageRoute(IGlobalPageService globalPages, string pageId, string route)
	{
		var existing = globalPages.GetDefinition(pageId);
		if (existing is null)
		{
			return false;
		}

		// Passes the current title through, so only the route can change.
		return UpdateGlobalPageDefinition(globalPages, pageId, existing.Title, route);
	}

	public static bool UpdateGlobalPageDefinition(
		IGlobalPageService globalPages,
		string pageId,
		string title,
		string route)
	{
		var existing = globalPages.GetDefinition(pageId);
		if (existing is null)
		{
			return false;
		}

		var routeChanged = !string.Equals(existing.InitialRoute, route, StringComparison.Ordinal);
		var titleChanged = !string.Equals(existing.Title, title, StringComparison.Ordinal);
		// Returns false, with no registration and no change notification, when both values already
		// match ordinally.
		if (!routeChanged && !titleChanged)
		{
			return false;
		}

		var updated = CreateUpdatedDefinition(existing, title, route);
		globalPages.RegisterDefinition(updated);
		// The read-back checks whether RegisterDefinition replaced the stored definition for this
		// id.
		if (DefinitionMatches(globalPages.GetDefinition(pageId), title, route))
		{
			TryUpdateOpenPageInfo(globalPages, pageId, title, existing.IconName);
			return true;
		}

		var hardOverride = CreateUpdatedDefinition(existing, title, route);
		// When the direct write cannot be made, the result is false even though RegisterDefinition
		// was already called.
		if (!TryOverwriteRegisteredDefinition(globalPages, hardOverride))
		{
			return false;
		}

		TryUpdateOpenPageInfo(globalPages, pageId, title, existing.IconName);
		return true;
	}

	private static bool DefinitionMatches(GlobalPageDefinition? definition, string title, string route)
	{
		return definition is not null
			&& string.Equals(definition.Title, title, StringComparison.Ordinal)
			&& string.Equals(definition.InitialRoute, route, StringComparison.Ordinal);
	}

	/// <summary>
	/// Copies every listed property except title and route from the existing definition, so icon,
	/// buttons, sidebar, assemblies and background seed survive an update.
	/// </summary>
	private static GlobalPageDefinition CreateUpdatedDefinition(GlobalPageDefinition existing, string title, string route)
	{
		return new GlobalPageDefinition
		{
			PageId = existing.PageId,
			Title = title,
			IconName = existing.IconName,
			ShowHomeButton = existing.ShowHomeButton,
			ShowCloseButton = existing.ShowCloseButton,
			InitialRoute = route,
			Navigation = existing.Navigation,
			RouteAppAssembly = existing.RouteAppAssembly,
			RouteAdditionalAssemblies = existing.RouteAdditionalAssemblies,
			BackgroundSeedHex = existing.BackgroundSeedHex
		};
	}

	private static bool TryOverwriteRegisteredDefinition(
		IGlobalPageService globalPages,
		GlobalPageDefinition updated)
	{
		var serviceType = globalPages.GetType();
		var definitionsField = FindInstanceField(serviceType, "_definitions");
		if (definitionsField?.GetValue(globalPages) is not IDictionary<string, GlobalPageDefinition> definitions)
		{
			return false;
		}

		definitions[updated.PageId] = updated;
		TryRaiseChanged(globalPages);
		return true;
	}

	private static void TryUpdateOpenPageInfo(IGlobalPageService globalPages, string pageId, string title, string iconName)
	{
		var serviceType = globalPages.GetType();
		var pagesField = FindInstanceField(serviceType, "_pages");
		if (pagesField?.GetValue(globalPages) is not IList<GlobalPageInfo> pages)
		{
			return;
		}

		for (var i = 0; i < pages.Count; i++)
		{
			if (!string.Equals(pages[i].Id, pageId, StringComparison.Ordinal))
			{
				continue;
			}

			// Only the first entry with the id is touched, and only when its title or icon
			// differs, which avoids raising Changed for no change.
			if (string.Equals(pages[i].Title, title, StringComparison.Ordinal)
				&& string.Equals(pages[i].IconName, iconName, StringComparison.Ordinal))
			{
				return;
			}

			pages[i] = new GlobalPageInfo(pageId, title, iconName);
			TryRaiseChanged(globalPages);
			return;
		}
	}

	private static void TryRaiseChanged(IGlobalPageService globalPages)
	{
		var serviceType = globalPages.GetType();
		var changedField = FindInstanceField(serviceType, "Changed");
		// Works only when Changed is stored in a field of delegate type Action; any other shape
		// means no notification is sent.
		if (changedField?.GetValue(globalPages) is Action callback)
		{
			callback();
		}
	}

	private static FieldInfo? FindInstanceField(Type type, string name)
	{
		while (type is not null)
		{
			var field = type.GetField(name, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
			if (field is not null)
			{
				return field;
			}

			// BaseType becomes null past object, which ends the search.
			type = type.BaseType!;
		}

		return null;
	}
}
