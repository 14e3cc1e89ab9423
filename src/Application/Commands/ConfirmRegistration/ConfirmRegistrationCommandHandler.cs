/*
 * Runs three MediatR requests in a fixed order: CreateCustomer, then CreateCardCommand, then
 * CreateCustomerToken. The customer id returned by the first step, not the registration's own
 * CustomerId, feeds the other two, so the first step must finish before either of them starts.
 */
using MediatR;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateCard;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.ConfirmRegistration;

/// <summary>
/// Creates the customer of a registration, stores its card when one is given, and issues its token.
/// </summary>
internal sealed class ConfirmRegistrationCommandHandler : IRequestHandler<ConfirmRegistrationCommand, TokenInfo>
{
	private readonly IMediator _mediator;

	public ConfirmRegistrationCommandHandler(IMediator mediator)
	{
		_mediator = mediator;
	}

	public async Task<TokenInfo> Handle(ConfirmRegistrationCommand request, CancellationToken ct)
	{
		var registration = request.Command;

		// The registration's CustomerId goes in as OverrideCustomerId, and SourceId is left unset;
		// the publisher comes from the request, not from the registration.
		var customer = await _mediator.Send(new Contracts.CreateCustomer.Command
		{
			PhoneCode = registration.PhoneCode,
			PhoneNumber = registration.PhoneNumber,
			Email = registration.Email,
			FirstName = registration.FirstName,
			LastName = registration.LastName,
			Password = registration.Password,
			OverrideCustomerId = registration.CustomerId,
			AdditionalInformation = registration.AdditionalInformation,
			AgreesOnPersonalDataProcess = registration.AgreesOnPersonalDataProcess,
			AgreesOnLoyalty = registration.AgreesOnLoyalty,
			AgreesOnAdvertisements = registration.AgreesOnAdvertisements,
			PublisherId = request.PublisherId,
			QueryParameters = registration.QueryParameters,
			UtmOptions = registration.UtmOptions,
			UnauthorizedCustomerId = registration.UnauthorizedCustomerId,
			RequestBody = registration.RequestBody
		}, ct);

		// A null or empty CardNumber skips the card; any other text is sent as an Ean13 card, with
		// no format check here.
		if (!string.IsNullOrEmpty(registration.CardNumber))
		{
			await _mediator.Send(new CreateCardCommand(customer.CustomerId, CustomerCardType.Ean13, registration.CardNumber, false, request.PublisherId), ct);
		}

		return await _mediator.Send(new Contracts.CreateCustomerToken.Command(customer.CustomerId, request.PublisherId), ct);
	}
}
