/*
 * Lands a user who arrives with an encrypted query. It first rejects a blank query and any
 * publisher whose custom authorization config does not authorize by customer id. It then decrypts
 * the query through a mediator query and, under a lock named after the decrypted customer id,
 * ensures that customer's campaigns and registers the user to get a token. The token is appended
 * to the redirect URL chosen for the landing option. Early failures return a result carrying an
 * error code, while exceptions from the config reads and from registration are not caught here.
 */
using Microsoft.AspNetCore.WebUtilities;
using Newtonsoft.Json;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.ConfigHub.Client.Dto;
using PublisherBackend.ConfigHub.Client.Extensions;
using PublisherBackend.TokenRetriever.App.Application.Commands.TryRegisterUserAndGetHisTokenLight;
using PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.TryDecryptJalvevoCiphertext;
using PublisherBackend.TokenRetriever.Contracts;
using Core.Locking;
using Microsoft.Extensions.Primitives;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.Jalvevo.LandJalvevoUser;

/// <summary>
/// Обработчик команды получения и регистрации пользователя от JALVEVO
/// </summary>
internal sealed class CommandHandler : IRequestHandler<Command, Command.ResultElement>
{
    /// <summary>
    /// Formatted with the decrypted customer id, so each customer gets its own lock name, e.g. id
    /// 12345 gives token-retriever.jalvevo.customer_id.12345.
    /// </summary>
    private const string LockKey = "token-retriever.jalvevo.customer_id.{0}";

    public async Task<Command.ResultElement> Handle(Command request, CancellationToken ct)
    {
        if (string.IsNullOrWhiteSpace(request.EncryptedQuery))
            return new Command.ResultElement().SetError(JalvevoErrors.EmptyQueryRequest);
        
        var authorizationConfig = await _configHub.GetValue<CustomAuthorizationConfig>("customerManagement.authorization.custom", request.PublisherId);
        if (!authorizationConfig.IsAuthorizeByCustomerId)
            return new Command.ResultElement().SetError(JalvevoErrors.AuthorizationNotSupported);
            
        var customerInfo = await _mediator.Send(new TryDecryptJalvevoCiphertext.Query(request.PublisherId, request.EncryptedQuery), ct);
        if (!customerInfo.IsSuccess)
            return new Command.ResultElement().SetError(customerInfo.Error);

        // The handle is disposed only when the method returns, so campaign setup, the redirect
        // config read and token registration all run inside its scope.
        using var _ = await _lockManager.TryAcquire(string.Format(LockKey, customerInfo.CustomerId), cancellationToken: ct);

        try
        {
            await _mediator.Send(
                new EnsureJalvevoCampaigns.Command(request.PublisherId, customerInfo.CustomerId, customerInfo.JalvevoAlgorithm, customerInfo.UserCheckMechanics),
                ct);
        }
        catch (Exception)
        {
            // Any exception from campaign setup ends the landing here, before a token is issued.
            return new Command.ResultElement().SetError(JalvevoErrors.CustomerCampaignError);
        }

        var jalvevoApiConfig = await _configHub.GetJalvevoApiConfig(request.PublisherId);
        // Values outside the two enum members fall back to the scans URL, as Scans does.
        string redirectBaseUrl = request.LandTo switch
        {
            Command.LandingOptions.QrScanner => jalvevoApiConfig.RedirectUrlScanner,
            Command.LandingOptions.Scans => jalvevoApiConfig.RedirectUrlScans,
            _ => jalvevoApiConfig.RedirectUrlScans
        };

        // Unlike campaign setup, failures of this registration call propagate to the caller.
        var command =
            new TryRegisterUserAndGetHisTokenLight.Command(request.PublisherId, customerInfo.CustomerId, request.QueryParamsDictionary);
        var tokenValue =
            await _mediator.Send(command, ct);

        
        var uri = new UriBuilder(QueryHelpers.AddQueryString(redirectBaseUrl, new []{new KeyValuePair<string, StringValues>("token", tokenValue.Token.ToString("N")), }))
        {
            Scheme = Uri.UriSchemeHttps,
            Port = -1
        }.Uri;

        return new Command.ResultElement(uri);
    }

    private readonly IConfigHubClient _configHub;
    private readonly IMediator _mediator;
    private readonly ILockManager _lockManager;

    public CommandHandler(IConfigHubClient configHub, IMediator mediator, ILockManager lockManager)
    {
        _configHub = configHub;
        _mediator = mediator;
        _lockManager = lockManager;
    }
}
