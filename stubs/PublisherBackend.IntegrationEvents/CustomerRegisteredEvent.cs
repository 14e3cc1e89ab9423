// Stand-in for the company's PublisherBackend.IntegrationEvents library: the message published when a customer registers.
namespace PublisherBackend.IntegrationEvents;

public sealed record CustomerRegisteredEvent(string CustomerId, CustomerRegisteredEvent.UtmOptionValues Utm, Guid PublisherId)
{
    public sealed record UtmOptionValues(string? Source);
}
