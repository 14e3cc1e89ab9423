/*
 * Forwards a CreateRegistrationCommand through MediatR as a ConfirmRegistrationCommand, wrapping
 * the whole command together with its PublisherId, and returns that command's TokenInfo unchanged.
 */
using MediatR;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;

internal sealed class CreateRegistrationCommandHandler : IRequestHandler<CreateRegistrationCommand, TokenInfo>
{
    private readonly IMediator _mediator;

    public CreateRegistrationCommandHandler(IMediator mediator)
    {
        _mediator = mediator;
    }

    public async Task<TokenInfo> Handle(CreateRegistrationCommand request, CancellationToken ct)
    {
        return await _mediator.Send(new ConfirmRegistration.ConfirmRegistrationCommand(request, request.PublisherId), ct);
    }
}
