// Stand-in for the customer campaigns service's request that grants a customer campaign permissions: logs what it receives.
using MediatR;
using Newtonsoft.Json;

namespace Core.CustomerCampaigns.Contracts.CreateRangeForCustomer;

public sealed record Command(Guid PublisherId, string CustomerId, List<CampaignPermission> Permissions) : IRequest;

internal sealed class CreateRangeForCustomerCommandHandler : IRequestHandler<Command>
{
    private readonly ILogger<CreateRangeForCustomerCommandHandler> _logger;

    public CreateRangeForCustomerCommandHandler(ILogger<CreateRangeForCustomerCommandHandler> logger) => _logger = logger;

    public Task<Unit> Handle(Command request, CancellationToken cancellationToken)
    {
        _logger.LogInformation("Campaign permissions of customer {CustomerId} of publisher {PublisherId}: {Permissions}",
            request.CustomerId, request.PublisherId, JsonConvert.SerializeObject(request.Permissions));
        return Unit.Task;
    }
}
