/*
 * Registers a customer from a loosely typed JSON body. ParseJObject reads the fields out of the
 * request's JObject, removes the password from that body, and fills in UTM source details from a
 * Telegram chat lookup when needed. Handle then checks the captcha for the "signup" action. If the
 * publisher's registration config enables it, Handle also requires a cached phone-verification
 * success and consumes it. Only after these checks is the built registration command sent through
 * the mediator, and the token it returns is passed back.
 */
using MediatR;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.PhoneVerification.Contracts;
using PublisherBackend.PhoneVerification.Contracts.Captcha.Recaptcha;
using PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;
using PublisherBackend.TokenRetriever.Contracts;
using FluentValidation;
using ChatSourceOptionQuery = PublisherBackend.TelegramBots.Contracts.ChatSourceOption.Get.Query;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;

public sealed class CommandHandler : IRequestHandler<Contracts.RegisterCustomer.Command, TokenInfo>
{
    private readonly IMediator _mediator;
    private readonly IConfigHubClient _configHub;
    public CommandHandler(IMediator mediator, IConfigHubClient configHub)
    {
        _mediator = mediator;
        _configHub = configHub;
    }
    public async Task<TokenInfo> Handle(Contracts.RegisterCustomer.Command request, CancellationToken ct)
    {
        // Parsing has to run first because the captcha code itself comes from the request body.
        var (createCustomerCommand, captchaCode) = await ParseJObject(request);

        // The captcha check is scoped to the "signup" action, the session and the publisher, and
        // ValidateAndThrow stops registration when the result does not pass.
        var resultCaptcha = await _mediator.Send(new Query(captchaCode, "signup", request.SessionId, request.PublisherId),
            ct);
        resultCaptcha.ValidateAndThrow();
        var settings = await _configHub.GetValue<CustomerRegistrationConfig>("customerManagement.registration", request.PublisherId,
            false);
        if (settings.IsPhoneNumberVerificationEnabled)
        {
            // The verification cache is keyed by phone code and number joined as strings, so "7"
            // and "9001234567" look up "79001234567".
            var hasCodeValidationSuccess = await _mediator.Send(new GetVerificationCacheQuery(request.PublisherId,
                createCustomerCommand.PhoneCode + createCustomerCommand.PhoneNumber), ct);
            if (!hasCodeValidationSuccess)
            {
                // A missing verification is reported as a validation failure on property "@" with
                // message "challengeValue".
                throw new ValidationException(new[] { new FluentValidation.Results.ValidationFailure("@", "challengeValue") });
            }

            // The entry is deleted so one successful verification cannot serve a second
            // registration. Because this happens before the customer is created, a failure in
            // creation means the phone must be verified again.
            await _mediator.Send(new DeleteVerificationCacheCommand(
                createCustomerCommand.PhoneCode + createCustomerCommand.PhoneNumber, request.PublisherId), ct);
        }

        return await _mediator.Send(createCustomerCommand, ct);
    }
    /// <summary>
    /// Each lookup except the captcha code matches key names case-insensitively, and a missing key
    /// yields null instead of throwing.
    /// </summary>
    private async Task<(CreateRegistrationCommand, string)> ParseJObject(Contracts.RegisterCustomer.Command request)
    {
        var body = request.JObject;
        var phoneCode = body.GetValue("phoneCode", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var phoneNumber = body.GetValue("phoneNumber", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var email = body.GetValue("email", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var unauthorizedCustomerId = body.GetValue("unauthorizedCustomerId", StringComparison.InvariantCultureIgnoreCase)
            ?.ToObject<Guid?>();
        var firstName = body.GetValue("firstName", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var lastName = body.GetValue("lastName", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var patronymic = body.GetValue("patronymic", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var password = body.GetValue("password", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        // The boolean flags come out as bool? and are null when the key is absent; that null
        // becomes true when the command is built.
        var isAccepted = body.GetValue("isAccepted", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var isAgreeToMailing = body.GetValue("isAgreeToMailing", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var referralCode = body.GetValue("referralCode", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var agreesOnPersonalDataProcess = body.GetValue("agreesOnPersonalDataProcess", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var agreesOnLoyalty = body.GetValue("agreesOnLoyalty", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var agreesOnAdvertisements = body.GetValue("agreesOnAdvertisements", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var isAgreeConsent = body.GetValue("isAgreeConsent", StringComparison.InvariantCultureIgnoreCase)?.ToObject<bool>();
        var promoCode = body.GetValue("promoCode", StringComparison.InvariantCultureIgnoreCase)?.ToString();
        var telegramChatId = body.GetValue("chatId", StringComparison.InvariantCultureIgnoreCase)?.ToObject<long>();
        // ToList copies the matches before removing them, because removing properties while
        // enumerating Properties() would change the sequence being iterated. The password has
        // already been read into a local, so only the JObject forwarded below loses it.
        request.JObject.Properties().Where(x => x.Name.Equals("password", StringComparison.InvariantCultureIgnoreCase)).ToList().ForEach(x => x.Remove());
        // This uses the single-argument GetValue, which matches the name exactly, so a differently
        // cased "captchaCode" key is not found and the code is null.
        var captchaCode = body.GetValue("captchaCode")?.ToString();
        var utmOptions = request.UtmOptions;

        // A chat's stored source is used only when a chat id was sent and the request carries no
        // UTM source of its own.
        if (telegramChatId.HasValue)
        {
            if (utmOptions == null || string.IsNullOrEmpty(utmOptions.Source))
            {
                var result = await _mediator.Send(new ChatSourceOptionQuery(request.PublisherId, telegramChatId.Value));
                if (result.DoesExist)
                {
                    if (result.ChatSourceOption.IsBlqParameter)
                    {
                        // Here the request's UTM options are replaced wholesale, so any other UTM
                        // fields the request carried are dropped.
                        utmOptions = new UtmOptions(result.ChatSourceOption.SourceOptionsDictionary);
                    }
                    else
                    {
                        // When options already exist, this is the same object as
                        // request.UtmOptions, so setting Source also changes the request.
                        utmOptions ??= new UtmOptions();
                        utmOptions.Source = result.ChatSourceOption.OriginalRequestSourceOptions;
                    }
                }
            }
        }
        
        // Absent consent flags default to true here, so a body with no "isAccepted" key registers
        // with isAccepted true. The stripped JObject is passed in two argument positions.
        var createCustomerCommand = new CreateRegistrationCommand(
            phoneCode,
            phoneNumber,
            email,
            unauthorizedCustomerId,
            firstName,
            lastName,
            patronymic,
            password,
            isAccepted ?? true,
            isAgreeToMailing ?? true,
            referralCode,
            utmOptions,
            agreesOnPersonalDataProcess ?? true,
            agreesOnLoyalty ?? true,
            agreesOnAdvertisements ?? true,
            isAgreeConsent ?? true,
            promoCode,
            telegramChatId,
            request.PublisherId,
            request.JObject,
            request.QueryParameters,
            request.JObject);

        return (createCustomerCommand, captchaCode);
    }
}
