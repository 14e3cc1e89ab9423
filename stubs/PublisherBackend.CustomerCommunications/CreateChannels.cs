// Stand-in for the CustomerCommunications service's channel creation request: logs the channels it receives.
using MediatR;
using Newtonsoft.Json;

namespace PublisherBackend.CustomerCommunications.Contracts.CreateChannels;

public sealed record Command(string CustomerId, Guid PublisherId, List<CommunicationChannel> Channels) : IRequest;

internal sealed class CreateChannelsCommandHandler : IRequestHandler<Command>
{
    private readonly ILogger<CreateChannelsCommandHandler> _logger;

    public CreateChannelsCommandHandler(ILogger<CreateChannelsCommandHandler> logger) => _logger = logger;

    public Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Communication channels of customer {CustomerId} of publisher {PublisherId}: {Channels}",
            request.CustomerId, request.PublisherId, JsonConvert.SerializeObject(request.Channels));
        return Unit.Task;
    }
}
