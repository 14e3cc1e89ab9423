// Stand-in for the ConfigHub client library: registers the client over the given configuration section.
using PublisherBackend.ConfigHub.Client.PublisherId;

namespace PublisherBackend.ConfigHub.Client.DependencyInjection;

public static class ConfigHubClientServiceCollectionExtensions
{
    public static IServiceCollection AddConfigHubClient(this IServiceCollection services, string sectionName)
    {
        services.AddHttpContextAccessor();
        services.AddSingleton(sp => new ConfigurationConfigHubClient(sp.GetRequiredService<IConfiguration>(), sectionName));
        services.AddSingleton<IConfigHubClient>(sp => sp.GetRequiredService<ConfigurationConfigHubClient>());
        services.AddSingleton<IPublisherIdAccessor, HostPublisherIdAccessor>();
        return services;
    }
}
