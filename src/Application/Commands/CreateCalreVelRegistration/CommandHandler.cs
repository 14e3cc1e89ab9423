/*
 * Trades a customer ID plus a hash for a token. The handler reads the publisher's custom
 * authorization settings from ConfigHub. It answers 403 unless authorization by customer ID is
 * enabled and a hash is supplied. The hash is checked against an MD5 of the customer ID joined to
 * a fixed key, and a mismatch is logged and answered with 400. A match is sent through MediatR to
 * the command that registers or finds the user, and its token comes back with a 302 status as the
 * only query parameter.
 */
using System.Net;
using System.Security.Cryptography;
using System.Text;
using MediatR;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateCalreVelRegistration;
using TokenLightCommand = PublisherBackend.TokenRetriever.App.Application.Commands.TryRegisterUserAndGetHisTokenLight.Command;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateCalreVelRegistration;

internal sealed class CommandHandler : IRequestHandler<Command, ResultElement>
{
    /// <summary>
    /// Appended after a colon to the customer ID before hashing, so a caller must hash the same
    /// text; for customer ID 42 the hashed text is "42:" followed by this constant.
    /// </summary>
    private const string Md5Secret = "<md5-secret>";

    private readonly Microsoft.AspNetCore.Http.HttpContext _httpContext;
    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    private readonly ILogger<CommandHandler> _logger;

    public CommandHandler(IHttpContextAccessor httpContextAccessor,
        IConfigHubClient configHub,
        IMediator mediator, 
        ILogger<CommandHandler> logger)
    {
        _configHub = configHub;
        _mediator = mediator;
        _logger = logger;
        _httpContext = httpContextAccessor.HttpContext!;
    }

    public async Task<ResultElement> Handle(Command request, CancellationToken ct)
    {
        var config = await _configHub.GetValue<CustomAuthorizationConfig>(
            "customerManagement.authorization.custom",
            request.PublisherId);

        // Both checks run before ValidateHashAsync, which calls ToUpperInvariant on Hash and would
        // throw if it were null.
        if (!config.IsAuthorizeByCustomerId || string.IsNullOrWhiteSpace(request.Hash))
        {
            return new ResultElement(HttpStatusCode.Forbidden);
        }
        
        var isValid = await ValidateHashAsync(request, ct);

        if (!isValid)
        {
            _logger.LogWarning("Hash corrupted for customerID '{customerId}' hash '{hash}' for publisher ID '{publisherId}'.",
                request.CustomerId,
                request.Hash,
                request.PublisherId);
            return new ResultElement(HttpStatusCode.BadRequest, null, Encoding.UTF8.GetBytes("Hash corrupted."));
        }

        var getOrRegisterUserCommand = new TokenLightCommand(request.PublisherId, request.CustomerId, request.QueryParamsDictionary);

        var result = await _mediator.Send(getOrRegisterUserCommand, ct);

        var queryParams = new Dictionary<string, string>
        {
            { "token", result.Token.ToString() },
        };

        return new ResultElement(HttpStatusCode.Found, queryParams);
    }

    private static async Task<bool> ValidateHashAsync(Command request, CancellationToken ct)
    {
        using var md5 = MD5.Create();

        var salt = request.CustomerId + ":" + Md5Secret;

        await using var ms = new MemoryStream(Encoding.UTF8.GetBytes(salt));

        var hash = Convert.ToHexString(await md5.ComputeHashAsync(ms, ct));

        // Both sides are upper-cased, so hex in either case matches. FixedTimeEquals takes the
        // same time whatever the content and returns false when byte lengths differ, e.g. a
        // 31-character hash against the 32-character MD5 hex.
        return CryptographicOperations.FixedTimeEquals(
            Encoding.UTF8.GetBytes(request.Hash.ToUpperInvariant()),
            Encoding.UTF8.GetBytes(hash.ToUpperInvariant()));
    }
}
