// Stand-in for the company's PublisherBackend.TokenManagement client library: registers the token cache, the retriever and the lock manager.
using Core.Locking;
using Microsoft.Extensions.DependencyInjection.Extensions;
using PublisherBackend.TokenManagement.Retrievement;

namespace PublisherBackend.TokenManagement.Client.DependencyInjection;

public static class TokenManagementServiceCollectionExtensions
{
    public static IServiceCollection AddTokenManagementRabbitMqClient(this IServiceCollection services)
    {
        services.TryAddSingleton<ITokenCacheManager, TokenCacheManager>();
        services.TryAddScoped<ICachedTokenRetriever, CachedTokenRetriever>();
        services.TryAddSingleton<ILockManager, LockManager>();
        return services;
    }
}
