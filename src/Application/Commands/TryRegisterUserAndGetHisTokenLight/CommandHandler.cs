/*
 * Makes sure a live CustomerRegistration row exists for the publisher and customer id, then
 * returns the customer's current token, creating one when GetCustomerToken answers
 * TokenInfo.Empty. A new row carries only ids, timestamps and the query parameters as JSON text;
 * its other members keep their defaults.
 */
using Core.Serialization;
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.TryRegisterUserAndGetHisTokenLight;

internal sealed class CommandHandler : IRequestHandler<Command, TokenInfo>
{
    private readonly PublisherBackendDbContext _dbContext;
    private readonly IMediator _mediator;
    private readonly IJsonObjectConverter<IReadOnlyDictionary<string, string>> _queryParametersObjectConverter;

    public CommandHandler(
        PublisherBackendDbContext dbContext,
        IMediator mediator,
        IJsonObjectConverter<IReadOnlyDictionary<string, string>> queryParametersObjectConverter)
    {
        _dbContext = dbContext;
        _mediator = mediator;
        _queryParametersObjectConverter = queryParametersObjectConverter;
    }

    public async Task<TokenInfo> Handle(Command request, CancellationToken ct)
    {
        // Soft-deleted rows do not count, so a customer whose registration was deleted gets a
        // fresh row.
        var isRegistered = await _dbContext.CustomerRegistrations.NotDeleted()
            .AnyAsync(x => x.PublisherId == request.PublisherId && x.CustomerId == request.CustomerId, ct);

        if (!isRegistered)
        {
            await _dbContext.CustomerRegistrations.AddAsync(new CustomerRegistration
            {
                Id = Guid.NewGuid(),
                CustomerId = request.CustomerId,
                PublisherId = request.PublisherId,
                CreatedAt = DateTime.UtcNow,
                UpdatedAt = DateTime.UtcNow,
                QueryParameters = _queryParametersObjectConverter.Serialize(request.QueryParamsDictionary)
            }, ct);
            // The row is saved before the token steps, so it stays even if those steps throw.
            await _dbContext.SaveChangesAsync(ct);
        }

        var token = await _mediator.Send(new Contracts.GetCustomerToken.Query(request.CustomerId, request.PublisherId), ct);

        // Record equality compares both members, so only Guid.Empty with a null ExpiresAt means no
        // token; a Guid.Empty token that has an expiry would be returned as is.
        return token != TokenInfo.Empty
            ? token
            : await _mediator.Send(new Contracts.CreateCustomerToken.Command(request.CustomerId, request.PublisherId), ct);
    }
}
