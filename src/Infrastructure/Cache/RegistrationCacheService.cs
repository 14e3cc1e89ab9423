/*
 * Keeps pending registration commands in Redis as JSON under keys prefixed
 * "customer.registration.", with a one-hour lifetime. The prefix differs from the
 * password-recovery one, so the two caches cannot read each other's entries. CreateAsync writes
 * with that expiry, and IsAvailableAsync checks existence only. GetAsync returns null when the key
 * is absent or has expired.
 */
using Core.RedisStorage;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
using Newtonsoft.Json;

namespace PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

internal sealed class RegistrationCacheService : IRegistrationCacheService
{
    private readonly StackExchange.Redis.IDatabase _cache;

    private readonly TimeSpan _expiry = TimeSpan.FromHours(1);

    public RegistrationCacheService(IRedisDatabaseProvider redis) =>
        _cache = redis.GetDatabase();

    public Task<bool> IsAvailableAsync(string key) =>
        _cache.KeyExistsAsync(CreateCacheKey(key));

    public async Task<CreateRegistrationCommand> GetAsync(string key)
    {
        var commandAsString = await _cache.StringGetAsync(CreateCacheKey(key));

        return commandAsString.HasValue
            ? JsonConvert.DeserializeObject<CreateRegistrationCommand>(commandAsString)
            : null;
    }

    public Task CreateAsync(string key, CreateRegistrationCommand command) =>
        _cache.StringSetAsync(CreateCacheKey(key), JsonConvert.SerializeObject(command),
            _expiry);

    /// <summary>
    /// The caller's key is appended unchanged, so the same key always maps to the same entry.
    /// </summary>
    private static string CreateCacheKey(string key) =>
        $"customer.registration.{key}";
}
