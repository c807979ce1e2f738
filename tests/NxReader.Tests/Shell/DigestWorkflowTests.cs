/*
 * Unit-tests ReaderDigestWorkflow with the stubs' DigestProvider and an in-memory configuration in
 * which Ai:digest:ApiKey may be null. One provider instance is shared by every workflow a test
 * builds, so a digest made with a key can later be served to a workflow without one.
 */
using Microsoft.Extensions.Configuration;
using NextUI.Core.Services;
using NxReader.Blazor.Services;
using NxReader.Core.Models;
using Stubs.Plugins;

namespace NxReader.Tests.Shell;

public class DigestWorkflowTests
{
    private const string Html = "<h1>One</h1><p>First sentence here. Second one follows!</p><p>Third. Fourth.</p>";
    private readonly DigestProvider _provider = new();

    private ReaderDigestWorkflow Workflow(string? apiKey) => new(_provider, new ConfigurationAiWorkflowProfileResolver(
        new ConfigurationBuilder().AddInMemoryCollection(new Dictionary<string, string?> { ["Ai:digest:ApiKey"] = apiKey }).Build()));

    private static ReaderDigestWorkflowRequest Request(string? html) => new("b1", 2, new ReaderDigestContent(html, "en"), "no key");

    [Fact]
    public async Task Generates_a_digest_of_the_chapter_text_then_serves_it_from_the_cache()
    {
        var generated = await Workflow("key").GenerateAsync(Request(Html));
        // The expected digest joins the heading and the first three sentences across paragraphs:
        // "One", the first paragraph's two sentences, then "Third.".
        Assert.Equal(new ReaderDigestWorkflowResult(new ReaderDigest("b1", 2, "One First sentence here. Second one follows! Third."), null), generated);

        // Neither a key nor HTML is given, yet the same digest object comes back, so the cached
        // digest is returned before content or key are checked.
        var cached = await Workflow(apiKey: null).GenerateAsync(Request(null));
        Assert.Same(generated.Digest, cached.Digest);
    }

    [Fact]
    public async Task Reports_missing_content_and_a_missing_api_key()
    {
        // Whitespace-only HTML gives the fixed "No chapter content" error. A missing key returns
        // the request's own message, here "no key".
        Assert.Equal(new ReaderDigestWorkflowResult(null, "No chapter content"), await Workflow("key").GenerateAsync(Request("  ")));
        Assert.Equal(new ReaderDigestWorkflowResult(null, "no key"), await Workflow(apiKey: null).GenerateAsync(Request(Html)));
    }

    [Fact]
    public async Task The_null_viewport_host_accepts_viewport_changes()
        => await new NullReaderShellViewportHost().OnViewportChangedAsync("ebook", "b1", 3);
}
