// Stand-in for the company library Core.RabbitMqTransport.DependencyInjection: registers the bus publisher and the health checks.
namespace Core.RabbitMqTransport.DependencyInjection;

public static class RabbitMqTransportServiceCollectionExtensions
{
    public static IServiceCollection AddRabbitMqTransport(this IServiceCollection services, IConfiguration configuration) =>
        services.AddSingleton(typeof(IBusPublisher<>), typeof(LoggingBusPublisher<>));

    public static IServiceCollection AddCoreRabbitMqTransportHealthCheck(this IServiceCollection services)
    {
        services.AddHealthChecks();
        return services;
    }
}
