/*
 * Puts CFI strings in document order. CompareStrings parses each string into optional spine steps,
 * path steps and a character offset, then compares them numerically, so /4/10 sorts after /4/2
 * where plain string order would not. TryParse handles the epubcfi form and passes legacy JSON to
 * TryParseLegacy; TryParseSteps reads one slash-separated step list with an optional :offset.
 */
using System.Text.Json;

namespace NxReader.Core.Models;

/// <summary>A range of a chapter, from <see cref="StartCfi"/> to <see cref="EndCfi"/>, and how often it was read.</summary>
public sealed record CfiFragment(int ChapterIndex, string StartCfi, string EndCfi, int ReadCount = 0)
{
    /// <summary>
    /// Orders two CFIs in document order (&lt;0, 0, &gt;0). <c>epubcfi(/6/N!/4/B/...:offset)</c> compares the
    /// spine steps first, then the steps after <c>!</c> by number, then the offset; a range CFI compares by
    /// parent and start; the legacy JSON <c>{blockIndex,charOffset}</c> stands for <c>!/4/{2(block+1)}:offset</c>.
    /// Strings that parse as neither fall back to ordinal order.
    /// </summary>
    public static int CompareStrings(string a, string b)
    {
        // If either string fails to parse, the pair falls back to ordinal comparison, so a mix of
        // parsable and unparsable values still orders, though not by document position.
        if (!TryParse(a, out var left) || !TryParse(b, out var right))
            return string.CompareOrdinal(a, b);

        // Spines are compared only when both have one. A legacy value has no spine, so against an
        // epubcfi it compares by path alone.
        if (left.Spine is not null && right.Spine is not null)
        {
            var spine = CompareSteps(left.Spine, right.Spine);
            if (spine != 0)
                return spine;
        }

        var path = CompareSteps(left.Path, right.Path);
        // The offset breaks ties: epubcfi(/6/4!/4/2:5) against epubcfi(/6/4!/4/2:12) ties on spine
        // and path, and 5 < 12 gives a negative result.
        return path != 0 ? path : left.Offset.CompareTo(right.Offset);
    }

    private static int CompareSteps(int[] a, int[] b)
    {
        for (var i = 0; i < Math.Min(a.Length, b.Length); i++)
        {
            if (a[i] != b[i])
                return a[i].CompareTo(b[i]);
        }

        // When one list is a prefix of the other, the shorter sorts first, so [4,2] comes before
        // [4,2,1].
        return a.Length.CompareTo(b.Length);
    }

    private readonly record struct ParsedCfi(int[]? Spine, int[] Path, int Offset);

    private static bool TryParse(string? cfi, out ParsedCfi parsed)
    {
        parsed = default;
        if (string.IsNullOrWhiteSpace(cfi))
            return false;

        var text = cfi.Trim();
        if (text.StartsWith('{'))
            return TryParseLegacy(text, out parsed);
        if (!text.StartsWith("epubcfi(", StringComparison.Ordinal) || !text.EndsWith(')'))
            return false;

        var body = text["epubcfi(".Length..^1];
        // Range form: parent,start,end → parent + start.
        var parts = body.Split(',');
        // For epubcfi(/6/4!/4,/2:1,/2:9) the body becomes /6/4!/4/2:1, the parent plus the start;
        // the end is ignored. Two commas are required, and any other count fails.
        if (parts.Length == 3)
            body = parts[0] + parts[1];
        else if (parts.Length != 1)
            return false;

        var bang = body.IndexOf('!');
        int[]? spine = null;
        if (bang >= 0)
        {
            // An offset written in the spine part is discarded.
            if (!TryParseSteps(body[..bang], out spine, out _))
                return false;
            body = body[(bang + 1)..];
        }

        if (!TryParseSteps(body, out var path, out var offset))
            return false;

        // The path is non-null here because TryParseSteps sets it whenever it succeeds.
        parsed = new ParsedCfi(spine, path!, offset);
        return true;
    }

    private static bool TryParseSteps(string steps, out int[]? values, out int offset)
    {
        values = null;
        offset = 0;
        var colon = steps.IndexOf(':');
        if (colon >= 0)
        {
            // Only the leading digits after the colon count, so :12[x] gives 12. No digits, or a
            // number beyond int range, fails the parse.
            var digits = new string(steps[(colon + 1)..].TakeWhile(char.IsAsciiDigit).ToArray());
            if (!int.TryParse(digits, out offset))
                return false;
            steps = steps[..colon];
        }

        var list = new List<int>();
        // Empty segments from the leading slash are dropped. Each step keeps only its leading
        // digits, so 4[id] reads as 4, and a step that starts with a non-digit fails.
        foreach (var step in steps.Split('/', StringSplitOptions.RemoveEmptyEntries))
        {
            var digits = new string(step.TakeWhile(char.IsAsciiDigit).ToArray());
            if (!int.TryParse(digits, out var value))
                return false;
            list.Add(value);
        }

        values = list.ToArray();
        return true;
    }

    private static bool TryParseLegacy(string json, out ParsedCfi parsed)
    {
        parsed = default;
        try
        {
            using var doc = JsonDocument.Parse(json);
            var root = doc.RootElement;
            if (!root.TryGetProperty("blockIndex", out var block) || !block.TryGetInt32(out var blockIndex)
                || !root.TryGetProperty("charOffset", out var chars) || !chars.TryGetInt32(out var charOffset))
                return false;

            // blockIndex 0 with charOffset 7 becomes path [4,2] with offset 7, the same as an
            // epubcfi ending !/4/2:7 once spines are ignored.
            parsed = new ParsedCfi(null, [4, 2 * (blockIndex + 1)], charOffset);
            return true;
        }
        catch (JsonException)
        {
            return false;
        }
    }
}
