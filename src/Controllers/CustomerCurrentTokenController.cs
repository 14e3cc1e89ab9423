/*
 * Exposes a single HTTP DELETE endpoint that removes the caller's current customer token. The
 * token is read from the request's claims, paired with the current publisher id, and sent to
 * MediatR as a Command, which routes it to its handler. The endpoint answers 204 No Content once
 * that send completes.
 */
using System.Threading;
using System.Threading.Tasks;
using PublisherBackend.ConfigHub.Client.PublisherId;
using MediatR;
using Microsoft.AspNetCore.Mvc;
using PublisherBackend.TokenAuthentication;
using PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCurrentToken;

namespace PublisherBackend.TokenRetriever.App.Controllers;

/// <summary>
/// Контроллер с операциями над текущим токеном пользователя
/// </summary>
[ApiController]
[Route("api/customer/current-token")]
public class CustomerCurrentTokenController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly IPublisherIdAccessor _publisherIdAccessor;

    /// <summary> .ctor </summary>
    public CustomerCurrentTokenController(IMediator mediator, IPublisherIdAccessor publisherIdAccessor)
    {
        _mediator = mediator;
        _publisherIdAccessor = publisherIdAccessor;
    }

    /// <summary>
    /// Удаление текущего токена пользователя
    /// </summary>
    [AuthenticateCustomerToken(false)]
    [HttpDelete]
    public async Task<IActionResult> Delete(CancellationToken ct)
    {
        // Both values are read at request time. An exception from the handler propagates, so 204
        // is returned only after Send finishes without throwing.
        await _mediator.Send(new Command(User.Claims.GetCustomerToken(), _publisherIdAccessor.GetCurrent()), ct);
        return NoContent();
    }
}
