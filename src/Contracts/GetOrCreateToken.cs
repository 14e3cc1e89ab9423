/*
 * Request for a customer token with fewer members than CreateToken, plus an environment name.
 */
using Core.Authentication;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.TokenRetriever.Contracts.GetOrCreateToken;

public sealed record Command : IRequest<TokenInfo>
{
    public UsernamePassword? UsernamePassword { get; init; }

    public string? CustomerId { get; init; }

    public UtmOptions? UtmOptions { get; init; }

    public string? ExternalPlatform { get; init; }

    public string? ExternalId { get; init; }

    public string? ConsumerId { get; init; }

    public Dictionary<string, string>? QueryParameters { get; init; }

    public string? EnvironmentName { get; init; }

    /// <summary>
    /// Unlike in CreateToken, this is not nullable, so an unset value is Guid.Empty.
    /// </summary>
    public Guid PublisherId { get; init; }
}
