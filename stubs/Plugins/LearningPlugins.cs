// Stand-ins for the host's wordbook and word-learning services: they keep their state in memory.
using NxReader.Core.Contracts.Plugins;

namespace Stubs.Plugins;

public sealed class WordbookPlugin : IReaderWordbookPlugin
{
    private readonly HashSet<string> _words = new(StringComparer.OrdinalIgnoreCase);

    public Task SaveWordAsync(string word, string bookId)
    {
        _words.Add(word);
        return Task.CompletedTask;
    }

    public Task RemoveWordAsync(string word)
    {
        _words.Remove(word);
        return Task.CompletedTask;
    }
}

public sealed record WordLearningResult(string RefId, bool Known, bool? Correct);

public sealed class WordLearningPlugin : IReaderWordLearningPlugin
{
    private readonly HashSet<string> _known = new(StringComparer.OrdinalIgnoreCase);

    public Task<object?> MarkAsync(string refId, string? krankKey, string bookId)
    {
        _known.Add(refId);
        return Task.FromResult<object?>(new WordLearningResult(refId, true, null));
    }

    /// <summary>A quiz answer is right when it names the word itself (the stand-in has no glossary to check against).</summary>
    public Task<object?> AnswerAsync(string refId, string answer, string? krankKey, string bookId)
    {
        var correct = string.Equals(refId, answer.Trim(), StringComparison.OrdinalIgnoreCase);
        if (correct)
            _known.Add(refId);
        return Task.FromResult<object?>(new WordLearningResult(refId, _known.Contains(refId), correct));
    }
}
