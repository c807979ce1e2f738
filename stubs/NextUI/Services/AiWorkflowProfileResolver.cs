// Stand-in for NextUI (NextUI.Core.Services): the AI profile of a workflow, read from the host's configuration.
using Microsoft.Extensions.Configuration;

namespace NextUI.Core.Services;

public sealed record AiWorkflowProfile(string ApiKey, string? Endpoint, string? ModelId);

public interface IAiWorkflowProfileResolver
{
    AiWorkflowProfile Resolve(string workflow);
}

/// <summary>Reads <c>Ai:{workflow}:ApiKey</c>, <c>Endpoint</c> and <c>ModelId</c>; no key configured gives an empty key.</summary>
public sealed class ConfigurationAiWorkflowProfileResolver(IConfiguration configuration) : IAiWorkflowProfileResolver
{
    public AiWorkflowProfile Resolve(string workflow)
    {
        var section = configuration.GetSection("Ai").GetSection(workflow);
        return new AiWorkflowProfile(section["ApiKey"] ?? "", section["Endpoint"], section["ModelId"]);
    }
}
