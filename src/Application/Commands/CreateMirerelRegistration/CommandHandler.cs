/*
 * Registers a customer by its given customer id and returns the resulting token together with the
 * redirect host from the publisher's custom authorization config. The request is refused unless
 * that config enables authorization by customer id.
 */
using FluentValidation;
using MediatR;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.CreateMirerelRegistration;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateMirerelRegistration;

public class CommandHandler : IRequestHandler<Command, ResultElement>
{
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;

    public CommandHandler(IMediator mediator, IConfigHubClient configHub)
    {
        _mediator = mediator;
        _configHub = configHub;
    }

    public async Task<ResultElement> Handle(Command request, CancellationToken ct)
    {
        var authorizationSettings = await _configHub.GetValue<CustomAuthorizationConfig>(
            "customerManagement.authorization.custom", request.PublisherId);

        // A disabled setting and a blank CustomerId both raise the same validation failure, keyed
        // "@" with the message "notSupported".
        if (!authorizationSettings.IsAuthorizeByCustomerId || string.IsNullOrWhiteSpace(request.CustomerId))
        {
            throw new ValidationException(new[]
            {
                new FluentValidation.Results.ValidationFailure(
                    "@",
                    "notSupported"
                )
            });
        }

        var cmd = new TryRegisterUserAndGetHisTokenLight.Command(
            request.PublisherId,
            request.CustomerId,
            request.QueryParamsDictionary
        );

        // Registration and token issue are delegated to TryRegisterUserAndGetHisTokenLight, with
        // the query parameters passed through unchanged.
        var result = await _mediator.Send(cmd, ct);

        return new ResultElement(result.Token, authorizationSettings.RedirectHost);
    }
}
