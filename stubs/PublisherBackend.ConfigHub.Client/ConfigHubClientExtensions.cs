// Stand-in for the ConfigHub client library: typed reads of well-known publisher settings.
using PublisherBackend.ConfigHub.Client.Dto;

namespace PublisherBackend.ConfigHub.Client.Extensions;

public static class ConfigHubClientExtensions
{
    public static Task<JalvevoApiConfig> GetJalvevoApiConfig(this IConfigHubClient configHub, Guid publisherId) =>
        configHub.GetValue<JalvevoApiConfig>("jalvevo.api", publisherId);
}
