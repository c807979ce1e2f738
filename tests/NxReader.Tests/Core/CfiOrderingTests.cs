/*
 * Tests CfiFragment.CompareStrings. It orders CFIs by their numeric steps, then by offset, with a
 * prefix before any longer path. It also reads the range form and older JSON block positions. When
 * either string cannot be parsed, it falls back to ordinal text order. Each ordering case is
 * checked in both directions, so the sign must flip.
 */
using NxReader.Core.Models;

namespace NxReader.Tests.Core;

public class CfiOrderingTests
{
    [Theory]
    [InlineData("epubcfi(/6/2!/4/10:0)", "epubcfi(/6/2!/4/9:0)")] // steps compare as numbers, not text
    [InlineData("epubcfi(/6/2!/4/2:15)", "epubcfi(/6/2!/4/2:9)")] // then the offset
    [InlineData("epubcfi(/6/2!/4/2/3:0)", "epubcfi(/6/2!/4/2:40)")] // a longer path follows its prefix
    [InlineData("epubcfi(/6/4!/4/2:0)", "epubcfi(/6/2!/4/90:500)")] // the spine step comes first
    public void Orders_within_and_across_chapters(string later, string earlier)
    {
        Assert.True(CfiFragment.CompareStrings(later, earlier) > 0);
        Assert.True(CfiFragment.CompareStrings(earlier, later) < 0);
    }

    [Fact]
    public void Range_form_compares_by_parent_and_start()
    {
        // The range form compares as its parent path plus its start, /4/34/1:278, so it equals
        // that point and precedes offset 300.
        Assert.Equal(0, CfiFragment.CompareStrings("epubcfi(/6/8!/4/34,/1:278,/1:609)", "epubcfi(/6/8!/4/34/1:278)"));
        Assert.True(CfiFragment.CompareStrings("epubcfi(/6/8!/4/34,/1:278,/1:609)", "epubcfi(/6/8!/4/34/1:300)") < 0);
    }

    [Fact]
    public void Legacy_json_maps_to_the_block_step()
    {
        // The JSON form is read as chapter 0, block 4, offset 7. That becomes step 2*(4+1)=10, the
        // same as At(0, 4, 7), which is epubcfi(/6/2!/4/10:7).
        Assert.Equal(0, CfiFragment.CompareStrings("{\"blockIndex\":4,\"charOffset\":7}", Cfi.At(0, 4, 7)));
        Assert.True(CfiFragment.CompareStrings("{\"blockIndex\":4,\"charOffset\":7}", "{\"blockIndex\":10,\"charOffset\":0}") < 0);
        // The chapter-start fallback (/4/1:0) precedes the first block.
        Assert.True(CfiFragment.CompareStrings("epubcfi(/6/2!/4/1:0)", "{\"blockIndex\":0,\"charOffset\":0}") < 0);
    }

    [Theory]
    [InlineData("inline-3", "inline-10")]
    [InlineData("inline-0", "epubcfi(/6/2!/4/2:0)")]
    [InlineData("{broken", "epubcfi(garbage)")]
    public void Unparsable_strings_fall_back_to_ordinal_order(string a, string b)
        => Assert.Equal(Math.Sign(string.CompareOrdinal(a, b)), Math.Sign(CfiFragment.CompareStrings(a, b)));
}
