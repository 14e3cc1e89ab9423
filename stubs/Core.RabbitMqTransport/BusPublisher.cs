// Stand-in for the company library Core.RabbitMqTransport: the message bus publisher, which logs each message as JSON instead of sending it.
using Newtonsoft.Json;

namespace Core.RabbitMqTransport;

public interface IBusPublisher<T>
{
    Task Publish(T message, string? routingKey = null, CancellationToken cancellationToken = default);

    Task Publish(IEnumerable<T> messages, string? routingKey = null, CancellationToken cancellationToken = default);
}

internal sealed class LoggingBusPublisher<T> : IBusPublisher<T>
{
    private readonly ILogger<LoggingBusPublisher<T>> _logger;

    public LoggingBusPublisher(ILogger<LoggingBusPublisher<T>> logger) => _logger = logger;

    public Task Publish(T message, string? routingKey = null, CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        _logger.LogInformation("Bus message {MessageType} (routing key '{RoutingKey}'): {Message}",
            message?.GetType().FullName ?? typeof(T).FullName, routingKey, JsonConvert.SerializeObject(message));
        return Task.CompletedTask;
    }

    public async Task Publish(IEnumerable<T> messages, string? routingKey = null, CancellationToken cancellationToken = default)
    {
        foreach (var message in messages)
            await Publish(message, routingKey, cancellationToken);
    }
}
