// Stand-in for a text-to-speech read-aloud plugin: there is no audio device here, so it "speaks" each sentence
// for a time taken from its length and the speed, raising the same events a real voice would.
using NxReader.Core.Contracts.Plugins;

namespace Stubs.Plugins;

public sealed class ReadAloudPlugin : IReaderReadAloudPlugin
{
    private const int MsPerCharacter = 40;
    private CancellationTokenSource? _playback;
    private TaskCompletionSource? _resume;

    public bool IsPlaying => _playback is not null && _resume is null;

    public bool IsPaused => _playback is not null && _resume is not null;

    public event Action<int>? OnHighlightChanged;

    public event Action? OnPlaybackEnded;

    public Task StartAsync(IReadOnlyList<TtsSentence> sentences, string? language, int startIndex, int speed)
    {
        _playback?.Cancel();
        var playback = _playback = new CancellationTokenSource();
        _resume = null;
        _ = PlayAsync(sentences.SkipWhile(s => s.Index < startIndex).ToList(), Math.Max(1, speed), playback);
        return Task.CompletedTask;
    }

    public Task PauseAsync()
    {
        if (IsPlaying)
            _resume = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        return Task.CompletedTask;
    }

    public Task ResumeAsync()
    {
        var resume = _resume;
        _resume = null;
        resume?.TrySetResult();
        return Task.CompletedTask;
    }

    public Task StopAsync()
    {
        _playback?.Cancel();
        _playback = null;
        _resume?.TrySetResult();
        _resume = null;
        return Task.CompletedTask;
    }

    public Task SpeakTextAsync(string text, string? langCode) => Task.Delay(SpeakingTime(text, 1));

    private static int SpeakingTime(string text, int speed) => Math.Max(300, text.Length * MsPerCharacter / speed);

    private async Task PlayAsync(List<TtsSentence> sentences, int speed, CancellationTokenSource playback)
    {
        try
        {
            foreach (var sentence in sentences)
            {
                if (_resume is { } resume)
                    await resume.Task.WaitAsync(playback.Token);
                OnHighlightChanged?.Invoke(sentence.Index);
                await Task.Delay(SpeakingTime(sentence.Text, speed), playback.Token);
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }

        if (_playback == playback)
            _playback = null;
        OnPlaybackEnded?.Invoke();
    }
}
