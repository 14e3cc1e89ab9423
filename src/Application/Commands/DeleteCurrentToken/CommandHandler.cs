/*
 * Expires a single customer token. It parses the token id, loads the token scoped to the
 * publisher, sets its expiry to now, and then removes both cache pointers between customer and
 * token.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.TokenManagement;
using Core.Exceptions;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCurrentToken;

public class CommandHandler : AsyncRequestHandler<Command>
{
    private readonly PublisherBackendDbContext _context;
    private readonly ITokenCacheManager _cacheManager;

    public CommandHandler(PublisherBackendDbContext context, ITokenCacheManager cacheManager)
    {
        _context = context;
        _cacheManager = cacheManager;
    }

    protected override async Task Handle(Command request, CancellationToken cancellationToken)
    {
        // A token string that is not a GUID throws FormatException before any database access.
        if (!Guid.TryParse(request.CustomerToken, out var currentTokenId))
        {
            throw new FormatException();
        }

        // Filtering by publisher as well means a valid token id belonging to another publisher
        // gives NotFoundException.
        var dbCustomerToken = await _context.CustomerTokens
            .FirstOrDefaultAsync(x => x.Id == currentTokenId && x.PublisherId == request.PublisherId)
            ?? throw new NotFoundException();

        dbCustomerToken.ExpiresAt = DateTime.UtcNow;
        // The database is saved before the cache entries are removed, so a failed save leaves the
        // cache unchanged.
        await _context.SaveChangesAsync();
        await _cacheManager.DeleteCustomerPointerToToken(dbCustomerToken.CustomerId, dbCustomerToken.PublisherId);
        await _cacheManager.DeleteTokenPointerToCustomer(currentTokenId, request.PublisherId);
    }
}
