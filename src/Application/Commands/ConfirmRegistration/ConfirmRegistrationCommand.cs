/*
 * Carries a registration command with a publisher id through MediatR; its handler answers with
 * TokenInfo.
 */
using MediatR;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.ConfirmRegistration;

public sealed record ConfirmRegistrationCommand(
	CreateRegistrationCommand Command,
	Guid PublisherId
) : IRequest<TokenInfo>;
