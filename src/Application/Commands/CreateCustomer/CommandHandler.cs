/*
 * Registers a new customer. It picks the customer id with the generator set in the publisher's
 * config, then saves a registration row with an optional password hash and UTM data. After the row
 * is saved it reports a CustomerRegistered operation to the operations endpoint, creates
 * communication channels for the email and phone, and publishes a registered event, in that order.
 * So when a later HTTP, mediator or bus step throws, the row is already stored. The Scenarios
 * generator makes an extra call to the same endpoint before anything is saved, and its reply
 * supplies the customer id.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using FluentValidation;
using MediatR;
using Microsoft.AspNetCore.Hosting;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerCommunications.Contracts;
using PublisherBackend.CustomerManagement.Password;
using PublisherBackend.Scenarios.Events;
using PublisherBackend.Storage;
using PublisherBackend.Storage.Models;
using PublisherBackend.TokenRetriever.App.Infrastructure;
using PublisherBackend.TokenRetriever.Contracts.CreateCustomer;
using PublisherBackend.IntegrationEvents;
using Core.RabbitMqTransport;
using Core.Serialization;
using PublisherBackend.Model.Enums;
using Core.Extensions;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateCustomer
{
	/// <summary>
	/// Command handler
	/// </summary>
	internal sealed class CommandHandler : IRequestHandler<Command, ResultElement>
	{
		private readonly PublisherBackendDbContext _dbContext;
		private readonly IWebHostEnvironment _environment;
		private readonly IPasswordManager _passwordManager;
		private readonly IBusPublisher<CustomerRegisteredEvent> _publisher;
		private readonly IConfigHubClient _configHub;
		private readonly ILogger<CommandHandler> _logger;
		private readonly IMediator _mediator;
		private readonly IHttpClientFactory _httpClientFactory;
		/// <summary>
		/// Turns the request's query-parameter dictionary into the string that is stored on the
		/// registration.
		/// </summary>
		private readonly IJsonObjectConverter<IReadOnlyDictionary<string, string>> _queryParametersObjectConverter;

		public CommandHandler(
			PublisherBackendDbContext dbContext,
			IWebHostEnvironment environment,
			IPasswordManager passwordManager,
			IBusPublisher<CustomerRegisteredEvent> publisher,
			IConfigHubClient configHub,
			ILogger<CommandHandler> logger,
			IMediator mediator,
			IHttpClientFactory httpClientFactory,
			IJsonObjectConverter<IReadOnlyDictionary<string, string>> queryParametersObjectConverter)
		{
			_dbContext = dbContext;
			_environment = environment;
			_passwordManager = passwordManager;
			_publisher = publisher;
			_configHub = configHub;
			_logger = logger;
			_mediator = mediator;
			_httpClientFactory = httpClientFactory;
			_queryParametersObjectConverter = queryParametersObjectConverter;
		}

		/// <summary>
		/// Shape of the reply to the Scenarios operation; only CustomerId is read from it.
		/// </summary>
		public record GenerateCustomerIdResponse(string CustomerId);

		public async Task<ResultElement> Handle(Command request, CancellationToken ct)
		{
			// Primary key of the registration; it is also the GalnotoId source when no phone is
			// given.
			var id = Guid.NewGuid();

			// Code and number are joined with no separator, so "12" and "345" give "12345". Null
			// parts join as empty, so with both missing the phone is an empty string.
			var phone = request.PhoneCode + request.PhoneNumber;

			// GalnotoId is the uppercase hex MD5 of the environment name plus the phone, or plus
			// the new registration id when there is no phone. The same phone in the same
			// environment always yields the same value.
			var source = string.IsNullOrEmpty(phone) ? id.ToString("N") : phone;
			using var md5 = MD5.Create();
			var galnotoId = string.Join(
				string.Empty,
				md5.ComputeHash(Encoding.UTF8.GetBytes(
						(_environment.EnvironmentName) + source
				))
				.Select(x => x.ToString("X2"))
			);

			// The generator name is read from config separately for each publisher.
			var customerIdGeneratorValue = await _configHub.GetString("customerManagement.registration.customerIdGenerator", request.PublisherId);
			if (string.IsNullOrEmpty(customerIdGeneratorValue))
			{
				_logger.LogWarning("Publisher '{publisherId}' config doesn't have customerId generator value.", request.PublisherId);
			}
			// Name matching ignores case. When the value is empty or unknown, parsing fails and
			// the problem is only logged. The switch below then gets the enum's default value.
			if (!Enum.TryParse(customerIdGeneratorValue, ignoreCase: true, out CustomerIdOption customerIdGenerator))
			{
				_logger.LogWarning("Publisher '{publisherId}' config customerId generator bad value '{customerIdGeneratorValue}'", request.PublisherId, customerIdGeneratorValue);
			}

			// Phone throws a validation failure when no phone was given. External uses the
			// caller's override id, falling back to GalnotoId when the override is null. Guid
			// makes an id unrelated to the registration id. Scenarios asks the remote operation
			// for an id, and any other value throws.
			var customerId = customerIdGenerator switch
			{
				CustomerIdOption.GalnotoId => galnotoId,
				CustomerIdOption.Phone => !string.IsNullOrEmpty(phone) ? phone : throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("phone", "missing") }),
				CustomerIdOption.External => request.OverrideCustomerId ?? galnotoId,
				CustomerIdOption.Guid => Guid.NewGuid().ToString("N"),
				CustomerIdOption.Scenarios => await GenerateCustomerIdAsync(request),
				_ => throw new ArgumentOutOfRangeException()
			};

			var registration = new CustomerRegistration
			{
				Id = id,
				CustomerId = customerId,
				GalnotoId = galnotoId,
				Email = request.Email,
				PhoneCode = request.PhoneCode,
				PhoneNumber = request.PhoneNumber,
				FirstName = request.FirstName,
				LastName = request.LastName,
				AdditionalInformation = request.AdditionalInformation,
				CustomerSourceOptionId = request.SourceId,
				AgreesOnPersonalDataProcess = request.AgreesOnPersonalDataProcess,
				AgreesOnLoyalty = request.AgreesOnLoyalty,
				AgreesOnAdvertisements = request.AgreesOnAdvertisements,
				CreatedAt = DateTime.UtcNow,
				UpdatedAt = DateTime.UtcNow,
				PublisherId = request.PublisherId,
				QueryParameters = request.QueryParameters == null ? null : _queryParametersObjectConverter.Serialize(request.QueryParameters)
			};

			// A password is optional; without one, the salt and hash stay unset.
			if (!string.IsNullOrEmpty(request.Password))
			{
				var salt = _passwordManager.CreateSalt();
				registration.PasswordSalt = salt;
				registration.PasswordHash = _passwordManager.CreateHash(request.Password, salt);
			}

			if (request.UtmOptions != null)
			{
				registration.UtmOptions = new CustomerRegistrationUtmOptions
				{
					Id = Guid.NewGuid(),
					Campaign = request.UtmOptions.Campaign,
					Content = request.UtmOptions.Content,
					Medium = request.UtmOptions.Medium,
					Promo = request.UtmOptions.Promo,
					Source = request.UtmOptions.Source,
					Term = request.UtmOptions.Term,
					Webmaster = request.UtmOptions.Wmid,
					ClickId = request.UtmOptions.ClickId,
					SourceReg = request.UtmOptions.SourceReg,
					PublisherId = request.PublisherId
				};
			}

			await _dbContext.CustomerRegistrations.AddAsync(registration, ct);
			await _dbContext.SaveChangesAsync(ct);

			// The definition is built from an anonymous object, so its JSON keys follow the
			// property names, such as PublisherId, CustomerId and UnauthorizedCustomerId.
			var operation = new Operation
			{
				Id = Guid.NewGuid().ToString("N"),
				Type = "CustomerRegistered",
				PublisherId = request.PublisherId,
				CustomerId = customerId,
				Definition = JObject.FromObject(new
				{
					request.PublisherId,
					CustomerId = customerId,
					request.UnauthorizedCustomerId,
					registration.AdditionalInformation,
					request.QueryParameters,
					request.RequestBody
				})
			};
			var operationRequestBody = new StringContent(JsonConvert.SerializeObject(operation), Encoding.UTF8, "application/json");

			// The client is obtained through CreateEventHttpClient from the config client and the
			// publisher id, the same way as in GenerateCustomerIdAsync.
			var operationHttpClient = await _httpClientFactory.CreateEventHttpClient(_configHub, request.PublisherId);
			var response = await operationHttpClient.PostAsync("/v4/operations", operationRequestBody);

			// Any status outside the success range throws, and the message includes the serialized
			// operation body.
			if (!response.IsSuccessStatusCode)
			{
				throw new OperationNotExecutedException(
					$"Request for publisher {request.PublisherId} body {await operationRequestBody.ReadAsStringAsync()} executed with status code {response.StatusCode}");
			}

			// Channels come only from the saved registration's email and phone; with neither
			// present, no channel command is sent.
			var createChannels = CreateChannels(registration);
			if (createChannels.NotEmpty())
			{
				await _mediator.Send(new CustomerCommunications.Contracts.CreateChannels.Command(registration.CustomerId, registration.PublisherId, createChannels), ct);
			}

			// The event carries only the UTM source, which is null when no UTM options were given.
			// The routing key is left null.
			await _publisher.Publish(new CustomerRegisteredEvent(
							registration.CustomerId,
							new CustomerRegisteredEvent.UtmOptionValues(registration.UtmOptions?.Source),
							request.PublisherId),
						routingKey: null,
						ct);

			return new ResultElement(registration.CustomerId);
		}

		/// <summary>
		/// Builds at most two channels, email first, then phone. The phone channel needs both code
		/// and number, unlike the joined phone used for ids, which is non-empty when either part is
		/// set.
		/// </summary>
		private List<CommunicationChannel> CreateChannels(CustomerRegistration registration)
		{
			var result =
				new List<CommunicationChannel>();
			if (!string.IsNullOrEmpty(registration.Email))
			{
				var def = new DefEmail
				{
					Email = registration.Email
				};
				result.Add(new CommunicationChannel()
				{
					Type = CustomerCommunicationType.Email,
					Def = JObject.FromObject(def)
				});
			}

			if (!string.IsNullOrEmpty(registration.PhoneCode) && !string.IsNullOrEmpty(registration.PhoneNumber))
			{
				var def = new DefPhone
				{
					Code = registration.PhoneCode,
					Number = registration.PhoneNumber
				};
				result.Add(new CommunicationChannel()
				{
					Type = CustomerCommunicationType.Phone,
					Def = JObject.FromObject(def)
				});
			}

			return result;
		}

		/// <summary>
		/// Posts a GalnoTo.GenerateCustomerId operation with the request's additional information,
		/// query parameters and body, and returns the CustomerId from the JSON reply.
		/// </summary>
		private async Task<string> GenerateCustomerIdAsync(Command registration)
		{
			var operation = new Operation()
			{
				Id = Guid.NewGuid().ToString("N"),
				Type = "GalnoTo.GenerateCustomerId",
				PublisherId = registration.PublisherId,
				Definition = JObject.FromObject(new
				{
					registration.AdditionalInformation,
					registration.QueryParameters,
					registration.RequestBody
				})
			};

			var operationRequestBody = new StringContent(JsonConvert.SerializeObject(operation), Encoding.UTF8, "application/json");
			var operationHttpClient = await _httpClientFactory.CreateEventHttpClient(_configHub, registration.PublisherId);
			var response = await operationHttpClient.PostAsync("/v4/operations", operationRequestBody);

			if (!response.IsSuccessStatusCode)
			{
				throw new OperationNotExecutedException(
					$"Operation {operation.Type} for publisher {registration.PublisherId} body {await operationRequestBody.ReadAsStringAsync()} executed with status code {response.StatusCode}");
			}

			// A null JSON reply, or one without CustomerId, gives null here and leads to the
			// exception below.
			var result = JsonConvert.DeserializeObject<GenerateCustomerIdResponse>(await response.Content.ReadAsStringAsync())?.CustomerId;
			if (string.IsNullOrEmpty(result))
			{
				throw new ArgumentNullException("customerId", $"Operation {operation.Type} for publisher {registration.PublisherId} executed with invalid customerId.");
			}
			return result;
		}
	}
}
