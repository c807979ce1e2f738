/*
 * Registers the two template definitions, ids reader and web-reader, with placeholder initial
 * routes, and looks up which assembly a template routes against.
 */
using System.Reflection;
using NextUI.Blazor.Services;

namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageTemplateRegistrar
{
	public static void RegisterReaderTemplate(
		IGlobalPageService globalPages,
		string title,
		Assembly routeAppAssembly)
	{
		globalPages.RegisterDefinition(new GlobalPageDefinition
		{
			PageId = "reader",
			Title = title,
			IconName = "book-open",
			ShowHomeButton = false,
			InitialRoute = "/read/ebook/none/0",
			RouteAppAssembly = routeAppAssembly
		});
	}

	public static void RegisterWebReaderTemplate(
		IGlobalPageService globalPages,
		string title,
		Assembly routeAppAssembly)
	{
		globalPages.RegisterDefinition(new GlobalPageDefinition
		{
			PageId = "web-reader",
			Title = title,
			IconName = "globe",
			ShowHomeButton = false,
			InitialRoute = "/read/web/none",
			RouteAppAssembly = routeAppAssembly
		});
	}

	/// <summary>
	/// Falls back when the template id is not registered or its definition carries no
	/// RouteAppAssembly, so callers get the template's own assembly once one is registered.
	/// </summary>
	public static Assembly? ResolveRouteAppAssembly(
		IGlobalPageService globalPages,
		string templatePageId,
		Assembly fallback)
	{
		return globalPages.GetDefinition(templatePageId)?.RouteAppAssembly ?? fallback;
	}
}
