// Stand-in for the company's PublisherBackend.AccrualManagement client library: registers the accrual manager.
using Microsoft.Extensions.DependencyInjection.Extensions;

namespace PublisherBackend.AccrualManagement.Client.RabbitMq.DependencyInjection;

public static class AccrualManagementServiceCollectionExtensions
{
    public static IServiceCollection AddAccrualManagementRabbitMqClient(this IServiceCollection services)
    {
        services.TryAddSingleton<IAccrualManager, AccrualManager>();
        return services;
    }
}
