/*
 * Query for a customer's token; TokenInfo.Empty means none exists.
 */
namespace PublisherBackend.TokenRetriever.Contracts.GetCustomerToken;

public sealed record Query(string CustomerId, Guid PublisherId) : IRequest<TokenInfo>;
