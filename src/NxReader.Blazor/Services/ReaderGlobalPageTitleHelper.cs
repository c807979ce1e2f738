/*
 * Picks a page title: the trimmed content title, else the trimmed fallback content id, else
 * fallbackTitle unchanged; blank strings count as missing.
 */
namespace NxReader.Blazor.Services;

public static class ReaderGlobalPageTitleHelper
{
	public static string Build(string fallbackTitle, string? contentTitle, string? fallbackContentId = null)
	{
		if (!string.IsNullOrWhiteSpace(contentTitle))
		{
			return contentTitle.Trim();
		}

		if (!string.IsNullOrWhiteSpace(fallbackContentId))
		{
			return fallbackContentId.Trim();
		}

		return fallbackTitle;
	}
}
