// Stand-in for the company's PublisherBackend.AccrualManagement contracts: a bonus accrual for a customer.
namespace PublisherBackend.AccrualManagement.Contracts;

public sealed class AccrualCreationRequest
{
    public string CustomerId { get; set; } = null!;
    public string? Currency { get; set; }
    public decimal Amount { get; set; }
    public string? Comment { get; set; }
    public string? ExpirationTrigger { get; set; }
    public DateTime? ExpiredAt { get; set; }
    public Guid PublisherId { get; set; }
    public string Code { get; set; } = null!;
}
