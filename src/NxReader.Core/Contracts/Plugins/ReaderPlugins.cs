namespace NxReader.Core.Contracts.Plugins;

public sealed record ReaderEasyReadRequest(string Data);

public sealed record ReaderTranslateWordsRequest(string Data);

public sealed record ReaderDictionaryLookupRequest(string Word, string? WordLanguage, string? BookLanguage);

public sealed record TtsSentence(int Index, string Text);

/// <summary>Translates the frame's easy-read requests; the result goes back to the frame as JSON.</summary>
public interface IReaderEasyReadPlugin
{
    Task<object?> TranslateAsync(ReaderEasyReadRequest request);
}

/// <summary>Glosses for the words of a page, for word annotation.</summary>
public interface IReaderAnnotationPlugin
{
    Task<object?> TranslateWordsAsync(string data, string language);
}

public interface IReaderDictionaryPlugin
{
    Task<object?> LookupAsync(ReaderDictionaryLookupRequest request);
}

public interface IReaderWordbookPlugin
{
    Task SaveWordAsync(string word, string bookId);

    Task RemoveWordAsync(string word);
}

public interface IReaderWordLearningPlugin
{
    Task<object?> MarkAsync(string refId, string? krankKey, string bookId);

    Task<object?> AnswerAsync(string refId, string answer, string? krankKey, string bookId);
}

public interface IReaderReadAloudPlugin
{
    bool IsPlaying { get; }

    bool IsPaused { get; }

    /// <summary>Raised with the index of the sentence being spoken.</summary>
    event Action<int> OnHighlightChanged;

    event Action OnPlaybackEnded;

    Task StartAsync(IReadOnlyList<TtsSentence> sentences, string? language, int startIndex, int speed);

    Task PauseAsync();

    Task ResumeAsync();

    Task StopAsync();

    Task SpeakTextAsync(string text, string? langCode);
}
