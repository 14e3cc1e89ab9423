/*
 * Looks up a customer's current token id, trying the cache first and then the database. A database
 * hit is written back into the cache before it is returned.
 */
using MediatR;
using Microsoft.EntityFrameworkCore;
using PublisherBackend.Storage;
using PublisherBackend.TokenManagement;
using PublisherBackend.TokenRetriever.Contracts;
using PublisherBackend.TokenRetriever.Contracts.GetCustomerToken;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.GetCustomerToken;

public sealed class QueryHandler : IRequestHandler<Query, TokenInfo>
{
    private readonly ITokenCacheManager _cacheManager;
    private readonly PublisherBackendDbContext _dbContext;

    public QueryHandler(ITokenCacheManager cacheManager, PublisherBackendDbContext dbContext)
    {
        _cacheManager = cacheManager;
        _dbContext = dbContext;
    }

    public async Task<TokenInfo> Handle(Query request, CancellationToken ct)
    {
        var tokenId = await _cacheManager.TryRead(request.CustomerId, request.PublisherId, ct);

        // A cache hit returns the id without touching the database. In both found cases the second
        // TokenInfo value is null.
        if(tokenId is not null)
            return new TokenInfo(tokenId.Value, null);

        // Picks a token of this publisher and customer that has no expiry or expires after now. If
        // several match, which one is returned is not specified.
        var token = await _dbContext.CustomerTokens
            .Where(x => x.PublisherId == request.PublisherId)
            .FirstOrDefaultAsync(x => 
                    (x.ExpiresAt == null || x.ExpiresAt > DateTime.UtcNow)
                    && x.CustomerId == request.CustomerId,
                ct);

        if (token is not null)
        {
            await _cacheManager.Write(
                token.CustomerId,
                token.Id,
                token.PublisherId,
                token.ExpiresAt);
            
            return new TokenInfo(token.Id, null);
        }
        
        // No active token gives TokenInfo.Empty rather than null.
        return TokenInfo.Empty;
    }
}
