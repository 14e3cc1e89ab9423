/*
 * Request for a CalreVel registration; the answer is an HTTP status, optionally with query
 * parameters or body bytes.
 */
using System.Net;

namespace PublisherBackend.TokenRetriever.Contracts.CreateCalreVelRegistration;

public sealed record Command(Guid PublisherId, string CustomerId, string Hash, Dictionary<string, string> QueryParamsDictionary) : IRequest<ResultElement>;

public sealed record ResultElement(HttpStatusCode Code, Dictionary<string, string>? QueryParams = null, ReadOnlyMemory<byte>? Stream = null);
