/*
 * Passes a get-or-create request to the cached token retriever. Credentials and customer fields
 * are copied from the command, while UnauthorizedCustomerId and RequestBody are left null.
 */
using MediatR;
using PublisherBackend.TokenManagement.Retrievement;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.GetOrCreateToken;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.GetOrCreateToken;

public sealed class CommandHandler : IRequestHandler<Command, TokenInfo>
{
    private readonly ICachedTokenRetriever _tokenRetriever;

    public CommandHandler(ICachedTokenRetriever tokenRetriever)
    {
        _tokenRetriever = tokenRetriever;
    }

    public async Task<TokenInfo> Handle(Command request, CancellationToken ct)
    {
        // Unlike the CreateToken handler, this one sets Environment from the command and fills no
        // name, phone, payroll or redirect fields. It also posts no events and does not catch
        // authorization exceptions.
        return await _tokenRetriever.TryGetOrCreateToken(new TokenRetrievementRequest
            {
                UserId = request.UsernamePassword?.Username,
                UserPassword = request.UsernamePassword?.Password,
                CustomerId = request.CustomerId,
                UnauthorizedCustomerId = null,
                UtmOptions = request.UtmOptions,
                ExternalPlatform = request.ExternalPlatform,
                ExternalId = request.ExternalId,
                ConsumerId = request.ConsumerId,
                QueryParameters = request.QueryParameters,
                Environment = request.EnvironmentName,
                PublisherId = request.PublisherId,
                RequestBody = null
            },
            publisherId: request.PublisherId,
            ct: ct);
    }
}
