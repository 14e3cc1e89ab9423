// Stand-in for the company's PublisherBackend.CustomerManagement client library: registers the password and card managers.
using Microsoft.Extensions.DependencyInjection.Extensions;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.CustomerManagement.Password;

namespace PublisherBackend.CustomerManagement.Client.RabbitMq.DependencyInjection;

public static class CustomerManagementServiceCollectionExtensions
{
    public static IServiceCollection AddCustomerManagementRabbitMqClient(this IServiceCollection services)
    {
        services.TryAddSingleton<IPasswordManager, PasswordManager>();
        services.TryAddSingleton<ICustomerCardManager, CustomerCardManager>();
        return services;
    }
}
