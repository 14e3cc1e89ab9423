/*
 * Request to delete the tokens of one customer of a publisher.
 */
namespace PublisherBackend.TokenRetriever.Contracts.DeleteCustomerTokens;

public sealed record Command(string CustomerId, Guid PublisherId) : IRequest;
