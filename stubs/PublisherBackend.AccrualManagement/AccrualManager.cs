// Stand-in for the company's PublisherBackend.AccrualManagement library: records accruals in the log as JSON.
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using PublisherBackend.AccrualManagement.Contracts;

namespace PublisherBackend.AccrualManagement;

public interface IAccrualManager
{
    Task CreateAsync(AccrualCreationRequest request);
}

public sealed class AccrualManager : IAccrualManager
{
    private readonly ILogger<AccrualManager> _logger;

    public AccrualManager(ILogger<AccrualManager> logger) => _logger = logger;

    public Task CreateAsync(AccrualCreationRequest request)
    {
        _logger.LogInformation(
            "Accrual {Code} of {Amount} {Currency} for customer {CustomerId} of publisher {PublisherId}: {Accrual}",
            request.Code,
            request.Amount,
            request.Currency,
            request.CustomerId,
            request.PublisherId,
            JsonConvert.SerializeObject(request));
        return Task.CompletedTask;
    }
}
