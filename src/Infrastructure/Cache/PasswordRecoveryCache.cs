/*
 * Stores password-recovery commands in Redis as JSON strings under keys prefixed
 * "customer.password.recovery.", each expiring after one hour. CreateAsync writes the entry with
 * that expiry, and IsAvailableAsync only checks that the key exists. GetAsync deserializes the
 * entry, or returns null once it has expired or was never written.
 */
using PublisherBackend.TokenRetriever.Contracts.ResetPassword;
using Core.RedisStorage;
using Newtonsoft.Json;

namespace PublisherBackend.TokenRetriever.App.Infrastructure.Cache;

public class PasswordRecoveryCache : IPasswordRecoveryCache
{
    private readonly StackExchange.Redis.IDatabase _cache;

    private readonly TimeSpan _expiry = TimeSpan.FromHours(1);

    public PasswordRecoveryCache(IRedisDatabaseProvider redis) =>
        _cache = redis.GetDatabase();

    public Task<bool> IsAvailableAsync(string key) =>
        _cache.KeyExistsAsync(CreateCacheKey(key));

    public async Task<Command> GetAsync(string key)
    {
        var commandAsString = await _cache.StringGetAsync(CreateCacheKey(key));

        return commandAsString.HasValue
            ? JsonConvert.DeserializeObject<Command>(commandAsString)
            : null;
    }

    /// <summary>
    /// Setting an existing key overwrites its value and restarts the one-hour expiry.
    /// </summary>
    public Task CreateAsync(string key, Command command) =>
        _cache.StringSetAsync(CreateCacheKey(key), JsonConvert.SerializeObject(command),
            _expiry);

    private static string CreateCacheKey(string key) =>
        $"customer.password.recovery.{key}";
}
