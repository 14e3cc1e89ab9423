// Stand-in for the company's PublisherBackend.Model library: how a publisher generates new customer ids.
namespace PublisherBackend.Model.Enums;

public enum CustomerIdOption
{
    GalnotoId,
    Phone,
    External,
    Guid,
    Scenarios
}
