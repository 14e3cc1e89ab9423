/*
 * Registers a customer from a raw JSON body, with UTM options, query parameters and an optional
 * session id.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.TokenRetriever.Contracts.RegisterCustomer;

public sealed record Command(JObject JObject, UtmOptions? UtmOptions, Guid PublisherId, Dictionary<string, string> QueryParameters, string? SessionId) : IRequest<TokenInfo>;
