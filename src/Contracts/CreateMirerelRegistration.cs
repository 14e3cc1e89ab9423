/*
 * Request for a Mirerel registration, answered with a token and an optional redirect host.
 */
namespace PublisherBackend.TokenRetriever.Contracts.CreateMirerelRegistration;

public sealed record Command(Guid PublisherId, string CustomerId, Dictionary<string, string> QueryParamsDictionary) : IRequest<ResultElement>;

public sealed record ResultElement(Guid Token, string? RedirectHost);
