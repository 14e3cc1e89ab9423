// Stand-in for the company's PublisherBackend.TokenManagement library: the customer/token pointers kept in the distributed cache.
using Microsoft.Extensions.Caching.Distributed;

namespace PublisherBackend.TokenManagement;

public interface ITokenCacheManager
{
    Task<Guid?> TryRead(string customerId, Guid publisherId, CancellationToken ct = default);

    Task Write(string customerId, Guid tokenId, Guid publisherId, TimeSpan ttl);

    Task Write(string customerId, Guid tokenId, Guid publisherId, DateTime? expiresAt);

    Task DeleteCustomerPointerToToken(string customerId, Guid publisherId);

    Task DeleteTokenPointerToCustomer(Guid tokenId, Guid publisherId);
}

public sealed class TokenCacheManager : ITokenCacheManager
{
    private readonly IDistributedCache _cache;

    public TokenCacheManager(IDistributedCache cache) => _cache = cache;

    public async Task<Guid?> TryRead(string customerId, Guid publisherId, CancellationToken ct = default)
    {
        var value = await _cache.GetStringAsync(CustomerKey(customerId, publisherId), ct);
        return Guid.TryParse(value, out var tokenId) ? tokenId : null;
    }

    public Task Write(string customerId, Guid tokenId, Guid publisherId, TimeSpan ttl) =>
        Store(customerId, tokenId, publisherId, new DistributedCacheEntryOptions { AbsoluteExpirationRelativeToNow = ttl });

    public Task Write(string customerId, Guid tokenId, Guid publisherId, DateTime? expiresAt) =>
        Store(customerId, tokenId, publisherId, new DistributedCacheEntryOptions { AbsoluteExpiration = expiresAt });

    public Task DeleteCustomerPointerToToken(string customerId, Guid publisherId) =>
        _cache.RemoveAsync(CustomerKey(customerId, publisherId));

    public Task DeleteTokenPointerToCustomer(Guid tokenId, Guid publisherId) =>
        _cache.RemoveAsync(TokenKey(tokenId, publisherId));

    private async Task Store(string customerId, Guid tokenId, Guid publisherId, DistributedCacheEntryOptions options)
    {
        await _cache.SetStringAsync(CustomerKey(customerId, publisherId), tokenId.ToString("N"), options);
        await _cache.SetStringAsync(TokenKey(tokenId, publisherId), customerId, options);
    }

    private static string CustomerKey(string customerId, Guid publisherId) =>
        $"token-management:{publisherId:N}:customer:{customerId}";

    private static string TokenKey(Guid tokenId, Guid publisherId) =>
        $"token-management:{publisherId:N}:token:{tokenId:N}";
}

public sealed class UserNotAuthorizedException : Exception
{
    public UserNotAuthorizedException(string message) : base(message)
    {
    }
}
