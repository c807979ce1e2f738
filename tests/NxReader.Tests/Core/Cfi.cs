namespace NxReader.Tests.Core;

/// <summary>Builds the CFIs the reader's JavaScript writes.</summary>
internal static class Cfi
{
    /// <summary>
    /// Steps are even, 2*(n+1): At(1, 3) gives epubcfi(/6/4!/4/8:0).
    /// </summary>
    public static string At(int chapter, int block, int offset = 0)
        => $"epubcfi(/6/{2 * (chapter + 1)}!/4/{2 * (block + 1)}:{offset})";
}
