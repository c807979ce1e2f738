/*
 * Builds the definition for a reader global page, with the home button hidden and a ReaderSidebar
 * bound to the given book id as its navigation content.
 */
using System.Reflection;
using Microsoft.AspNetCore.Components;
using NextUI.Blazor.Services;
using NxReader.Blazor.Components;

namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageDefinitionFactory
{
	public static GlobalPageDefinition Create(
		string pageId,
		string title,
		string iconName,
		string initialRoute,
		Assembly routeAppAssembly,
		string readerBookId)
	{
		// The fragment captures readerBookId, so each definition's sidebar keeps the book it was
		// created for.
		RenderFragment sidebarFragment = builder =>
		{
			builder.OpenComponent<ReaderSidebar>(0);
			builder.AddComponentParameter(1, nameof(ReaderSidebar.BookId), readerBookId);
			builder.CloseComponent();
		};

		return new GlobalPageDefinition
		{
			PageId = pageId,
			Title = title,
			IconName = iconName,
			ShowHomeButton = false,
			InitialRoute = initialRoute,
			RouteAppAssembly = routeAppAssembly,
			Navigation = sidebarFragment
		};
	}
}
