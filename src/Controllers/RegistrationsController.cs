/*
 * Exposes HTTP endpoints under api/customers for registration, password recovery, email
 * confirmation and several partner landing registrations, each of which builds or amends a
 * contract command and hands it to MediatR. Every action stamps the command with the publisher id
 * from IPublisherIdAccessor, so the handler never depends on a value sent by the client for it.
 * Query strings are flattened into a string dictionary so handlers see every incoming parameter.
 * The partner GET endpoints write the response themselves: a status code, a Location header built
 * from an https URL plus query parameters and, in one case, a body. Session ids come from the
 * HttpContext captured when the controller is constructed.
 */
using MediatR;
using Microsoft.AspNetCore.Mvc;
using Newtonsoft.Json.Linq;
using RegisterCustomer = PublisherBackend.TokenRetriever.Contracts.RegisterCustomer;
using PublisherBackend.ConfigHub.Client.PublisherId;
using CreateTaltatoRegistration = PublisherBackend.TokenRetriever.Contracts.CreateTaltatoRegistration;
using ConfirmEmail = PublisherBackend.TokenRetriever.Contracts.ConfirmEmail;
using CreateOkRegistration = PublisherBackend.TokenRetriever.Contracts.CreateOkRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.ConfirmRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
using PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;
using PublisherBackend.CustomerManagement.Contracts;
using ResetPassword = PublisherBackend.TokenRetriever.Contracts.ResetPassword;
using CreateMirerelRegistration = PublisherBackend.TokenRetriever.Contracts.CreateMirerelRegistration;
using Microsoft.AspNetCore.WebUtilities;
using CreateCalreVelRegistration = PublisherBackend.TokenRetriever.Contracts.CreateCalreVelRegistration;
using FluentValidation;
using Core.Extensions;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Primitives;

namespace PublisherBackend.TokenRetriever.App.Controllers;

[ApiController]
[Route("api/customers")]
public sealed class RegistrationsController : ControllerBase
{
    private readonly IMediator _mediator;
    private readonly IPublisherIdAccessor _publisherIdAccessor;
    /// <summary>
    /// Captured once from the accessor and possibly null, which is why Session.Id is read with a
    /// null-conditional and can reach commands as null.
    /// </summary>
    private readonly HttpContext _context;
    
    public RegistrationsController(IMediator mediator, IPublisherIdAccessor publisherIdAccessor, IHttpContextAccessor contextAccessor)
    {
        _mediator = mediator;
        _publisherIdAccessor = publisherIdAccessor;
        _context = contextAccessor.HttpContext;
    }    
    
    [HttpPost("registrations")]
    public async Task<IActionResult> RegisterCustomerAsync(
        [FromBody] JObject jObject,
        CancellationToken ct)
    {

        foreach (var property in jObject.Properties())
        {
            if (property.Value.Type == JTokenType.String)
            {
                property.Value = property.Value.ToString().Trim();
            }
        }

        // StringValues.ToString joins repeated keys with commas, so ?tag=a&tag=b yields the single
        // entry tag = "a,b".
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

        var command = new RegisterCustomer.Command(
            jObject,
            !queryParams.Any() ? null : new UtmOptions(queryParams),
            _publisherIdAccessor.GetCurrent(),
            queryParams,
            _context?.Session.Id
            );

        var result = await _mediator.Send(command, ct);

        return Ok(result);
    }

    [HttpPost("registrations-old")]
    public async Task<IActionResult> CreateAsync(
        [FromBody] CreateRegistrationCommand command,
        CancellationToken ct)
    {
        // The record copy replaces whatever PublisherId the body carried with the server-side
        // value before query parameters are attached.
        command = command with { PublisherId = _publisherIdAccessor.GetCurrent() };
        command.AddUtmOptions(Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString()));

        var result = await _mediator.Send(command, ct);

