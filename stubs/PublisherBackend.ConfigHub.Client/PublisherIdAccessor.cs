// Stand-in for the ConfigHub client library: finds the current request's publisher by its `domain` setting.
using Core.Exceptions;

namespace PublisherBackend.ConfigHub.Client.PublisherId;

public interface IPublisherIdAccessor
{
    Guid GetCurrent();
}

internal sealed class HostPublisherIdAccessor : IPublisherIdAccessor
{
    private readonly ConfigurationConfigHubClient _configHub;
    private readonly IHttpContextAccessor _httpContextAccessor;

    public HostPublisherIdAccessor(ConfigurationConfigHubClient configHub, IHttpContextAccessor httpContextAccessor)
    {
        _configHub = configHub;
        _httpContextAccessor = httpContextAccessor;
    }

    public Guid GetCurrent()
    {
        var host = _httpContextAccessor.HttpContext?.Request.Host.Host
                   ?? throw new NotFoundException("There is no current request to take the publisher from.");
        foreach (var (publisherId, settings) in _configHub.Publishers())
        {
            if (string.Equals(settings["domain"], host, StringComparison.OrdinalIgnoreCase))
                return publisherId;
        }

        throw new NotFoundException($"No publisher has the domain '{host}'.");
    }
}
