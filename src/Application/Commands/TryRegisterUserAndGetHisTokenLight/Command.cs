using MediatR;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.TryRegisterUserAndGetHisTokenLight;

/// <summary>
/// Registers a partner's customer by id alone, when the publisher does not know it yet, and gives
/// the customer's token.
/// </summary>
public sealed record Command(
    Guid PublisherId,
    string CustomerId,
    Dictionary<string, string> QueryParamsDictionary
) : IRequest<TokenInfo>;
