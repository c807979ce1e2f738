/*
 * Returns a chapter digest, reusing a stored one from the digest provider before generating a new
 * one. Generation turns the chapter HTML into plain text, picks a target language, and resolves
 * the "digest" AI profile to get the key, endpoint and model. It then passes all of these to the
 * provider. Each outcome, including a thrown exception, comes back as a result holding either a
 * digest or an error message.
 */
using NextUI.Blazor.Services;
using NextUI.Core.Services;
using NxReader.Core.Contracts;
using NxReader.Core.Models;
using System.Text.RegularExpressions;

namespace NxReader.Blazor.Services;

public sealed class ReaderDigestWorkflow : IReaderDigestWorkflow
{
    private readonly IReaderDigestProvider _readerDigestProvider;
    private readonly IAiWorkflowProfileResolver _aiWorkflowProfileResolver;

    public ReaderDigestWorkflow(
        IReaderDigestProvider readerDigestProvider,
        IAiWorkflowProfileResolver aiWorkflowProfileResolver)
    {
        _readerDigestProvider = readerDigestProvider;
        _aiWorkflowProfileResolver = aiWorkflowProfileResolver;
    }

    public async Task<ReaderDigestWorkflowResult> GenerateAsync(ReaderDigestWorkflowRequest request, CancellationToken ct = default)
    {
        try
        {
            // The cache is checked before the content, so a stored digest is returned even when no
            // chapter content is supplied.
            var cached = await _readerDigestProvider.GetAsync(request.ReaderBookId, request.ChapterIndex, ct);
            if (cached is not null)
                return new ReaderDigestWorkflowResult(cached, null);

            var html = request.Content?.HtmlContent;
            if (string.IsNullOrWhiteSpace(html))
                return new ReaderDigestWorkflowResult(null, "No chapter content");

            // Tags become spaces so that adjacent words stay apart. For example,
            // "<p>Hi</p><p>there .</p>" becomes "Hi there." after the next two steps.
            var plainText = Regex.Replace(html, "<[^>]+>", " ");
            plainText = Regex.Replace(plainText, @"\s+", " ").Trim();
            plainText = Regex.Replace(plainText, @"\s+([,.;:!?])", "$1");

            var sourceLanguage = request.Content?.SourceLanguage ?? "en";
            // A source code such as "zh-CN" targets English; every other source, including the
            // "en" default, targets Chinese.
            var targetLanguage = sourceLanguage.StartsWith("zh", StringComparison.OrdinalIgnoreCase)
                ? "en"
                : "zh";

            var resolved = _aiWorkflowProfileResolver.Resolve("digest");
            var apiKey = resolved.ApiKey ?? "";
            // Without a key the provider is never called, and the caller-supplied message is
            // returned instead.
            if (string.IsNullOrWhiteSpace(apiKey))
                return new ReaderDigestWorkflowResult(null, request.NoApiKeyError);

            var generated = await _readerDigestProvider.GenerateAsync(new ReaderDigestGenerateRequest(
                request.ReaderBookId,
                request.ChapterIndex,
                plainText,
                sourceLanguage,
                targetLanguage,
                apiKey,
                resolved.Endpoint,
                resolved.ModelId), ct);
            return new ReaderDigestWorkflowResult(generated, null);
        }
        catch (Exception ex)
        {
            // Cancellation is also caught here and returned as message text.
            return new ReaderDigestWorkflowResult(null, ex.Message);
        }
    }
}
