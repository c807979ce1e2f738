/*
 * Checks two small core models. PaginationSignature's hash must be a 64-digit lowercase hex string
 * that ignores the thread culture yet changes when a layout or content field changes.
 * ReaderModeState unpacks an int whose low bits hold the reading mode and whose bit 4 (value 16)
 * flags assisted reading.
 */
using NxReader.Core.Models;
using NxReader.Core.Services;

namespace NxReader.Tests.Core;

public class PaginationSignatureTests
{
    private static PaginationSignature Signature(double lineHeight = 1.5, string contentVersion = "v1") => new()
    {
        ReaderMode = "content-view", IframeWidth = 800, IframeHeight = 600, FontSize = 16, FontFamily = "serif",
        LineHeight = lineHeight, Columns = 0, ColumnGap = 48, MinColumnWidth = 18, ScrollMode = "h-paged",
        ContentCssHash = PaginationSignature.HashContent(null), ContentVersion = contentVersion,
    };

    [Fact]
    public void Hash_is_stable_and_culture_free()
    {
        var hash = Signature().ComputeHash();
        var culture = Thread.CurrentThread.CurrentCulture;
        try
        {
            // German culture writes 1.5 as 1,5, so an equal hash and a literal 1.5 in the JSON
            // show that formatting does not follow the culture. The finally restores the thread's
            // culture for later tests.
            Thread.CurrentThread.CurrentCulture = new System.Globalization.CultureInfo("de-DE");
            Assert.Equal(hash, Signature().ComputeHash());
            Assert.Contains("\"LineHeight\":1.5", Signature().ToStableJson());
        }
        finally
        {
            Thread.CurrentThread.CurrentCulture = culture;
        }

        Assert.Matches("^[0-9a-f]{64}$", hash);
        Assert.Equal(PaginationSignature.HashContent(""), PaginationSignature.HashContent(null));
    }

    [Fact]
    public void Hash_changes_with_layout_and_content()
    {
        var hash = Signature().ComputeHash();
        Assert.NotEqual(hash, Signature(lineHeight: 2).ComputeHash());
        Assert.NotEqual(hash, Signature(contentVersion: "v2").ComputeHash());
    }
}

public class ReaderModeStateTests
{
    [Theory]
    [InlineData(0, 0, false)]
    [InlineData(2, 2, false)]
    [InlineData(3, 3, false)]
    [InlineData(16, 0, true)]
    [InlineData(16 | 3, 3, true)]
    public void Packs_the_mode_low_and_assisted_reading_in_bit_4(int packed, int mode, bool assisted)
    {
        Assert.Equal(mode, ReaderModeState.GetReadingMode(packed));
        Assert.Equal(assisted, ReaderModeState.IsAssistedReadingEnabled(packed));
    }
}