        return Ok(result);
    }

    [Obsolete("Регистрация теперь идет только POST /registrations")]
    [HttpPatch("registrations/{id}")]
    public async Task<ActionResult> ConfirmAsync(
        [FromRoute] string id,
        [FromBody] ConfirmRegistrationCommand command,
        CancellationToken ct)
    {
        // As in the other actions, the publisher id in the sent copy comes from the accessor
        // rather than the request body.
        var result = await _mediator.Send(command with { PublisherId = _publisherIdAccessor.GetCurrent() }, ct);

        return Ok(result);
    }

    [HttpPost("recover")]
    public async Task<ActionResult> ResetAsync(
        [FromBody] ResetPassword.Command command,
        CancellationToken ct)
    {
        // Both the session id and the publisher id are taken from server context, overriding any
        // values in the body.
        command = command with { SessionId = _context?.Session.Id, PublisherId = _publisherIdAccessor.GetCurrent() };
        var result = await _mediator.Send(command, ct);

        return Ok(result);
    }

    [Obsolete("Сброс пароля осуществляется только через POST /recover")]
    [HttpPatch("recover")]
    public async Task<ActionResult> RestoreAsync(
        [FromBody] RestorePasswordCommand command,
        CancellationToken ct)
    {
        command = command with { PublisherId = _publisherIdAccessor.GetCurrent() };
        await _mediator.Send(command, ct);

        return NoContent();
    }

    [HttpPatch("email/confirm")]
    public async Task<ActionResult> ConfirmEmailAsync(
        [FromBody] ConfirmEmail.Command command,
        CancellationToken ct)
    {
        // Confirmation of the communication channel is forced on for this route regardless of the
        // body.
        command = command with { PublisherId = _publisherIdAccessor.GetCurrent(), ShouldConfirmCommunicationChannel = true};
        await _mediator.Send(command, ct);

        return NoContent();
    }

    /// <summary>
    /// Nothing is written to the response here, so the client receives an empty response with the
    /// default status unless the handler throws.
    /// </summary>
    [HttpGet("registrations-ok")]
    public async Task OkRegistration(
        [FromQuery(Name = "logged_user_id")] string loggedUserId,
        CancellationToken ct)
    {
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

        var command = new CreateOkRegistration.Command(
            _publisherIdAccessor.GetCurrent(),
            loggedUserId,
            queryParams
            );

        await _mediator.Send(command, ct);
    }

    [HttpGet("registrations-taltato")]
    public async Task TaltatoRegistration(
        [FromQuery] string subId,
        CancellationToken ct)
    {
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

        var command = new CreateTaltatoRegistration.Command(
            _publisherIdAccessor.GetCurrent(),
            subId,
            queryParams
            );

        await _mediator.Send(command, ct);
    }

    [HttpGet("land-by-customer-id")]
    public async Task MirerelRegistration(
        [FromQuery] string customerId,
        CancellationToken ct)
    {
        // Only FluentValidation failures are mapped, to 403; any other exception propagates to the
        // pipeline.
        try
        {
            var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

            var command = new CreateMirerelRegistration.Command(
                _publisherIdAccessor.GetCurrent(),
                customerId,
                queryParams
                );

            var result = await _mediator.Send(command, ct);
            var parameters = HttpContext.Request.Query.ToList();
            parameters.Add(new KeyValuePair<string, StringValues>("token", result.Token.ToString()));

            // Scheme is always https; the host is the handler's RedirectHost when non-empty,
            // otherwise the host of the incoming request.
            var absoluteUri = UriHelper.BuildAbsolute("https", string.IsNullOrEmpty(result.RedirectHost) ? HttpContext.Request.Host : new(result.RedirectHost));
            // A temporary redirect, so clients do not cache the issued token.
            HttpContext.Response.StatusCode = StatusCodes.Status302Found;

            // TrimEnd removes the slash BuildAbsolute leaves after the host, so the query string
            // attaches directly to the host.
            HttpContext.Response.Headers.Add("Location", QueryHelpers.AddQueryString(absoluteUri.TrimEnd('/'), parameters));
        }
        catch (ValidationException)
        {
            HttpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
        }
    }

    [HttpGet("registrations-rs")]
    public async Task CalreVelRegistration(
        [FromQuery] string customerId,
        [FromQuery] string hash,
        CancellationToken ct)
    {
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());

        var command = new CreateCalreVelRegistration.Command(
            _publisherIdAccessor.GetCurrent(),
            customerId,
            hash,
            queryParams
            );

        var result = await _mediator.Send(command, ct);
        // The status code comes from the handler result, so this route may answer with a redirect
        // or any other code the handler picks.
        HttpContext.Response.StatusCode = (int)result.Code;
        // Upper-casing both sides drops hash and customerId in any letter case, e.g. HASH or
        // CustomerID, so they are not forwarded into the Location URL.
        var parameters = HttpContext.Request.Query.Where(x => x.Key.ToUpper() != "hash".ToUpper() && x.Key.ToUpper() != "customerId".ToUpper()).ToList();

        if (result.QueryParams.NotEmpty())
        {
            // Handler-supplied pairs are appended after the filtered originals; a key already
            // present is added again rather than replaced, so both values appear in the URL.
            foreach (var item in result.QueryParams)
            {
                parameters.Add(new KeyValuePair<string, StringValues>(item.Key, item.Value));
            }
        }

        // Unlike the landing route above, the redirect always targets the request's own host.
        var absoluteUri = UriHelper.BuildAbsolute("https", HttpContext.Request.Host);
        HttpContext.Response.Headers.Add("Location", QueryHelpers.AddQueryString(absoluteUri.TrimEnd('/'), parameters));

        // The body is written last because status code and headers can no longer be changed once
        // the response body has started.
        if (result.Stream != null)
            await HttpContext.Response.Body.WriteAsync(result.Stream.Value, ct);
    }
}
