/*
 * Issues customer tokens through ICachedTokenRetriever on two POST routes: one takes the customer
 * id from the route, the other takes it with extra profile fields from a JSON body. Both read
 * optional Basic credentials from the request headers, copy the whole query string into a
 * dictionary and into UtmOptions, and tag the request with the current publisher id and hosting
 * environment name. A UserNotAuthorizedException from the retriever becomes 401 Unauthorized; any
 * other failure propagates. CustomerTokenCreationRequest is the body model for the second route.
 */
using Core.Authentication;
using Microsoft.AspNetCore.Mvc;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.ConfigHub.Client.PublisherId;
using PublisherBackend.Model;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenManagement.Retrievement;

namespace PublisherBackend.TokenRetriever.App.Controllers;

[ApiController]
[Route("api/customers")]
public sealed class TokensController : ControllerBase
{
    private readonly ICachedTokenRetriever _tokenRetriever;
    private readonly IWebHostEnvironment _environment;
    private readonly IPublisherIdAccessor _publisherIdAccessor;

    public TokensController(
        ICachedTokenRetriever tokenRetriever,
        IWebHostEnvironment environment,
        IPublisherIdAccessor publisherIdAccessor)
    {
        _tokenRetriever = tokenRetriever;
        _environment = environment;
        _publisherIdAccessor = publisherIdAccessor;
    }

    [HttpPost("{customerId}/tokens")]
    public async Task<IActionResult> Create(
        [FromRoute] string customerId,
        [FromQuery(Name = "externalPlatform")] string? externalPlatform,
        [FromQuery(Name = "externalId")] string? externalId,
        [FromQuery(Name = "consumerId")] string? consumerId,
        CancellationToken ct = default)
    {
        // When no credentials can be read, UserId and UserPassword stay null and the retriever
        // receives the request without them.
        var credentials = Request.Headers.TryGetBasicUsernamePassword();
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        // Unlike the registration endpoint, UtmOptions is built even when the query string is
        // empty.
        var utmOptions = new UtmOptions(queryParams);
        var publisherId = _publisherIdAccessor.GetCurrent();
        var request = new TokenRetrievementRequest
        {
            UserId = credentials?.Username,
            UserPassword = credentials?.Password,
            CustomerId = customerId,
            UnauthorizedCustomerId = null,
            UtmOptions = utmOptions,
            ExternalPlatform = externalPlatform,
            ExternalId = externalId,
            ConsumerId = consumerId,
            QueryParameters = queryParams,
            Environment = _environment.EnvironmentName,
            PublisherId = publisherId,
            RequestBody = null
        };
        
        try
        {
            // The publisher id is passed both inside the request and as a separate argument to the
            // retriever.
            var tokenInfo = await _tokenRetriever.TryGetOrCreateToken(request, publisherId, ct);

            return Ok(tokenInfo);
        }
        catch (UserNotAuthorizedException)
        {
            return Unauthorized();
        }
    }

    [HttpPost("tokens")]
    public async Task<IActionResult> Create(
        [FromBody] CustomerTokenCreationRequest request,
        [FromQuery(Name = "externalPlatform")] string? externalPlatform,
        [FromQuery(Name = "externalId")] string? externalId,
        CancellationToken ct = default)
    {
        // This route has no consumerId query parameter; ConsumerId is taken from the body instead.
        var credentials = Request.Headers.TryGetBasicUsernamePassword();
        var queryParams = Request.Query.ToDictionary(x => x.Key, x => x.Value.ToString());
        var utmOptions = new UtmOptions(queryParams);
        var publisherId = _publisherIdAccessor.GetCurrent();

        try
        {
            var tokenInfo = await _tokenRetriever.TryGetOrCreateToken(new TokenRetrievementRequest()
            {
                UserId = credentials?.Username,
                UserPassword = credentials?.Password,
                CustomerId = request.CustomerId,
                PayrollDestination = request.PayrollDestination,
                ConsumerId = request.ConsumerId,
                UtmOptions = utmOptions,
                ExternalPlatform = externalPlatform,
                ExternalId = externalId,
                QueryParameters = queryParams,
                FirstName = request.FirstName,
                LastName = request.LastName,
                PhoneHash = request.PhoneHash,
                Environment = _environment.EnvironmentName,
                PublisherId = publisherId,
                RequestBody = Newtonsoft.Json.Linq.JObject.FromObject(request)
            }, publisherId, ct);

            return Ok(tokenInfo);
        }
        catch (UserNotAuthorizedException)
        {
            return Unauthorized();
        }
    }
}

/// <summary>
/// Every property is optional, so an empty body binds to an instance whose fields are all null, and
/// nothing in this controller requires CustomerId.
/// </summary>
public class CustomerTokenCreationRequest
{
    public string? CustomerId { get; set; }
    public string? PayrollDestination { get; set; }
    public string? ConsumerId { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    public PhoneHash? PhoneHash { get; set; }
}
