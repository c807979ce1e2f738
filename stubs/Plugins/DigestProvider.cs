// Stand-in for the AI service that writes chapter digests: it keeps digests in memory and "generates" one from
// the chapter's first sentences.
using System.Collections.Concurrent;
using System.Text.RegularExpressions;
using NxReader.Core.Contracts;
using NxReader.Core.Models;

namespace Stubs.Plugins;

public sealed partial class DigestProvider : IReaderDigestProvider
{
    private const int SentenceCount = 3;
    private readonly ConcurrentDictionary<(string, int), ReaderDigest> _digests = new();

    public Task<ReaderDigest?> GetAsync(string readerBookId, int chapterIndex, CancellationToken ct)
        => Task.FromResult(_digests.GetValueOrDefault((readerBookId, chapterIndex)));

    public Task<ReaderDigest?> GenerateAsync(ReaderDigestGenerateRequest request, CancellationToken ct)
    {
        var sentences = SentenceEnd().Split(request.PlainText).Where(s => s.Length > 0).Take(SentenceCount);
        var digest = new ReaderDigest(request.ReaderBookId, request.ChapterIndex, string.Join(" ", sentences));
        _digests[(request.ReaderBookId, request.ChapterIndex)] = digest;
        return Task.FromResult<ReaderDigest?>(digest);
    }

    [GeneratedRegex(@"(?<=[.!?。！？])\s+")]
    private static partial Regex SentenceEnd();
}
