/*
 * Looks the key up in the registration cache and passes the stored CreateRegistrationCommand, with
 * the request's publisher id, to ConfirmRegistrationCommandHandler through MediatR. That step
 * returns a token, but the token is not passed back, so callers get Unit.
 */
using Core.Exceptions;
using MediatR;
using PublisherBackend.TokenRetriever.App.Application.Commands.ConfirmRegistration;
using PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.ConfirmEmail;

/// <summary>
/// Registers the pending registration kept in the cache under the confirmation key.
/// </summary>
internal sealed class CommandHandler : IRequestHandler<Contracts.ConfirmEmail.Command>
{
    private readonly IRegistrationCacheService _registrationCache;
    private readonly IMediator _mediator;

    public CommandHandler(IRegistrationCacheService registrationCache, IMediator mediator)
    {
        _registrationCache = registrationCache;
        _mediator = mediator;
    }

    public async Task<Unit> Handle(Contracts.ConfirmEmail.Command request, CancellationToken ct)
    {
        // A key with no cached entry stops here with NotFoundException, before any customer is
        // created.
        var registration = await _registrationCache.GetAsync(request.Key) ?? throw new NotFoundException();

        await _mediator.Send(new ConfirmRegistrationCommand(registration, request.PublisherId), ct);

        return Unit.Value;
    }
}
