/*
 * Adds a card to a customer only when the customer has no card with the same type and number yet.
 * It fetches the customer's cards through the card manager and returns early if one matches.
 * Otherwise it builds a store request from the command and passes it to the card manager.
 */
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using MediatR;
using PublisherBackend.CustomerManagement.CustomerCards;
using PublisherBackend.CustomerManagement.CustomerCards.Models;
using PublisherBackend.Storage.Models;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateCard;

public class CreateCardCommandHandler : IRequestHandler<CreateCardCommand>
{
	private readonly ICustomerCardManager _cardManager;

	public CreateCardCommandHandler(ICustomerCardManager cardManager) => _cardManager = cardManager;

	public async Task<Unit> Handle(CreateCardCommand request, CancellationToken ct)
	{
		var cards = await _cardManager.FetchCustomerCards(request.CustomerId, request.PublisherId, ct);
		// A null card list is handled like an empty one, so the card is stored. A second request
		// with the same type and number does nothing.
		if (cards != null && cards.Any(x => x.Type == request.Type && x.Number == request.Number))
		{
			return Unit.Value;
		}
		var storeRequest = new StoreCardRequest
		{
			PublisherId = request.PublisherId,
			CardNumber = request.Number,
			CardType = request.Type,
			CustomerId = request.CustomerId,
			SkipPushingToPlatform = request.SkipPushingToPlatform,
		};
		await _cardManager.StoreCustomerCard(storeRequest, request.PublisherId, ct);

		return Unit.Value;
	}
}
