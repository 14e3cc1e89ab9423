/*
 * Registers a customer derived from a SubId and answers by writing the HTTP response directly
 * rather than through the returned Unit. If the publisher's custom authorization config disables
 * customer-id authorization, or the SubId is unusable, the response becomes 403. Otherwise it
 * obtains a token and then redirects with 302 to the publisher's default domain, or to the request
 * host when none is set. The redirect carries the original query string without SubId, with the
 * token added.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.AspNetCore.WebUtilities;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Contracts.PublisherDomains;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateTaltatoRegistration;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateTaltatoRegistration;

public class CommandHandler : IRequestHandler<Command, Unit>
{
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;
    private readonly HttpContext _httpContext;

    public CommandHandler(
        IMediator mediator,
        IConfigHubClient configHub,
        IHttpContextAccessor httpContextAccessor)
    {
        _mediator = mediator;
        _configHub = configHub;
        _httpContext = httpContextAccessor.HttpContext;
    }

    public async Task<Unit> Handle(Command request, CancellationToken ct)
    {
        var authorizationSettings = await _configHub.GetValue<CustomAuthorizationConfig>(
            "customerManagement.authorization.custom", request.PublisherId);
        
        if (!authorizationSettings.IsAuthorizeByCustomerId 
            || string.IsNullOrWhiteSpace(request.SubId) 
            || request.SubId.Length < 8)
        {
            _httpContext.Response.StatusCode = StatusCodes.Status403Forbidden;
            return Unit.Value;
        }

        // The customer id is the first eight characters, so SubId "abcd1234extra" gives
        // "abcd1234"; the length check above keeps this slice in range.
        var customerId = request.SubId[..8];

        var cmd = new TryRegisterUserAndGetHisTokenLight.Command(
            request.PublisherId,
            customerId,
            request.QueryParamsDictionary
        );

        var result = await _mediator.Send(cmd, ct);
        
        // Keys are compared upper-cased, so subid, SUBID and SubId are all removed.
        var queryStringParameters = _httpContext.Request.Query
            .Where(x =>
                x.Key.ToUpper() != nameof(request.SubId).ToUpper())
            .ToList();
        
        queryStringParameters.Add(new KeyValuePair<string, Microsoft.Extensions.Primitives.StringValues>(
            "token", result.Token.ToString()));

        var domain = await _mediator.Send(new PublisherBackend.ConfigHub.Contracts.PublisherDomains.GetDefaultDomainByPublisherId.Query(request.PublisherId), ct);
        
        // An empty or null default domain keeps the incoming request's host.
        var originDomain = _httpContext.Request.Host;

        if (!string.IsNullOrEmpty(domain))
        {
            originDomain = new HostString(domain);
        }

        // The trailing slash is trimmed so the query string follows the host directly.
        var absoluteServerUri = UriHelper.BuildAbsolute("https", originDomain).TrimEnd('/');

        _httpContext.Response.StatusCode = StatusCodes.Status302Found;

        _httpContext.Response.Headers.Add(
            "Location",
            QueryHelpers.AddQueryString(
                absoluteServerUri, queryStringParameters
            ));
        
        return Unit.Value;
    }
}
