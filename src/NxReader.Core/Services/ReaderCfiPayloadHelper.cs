/*
 * Pulls a CFI string out of the frame's message payload. A bare epubcfi(...) text is returned
 * before any JSON parsing; otherwise it accepts a JSON string, an object with cfi, or an object
 * wrapping that in bookMark. Malformed JSON gives null.
 */
using System.Text.Json;

namespace NxReader.Core.Services;

public static class ReaderCfiPayloadHelper
{
    /// <summary>
    /// The CFI of a frame payload: <c>{"bookMark":{"cfi":...}}</c>, <c>{"cfi":...}</c>, a JSON string or a bare
    /// <c>epubcfi(...)</c>; null for anything else.
    /// </summary>
    public static string? ParseCfiPayload(string? json)
    {
        var text = json?.Trim();
        if (string.IsNullOrEmpty(text))
            return null;
        // The prefix check is ordinal and case-sensitive, and it comes first because a bare CFI is
        // not valid JSON.
        if (text.StartsWith("epubcfi(", StringComparison.Ordinal))
            return text;

        try
        {
            using var doc = JsonDocument.Parse(text);
            var root = doc.RootElement;
            if (root.ValueKind == JsonValueKind.String)
                return root.GetString();
            if (root.ValueKind != JsonValueKind.Object)
                return null;
            // Unwraps one bookMark level; the cfi property is then read from the inner object.
            if (root.TryGetProperty("bookMark", out var bookmark) && bookmark.ValueKind == JsonValueKind.Object)
                root = bookmark;
            return root.TryGetProperty("cfi", out var cfi) && cfi.ValueKind == JsonValueKind.String ? cfi.GetString() : null;
        }
        catch (JsonException)
        {
            // Text that is neither a CFI nor valid JSON gives null.
            return null;
        }
    }
}
