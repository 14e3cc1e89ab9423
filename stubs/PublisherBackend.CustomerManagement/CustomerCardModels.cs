// Stand-in for the company's PublisherBackend.CustomerManagement library: the card store request and a stored card.
using PublisherBackend.Storage.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards.Models;

public sealed class StoreCardRequest
{
    public Guid PublisherId { get; set; }
    public string CardNumber { get; set; } = null!;
    public CustomerCardType CardType { get; set; }
    public string CustomerId { get; set; } = null!;
    public bool SkipPushingToPlatform { get; set; }
}

public sealed class CustomerCard
{
    public CustomerCardType Type { get; set; }
    public string Number { get; set; } = null!;
}
