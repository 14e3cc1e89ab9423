using MediatR;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RemovePendingCustomer;

/// <summary>
/// Asks for one pending registration to be removed, identified by id within a publisher.
/// </summary>
public sealed record RemovePendingCustomerCommand(Guid Id, Guid PublisherId) : IRequest;
