/*
 * Expires every still-active token of one customer for a publisher. It clears each
 * token-to-customer cache pointer, then the customer-to-token pointer, and saves last.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenRetriever.Contracts.DeleteCustomerTokens;
using Core.Extensions;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.DeleteCustomerTokens;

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
        var utcNow = DateTime.UtcNow;
        // A token counts as active when ExpiresAt is null or not earlier than now. One captured
        // utcNow serves both as the filter and as the new expiry, so all expired tokens share one
        // timestamp.
        var dbTokenList = await _context.CustomerTokens
            .Where(x => x.CustomerId == request.CustomerId && x.PublisherId == request.PublisherId && (utcNow <= x.ExpiresAt || x.ExpiresAt == null))
            .ToListAsync(cancellationToken);

        // With no active tokens nothing is changed, not even the customer cache pointer.
        if (dbTokenList.NotEmpty())
        {
            foreach (var token in dbTokenList)
            {
                token.ExpiresAt = utcNow;
                await _cacheManager.DeleteTokenPointerToCustomer(token.Id, request.PublisherId);
            }
            await _cacheManager.DeleteCustomerPointerToToken(request.CustomerId, request.PublisherId);
            await _context.SaveChangesAsync();
        }
    }
}
