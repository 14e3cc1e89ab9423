// Stand-in for the ConfigHub service's publisher-domain request: answers with the publisher's `domain` setting.
using MediatR;
using PublisherBackend.ConfigHub.Client;

namespace PublisherBackend.ConfigHub.Contracts.PublisherDomains.GetDefaultDomainByPublisherId;

public sealed record Query(Guid PublisherId) : IRequest<string?>;

internal sealed class GetDefaultDomainByPublisherIdQueryHandler : IRequestHandler<Query, string?>
{
    private readonly IConfigHubClient _configHub;

    public GetDefaultDomainByPublisherIdQueryHandler(IConfigHubClient configHub) => _configHub = configHub;

    public Task<string?> Handle(Query request, CancellationToken cancellationToken) =>
        _configHub.GetString("domain", request.PublisherId);
}
