/*
 * Taltato registration request by sub id; returns no value.
 */
namespace PublisherBackend.TokenRetriever.Contracts.CreateTaltatoRegistration;

public sealed record Command(Guid PublisherId, string SubId, Dictionary<string, string> QueryParamsDictionary) : IRequest;
