/*
 * Request for a token for one customer of one publisher.
 */
namespace PublisherBackend.TokenRetriever.Contracts.CreateCustomerToken;

public sealed record Command(string CustomerId, Guid PublisherId) : IRequest<TokenInfo>;
