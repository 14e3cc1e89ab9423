/*
 * Ok registration request by logged user id; returns no value.
 */
namespace PublisherBackend.TokenRetriever.Contracts.CreateOkRegistration;

public sealed record Command(Guid PublisherId, string LoggedUserId, Dictionary<string, string> QueryParamsDictionary) : IRequest;
