// Stand-ins for the online language services a host plugs in (word and sentence translation, dictionary):
// no service is reachable here, so "translations" are the source text marked with the target language.
using System.Text.Json;
using NxReader.Core.Contracts.Plugins;

namespace Stubs.Plugins;

public static class StandInTranslator
{
    public const string TargetLanguage = "zh";

    public static string Translate(string text) => $"[{TargetLanguage}] {text}";
}

/// <summary>Word glosses for annotation: the frame sends <c>{"words":[...],"lang":...}</c> and gets word → gloss.</summary>
public sealed class AnnotationPlugin : IReaderAnnotationPlugin
{
    public Task<object?> TranslateWordsAsync(string data, string language)
    {
        var words = new List<string>();
        using (var doc = JsonDocument.Parse(string.IsNullOrWhiteSpace(data) ? "{}" : data))
        {
            if (doc.RootElement.ValueKind == JsonValueKind.Object && doc.RootElement.TryGetProperty("words", out var list))
                words.AddRange(list.EnumerateArray().Select(w => w.GetString() ?? "").Where(w => w.Length > 0));
        }

        return Task.FromResult<object?>(words.Distinct().ToDictionary(w => w, StandInTranslator.Translate));
    }
}

public sealed record DictionaryEntry(string Word, string? Language, IReadOnlyList<string> Definitions);

public sealed class DictionaryPlugin : IReaderDictionaryPlugin
{
    public Task<object?> LookupAsync(ReaderDictionaryLookupRequest request)
        => Task.FromResult<object?>(new DictionaryEntry(
            request.Word, request.WordLanguage ?? request.BookLanguage, [StandInTranslator.Translate(request.Word)]));
}
