/*
 * Gets or creates a customer token for a publisher through the cached token retriever. It then
 * checks the publisher's configured event list, and if that list names the customer-token event or
 * operation, it posts a JSON description of the request to the event platform. The event and the
 * operation message share one JObject definition. A UserNotAuthorizedException sets the current
 * HTTP response to 401 and the handler returns the token it had, which is null if the retriever
 * threw. A failed operation post raises OperationNotExecutedException, which is not caught here,
 * so the caller gets an error even though the token was already obtained.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenManagement.Retrievement;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateToken;
using Core.Extensions;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateToken;

public sealed class CommandHandler : IRequestHandler<Command, TokenInfo>
{
    private readonly ICachedTokenRetriever _tokenRetriever;
    /// <summary>
    /// Captured once from the accessor at construction and used only to set the 401 status in the
    /// catch block.
    /// </summary>
    private readonly HttpContext _context;
    private readonly IConfigHubClient _configHub;
    /// <summary>
    /// These names are looked up in the publisher's configured event list, and each one also
    /// becomes the Type of the message posted for it.
    /// </summary>
    private const string EventName = "GalnoTo.Event.CustomerToken";
    private const string OperationName = "GalnoTo.Operation.CustomerToken";
    private readonly IHttpClientFactory _httpClientFactory;

    public CommandHandler(ICachedTokenRetriever tokenRetriever, IHttpContextAccessor httpContextAccessor,
        IConfigHubClient configHub, IHttpClientFactory httpClientFactory)
    {
        _tokenRetriever = tokenRetriever;
        _context = httpContextAccessor.HttpContext;
        _configHub = configHub;
        _httpClientFactory = httpClientFactory;
    }

    public async Task<TokenInfo> Handle(Command request, CancellationToken ct)
    {
        TokenInfo token = null;
        try
        {
            // PublisherId is forced non-null here and below, so a request without it makes .Value
            // throw InvalidOperationException, which the catch does not handle.
            // UnauthorizedCustomerId is always null.
            token = await _tokenRetriever.TryGetOrCreateToken(new TokenRetrievementRequest
                {
                    UserId = request.UsernamePassword?.Username,
                    UserPassword = request.UsernamePassword?.Password,
                    CustomerId = request.CustomerId,
                    UnauthorizedCustomerId = null,
                    PayrollDestination = request.PayrollDestination,
                    ConsumerId = request.ConsumerId,
                    UtmOptions = request.UtmOptions,
                    ExternalPlatform = request.ExternalPlatform,
                    ExternalId = request.ExternalId,
                    QueryParameters = request.QueryParameters,
                    FirstName = request.FirstName,
                    LastName = request.LastName,
                    PhoneHash = request.PhoneHash,
                    PublisherId = request.PublisherId!.Value,
                    RedirectId = request.RedirectId,
                    RequestBody = request.RequestBody,
                },
                request.PublisherId!.Value, ct);

            // Event settings are read only after a token is obtained, so an exception from the
            // retriever skips all posting.
            var events = await _configHub.GetPublisherEvents(request.PublisherId!.Value);
            
            // Posting happens only if the list is non-empty and holds at least one of the two
            // names. For example, a list with only the operation name builds the definition and
            // posts just the operation.
            if (!events.Events.Empty()
                && (events.Events.Contains(EventName) 
                   || events.Events.Contains(OperationName)
                   ))
            {
                var definition = new JObject();
                definition.Add("customerId", request.CustomerId);
                definition.Add("publisherId", request.PublisherId);
                definition.Add("payrollDestination", request.PayrollDestination);
                definition.Add("consumerId", request.ConsumerId);
                definition.Add("firstName", request.FirstName);
                definition.Add("lastName", request.LastName);
                definition.Add("externalId", request.ExternalId);
                definition.Add("externalPlatform", request.ExternalPlatform);
                definition.Add("redirectId", request.RedirectId);
                // Nested values are converted to JSON only when present. Null ones are added as
                // JSON null, so every key appears in the definition.
                definition.Add("communicationChannels", request.CommunicationChannels == null ? null : JArray.FromObject(request.CommunicationChannels));
                definition.Add("phoneHash", request.PhoneHash == null ? null : JObject.FromObject(request.PhoneHash));
                definition.Add("queryParameters", request.QueryParameters == null ? null : JObject.FromObject(request.QueryParameters));
                definition.Add("utmOptions", request.UtmOptions == null ? null : JObject.FromObject(request.UtmOptions));

                var platformClient = await _httpClientFactory.CreateEventHttpClient(_configHub, request.PublisherId!.Value);

                if (events.Events.Contains(EventName))
                {
                    var eventMessage = new Event
                    {
                        Id = Guid.NewGuid().ToString(),
                        CustomerId = request.CustomerId,
                        PublisherId = request.PublisherId,
                        Type = EventName,
                        Definition = definition
                    };
                    var eventRequestBody = new StringContent(JsonConvert.SerializeObject(eventMessage), System.Text.Encoding.UTF8, "application/json");
                    // Sent before the operation, so the event is posted even if the later
                    // operation post fails.
                    await platformClient.PostAsync("/v4/events", eventRequestBody);
                }
                
                if (events.Events.Contains(OperationName))
                {
                    var operation = new Operation
                    {
                        Id = Guid.NewGuid().ToString(),
                        Type = OperationName,
                        PublisherId = request.PublisherId,
                        CustomerId = request.CustomerId,
                        Definition = definition
                    };
                    
                    var operationRequestBody = new StringContent(JsonConvert.SerializeObject(operation), System.Text.Encoding.UTF8, "application/json");
                    var response = await platformClient.PostAsync("/v4/operations", operationRequestBody);
                    
                    if (!response.IsSuccessStatusCode)
                    {
                        // The message embeds the serialized operation body and the returned status
                        // code, and the exception propagates to the caller.
                        throw new OperationNotExecutedException($"Operation '{OperationName}' for publisher {request.PublisherId} body {await operationRequestBody.ReadAsStringAsync()} executed with status code {response.StatusCode}");
                    }
                }
            }
        }
        catch (UserNotAuthorizedException)
        {
            // Turns an authorization failure into a 401 response while still returning normally.
            // The token is null if the retriever threw, or already set if a later step threw.
            _context.Response.StatusCode = StatusCodes.Status401Unauthorized;
        }

        return token;
    }
}
