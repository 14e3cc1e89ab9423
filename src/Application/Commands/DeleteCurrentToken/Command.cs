/*
 * Request to expire one customer token, given as text, for a publisher.
 */
using MediatR;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCurrentToken;

public record Command(string CustomerToken, Guid PublisherId) : IRequest;
