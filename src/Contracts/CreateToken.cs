/*
 * Request for a customer token in which every member is optional, PublisherId included. It can
 * name the customer by Basic credentials, customer id, consumer id, external platform and id, or
 * phone hash, and it carries profile, UTM, query and communication channel data beside them.
 */
using Core.Authentication;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.Model;

namespace PublisherBackend.TokenRetriever.Contracts.CreateToken;

public sealed record Command : IRequest<TokenInfo>
{
    public UsernamePassword? UsernamePassword { get; init; }

    public string? CustomerId { get; init; }

    public string? PayrollDestination { get; init; }

    public string? ConsumerId { get; init; }

    public UtmOptions? UtmOptions { get; init; }

    public string? ExternalPlatform { get; init; }

    public string? ExternalId { get; init; }

    public Dictionary<string, string>? QueryParameters { get; init; }

    public string? FirstName { get; init; }

    public string? LastName { get; init; }

    public PhoneHash? PhoneHash { get; init; }

    public Guid? PublisherId { get; init; }

    public string? RedirectId { get; init; }

    public JObject? RequestBody { get; init; }

    public List<CommunicationChannel>? CommunicationChannels { get; init; }
}
