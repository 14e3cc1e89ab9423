/*
 * Handles the source-option side effects for a customer, identified by publisher and customer id.
 * When the source option grants a positive welcome bonus, it records an accrual and then posts a
 * CustomerBonusesIncome event over HTTP to the publisher's event endpoint. Either way, it then
 * forwards the option's campaign permissions to the customer-campaigns command through MediatR.
 * The validator rejects a command with an empty customer id or no source option.
 */
using Core.CustomerCampaigns.Contracts;
using Core.CustomerCampaigns.Contracts.CreateRangeForCustomer;
using FluentValidation;
using MediatR;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.AccrualManagement;
using PublisherBackend.AccrualManagement.Contracts;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage.Models;
using StringEvent = PublisherBackend.Scenarios.Events.Event;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateAccrual;

public sealed record CreateAccrualCommand(
	string CustomerId,
	CustomerSourceOption SourceOption,
	Guid PublisherId
) : IRequest;

internal sealed class CreateAccrualCommandHandler : IRequestHandler<CreateAccrualCommand>
{
	private readonly IAccrualManager _accrualManager;
	private readonly IHttpClientFactory _httpClientFactory;
	private readonly IConfigHubClient _configHub;
	private readonly IMediator _mediator;
	
	public CreateAccrualCommandHandler(
		IAccrualManager accrualManager,
		IHttpClientFactory httpClientFactory,
		IConfigHubClient configHub, 
		IMediator mediator)
	{
		_accrualManager = accrualManager;
		_httpClientFactory = httpClientFactory;
		_configHub = configHub;
		_mediator = mediator;
	}

	public async Task<Unit> Handle(CreateAccrualCommand request, CancellationToken ct)
	{
		// A zero or negative amount skips both the accrual and the income event.
		if (request.SourceOption.WelcomeBonusAmount > 0)
		{
			// Expiry is counted from now: a 30-day timespan gives UtcNow plus 30 days, and a null
			// timespan leaves ExpiredAt null.
			await _accrualManager.CreateAsync(new AccrualCreationRequest
			{
				CustomerId = request.CustomerId,
				Currency = request.SourceOption.WelcomeBonusCurrency,
				Amount = request.SourceOption.WelcomeBonusAmount,
				Comment = request.SourceOption.WelcomeBonusComment,
				ExpirationTrigger = request.SourceOption.AccrualExpirationTrigger,
				ExpiredAt = request.SourceOption.AccrualExpirationTimespan is null
					? null
					: DateTime.UtcNow.Add(request.SourceOption.AccrualExpirationTimespan.Value),
				PublisherId = request.PublisherId,
				Code = "WelcomeBonus"
			});
			
			var evt = new StringEvent
			{
				Id = Guid.NewGuid().ToString("N"),
				CustomerId = request.CustomerId,
				PublisherId = request.PublisherId,
				Type = "CustomerBonusesIncome",
				Definition = JObject.FromObject(new
				{
					customerId = request.CustomerId,
					amount = request.SourceOption.WelcomeBonusAmount
				})
			};
			
			// The event is sent only after the accrual is created, so a failed accrual stops the
			// event from going out.
			var content = new StringContent(JsonConvert.SerializeObject(evt), System.Text.Encoding.UTF8, "application/json");
			var httpClient = await _httpClientFactory.CreateEventHttpClient(_configHub, request.PublisherId);
			await httpClient.PostAsync("/v4/events", content, ct);
		}

		// Soft-deleted campaign links are dropped, IsDenied maps to Denied and anything else to
		// Allowed, and each link keeps its permission start time.
		var campaigns = request.SourceOption.CustomerSourceOptionCampaigns
			.Where(x => x.DeletedAt == null)
			.Select(x => new CampaignPermission(
				Code: x.Campaign.Code,
				Permission: x.IsDenied ? CustomerCampaignPermission.Denied : CustomerCampaignPermission.Allowed,
				CustomData: null,
				PermissionStartedAt: x.PermissionStartedAt)
			).ToList();
		
		// Sent even when the list is empty.
		await _mediator.Send(new Core.CustomerCampaigns.Contracts.CreateRangeForCustomer.Command(
			request.PublisherId,
			request.CustomerId,
			campaigns
		));

		
		return Unit.Value;
	}
}

public sealed class CreateAccrualCommandValidator : AbstractValidator<CreateAccrualCommand>
{
	public CreateAccrualCommandValidator()
	{
		RuleFor(x => x.CustomerId).NotEmpty().WithMessage("missing");
		RuleFor(x => x.SourceOption).NotNull().WithMessage("missing");
	}
}
