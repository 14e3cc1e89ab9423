// Stand-in for the company's PublisherBackend.CustomerManagement library: customer cards, kept in memory per publisher and customer.
using System.Collections.Concurrent;
using PublisherBackend.CustomerManagement.CustomerCards.Models;

namespace PublisherBackend.CustomerManagement.CustomerCards;

public interface ICustomerCardManager
{
    Task<IReadOnlyCollection<CustomerCard>?> FetchCustomerCards(string customerId, Guid publisherId, CancellationToken ct);

    Task StoreCustomerCard(StoreCardRequest request, Guid publisherId, CancellationToken ct);
}

public sealed class CustomerCardManager : ICustomerCardManager
{
    private readonly ConcurrentDictionary<(Guid PublisherId, string CustomerId), List<CustomerCard>> _cards = new();

    public Task<IReadOnlyCollection<CustomerCard>?> FetchCustomerCards(string customerId, Guid publisherId, CancellationToken ct)
    {
        if (!_cards.TryGetValue((publisherId, customerId), out var cards))
        {
            return Task.FromResult<IReadOnlyCollection<CustomerCard>?>(null);
        }

        lock (cards)
        {
            return Task.FromResult<IReadOnlyCollection<CustomerCard>?>(cards
                .Select(card => new CustomerCard { Type = card.Type, Number = card.Number })
                .ToArray());
        }
    }

    public Task StoreCustomerCard(StoreCardRequest request, Guid publisherId, CancellationToken ct)
    {
        var cards = _cards.GetOrAdd((publisherId, request.CustomerId), _ => new List<CustomerCard>());
        lock (cards)
        {
            if (!cards.Any(card => card.Type == request.CardType && card.Number == request.CardNumber))
            {
                cards.Add(new CustomerCard { Type = request.CardType, Number = request.CardNumber });
            }
        }

        return Task.CompletedTask;
    }
}
