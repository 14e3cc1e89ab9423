// Stand-in for the company library Core.RedisStorage: hands out the Redis database of one lazily opened connection.
using StackExchange.Redis;

namespace Core.RedisStorage;

public interface IRedisDatabaseProvider
{
    IDatabase GetDatabase();
}

public sealed class RedisDatabaseProvider : IRedisDatabaseProvider, IDisposable
{
    private readonly Lazy<ConnectionMultiplexer> _connection;

    public RedisDatabaseProvider(string connectionString)
    {
        _connection = new Lazy<ConnectionMultiplexer>(() =>
        {
            var options = ConfigurationOptions.Parse(connectionString);
            options.AbortOnConnectFail = false;
            return ConnectionMultiplexer.Connect(options);
        });
    }

    public IDatabase GetDatabase() => _connection.Value.GetDatabase();

    public void Dispose()
    {
        if (_connection.IsValueCreated)
            _connection.Value.Dispose();
    }
}
