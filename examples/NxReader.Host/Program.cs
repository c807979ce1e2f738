/*
 * Configures and runs the sample reader host. It registers the reader's services, builds the app
 * and maps the Razor components in interactive server mode. Stores, content, style and plugin
 * services are mostly singletons shared by every circuit. The JS bridge, sidebar state, theme
 * override, shell coordinators and read-aloud are scoped, so each circuit gets its own.
 */
using NextUI.Blazor.Services;
using NextUI.Core;
using NextUI.Core.Services;
using NxReader.Blazor;
using NxReader.Blazor.Services;
using NxReader.Core;
using NxReader.Core.Contracts;
using NxReader.Core.Contracts.Plugins;
using NxReader.Core.Services;
using NxReader.Host;
using NxReader.Host.Components;
using Stubs.Plugins;

var builder = WebApplication.CreateBuilder(args);
builder.WebHost.UseStaticWebAssets();
var services = builder.Services;

// The data directory is resolved to an absolute path once, at startup. It comes from the
// NxReader:DataDirectory setting, or else from ./data relative to the current directory.
services.AddSingleton(new NxReaderOptions
{
    DataDirectory = Path.GetFullPath(builder.Configuration["NxReader:DataDirectory"] ?? "./data")
});
services.AddSingleton<IBookContentProvider, EpubBookContentProvider>();
services.AddSingleton<IReadingPositionStore, ReadingPositionStore>();
services.AddSingleton<IBookmarkStore, BookmarkStore>();
services.AddSingleton<IReadProgressService, ReadProgressService>();
services.AddSingleton<IReadingStyleService, ReadingStyleService>();
services.AddSingleton<IFontService, FontService>();

services.AddScoped<IReaderJsBridge, ReaderJsBridge>();
services.AddScoped<ReaderSidebarState>();
// The concrete type is registered first and the interface resolves to that same instance.
// Components that ask for either type within a circuit therefore share one state object; the same
// holds for the theme override, global pages and theme state below.
services.AddScoped<IReaderSidebarState>(sp => sp.GetRequiredService<ReaderSidebarState>());
services.AddScoped<ReaderThemeOverride>();
services.AddScoped<IReaderThemeOverride>(sp => sp.GetRequiredService<ReaderThemeOverride>());
services.AddScoped<ReaderGlobalPageContextStore>();
services.AddScoped<ReaderShellCloseCoordinator>();
services.AddScoped<ReaderShellRouteCoordinator>();
services.AddScoped<ReaderShellGlobalPageTransitionRegistrar>();
// Binds the shell's navigation to this host's /read route format.
services.AddScoped<IReaderShellNavigationHost, HostNavigationHost>();
services.AddScoped<IReaderDigestWorkflow, ReaderDigestWorkflow>();
services.AddSingleton<IReaderShellViewportHost, NullReaderShellViewportHost>();

// NextUI stand-ins.
services.AddScoped<GlobalPageService>();
services.AddScoped<IGlobalPageService>(sp => sp.GetRequiredService<GlobalPageService>());
services.AddScoped<ThemeState>();
services.AddScoped<IThemeState>(sp => sp.GetRequiredService<ThemeState>());
// The localizer is built once, with English reader strings, and shared by all circuits.
services.AddSingleton<INextUILocalizer>(new NextUILocalizer(ReaderStrings.English));
services.AddSingleton<IAiWorkflowProfileResolver, ConfigurationAiWorkflowProfileResolver>();

// Plugin stand-ins.
services.AddScoped<IReaderReadAloudPlugin, ReadAloudPlugin>();
services.AddSingleton<IReaderAnnotationPlugin, AnnotationPlugin>();
services.AddSingleton<IReaderDictionaryPlugin, DictionaryPlugin>();
services.AddSingleton<IReaderWordbookPlugin, WordbookPlugin>();
services.AddSingleton<IReaderWordLearningPlugin, WordLearningPlugin>();
services.AddSingleton<IReaderDigestProvider, DigestProvider>();

services.AddRazorComponents().AddInteractiveServerComponents();

var app = builder.Build();
app.UseAntiforgery();
app.MapStaticAssets();
// Components are mapped after antiforgery and static assets, and then Run blocks until the host
// shuts down.
app.MapRazorComponents<App>().AddInteractiveServerRenderMode();
app.Run();
