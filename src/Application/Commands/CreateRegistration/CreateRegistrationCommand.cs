/*
 * MediatR request carrying a customer's sign-up data, answered with a TokenInfo. Phone code, phone
 * number and email are trimmed at construction, and every other value is stored as given. Code
 * builds it through the public constructor, which takes no customer ID or card number, so those
 * stay null. Newtonsoft.Json uses the protected constructor, which also accepts them. PublisherId,
 * QueryParameters and RequestBody keep public setters, and AddUtmOptions can replace UtmOptions,
 * so these may change after construction.
 */
using MediatR;
using Microsoft.AspNetCore.Http;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts;
using PublisherBackend.TokenRetriever.Contracts;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.CreateRegistration;

/// <summary>
/// As a record, two commands are equal only when every property matches, with the JObject and
/// dictionary properties compared by reference rather than by content.
/// </summary>
public sealed record CreateRegistrationCommand : IRequest<TokenInfo>
{
    public CreateRegistrationCommand(
        string? phoneCode,
        string? phoneNumber,
        string? email,
        Guid? unauthorizedCustomerId,
        string firstName,
        string? lastName,
        string? patronymic,
        string password,
        bool isAccepted,
        bool isAgreeToMailing,
        string? referralCode,
        UtmOptions? utmOptions,
        bool agreesOnPersonalDataProcess,
        bool agreesOnLoyalty,
        bool agreesOnAdvertisements,
        bool isAgreeConsent,
        string? promoCode,
        long? telegramChatId,
        Guid publisherId,
        JObject? additionalInformation,
        IReadOnlyDictionary<string, string> queryParameters,
        JObject requestBody)
    {
        // Trim removes only surrounding whitespace: a null input stays null, and an all-space
        // input such as "   " becomes an empty string, not null.
        PhoneCode = phoneCode?.Trim();
        PhoneNumber = phoneNumber?.Trim();
        Email = email?.Trim();
        UnauthorizedCustomerId = unauthorizedCustomerId;
        FirstName = firstName;
        LastName = lastName;
        Patronymic = patronymic;
        Password = password;
        IsAccepted = isAccepted;
        IsAgreeToMailing = isAgreeToMailing;
        ReferralCode = referralCode;
        UtmOptions = utmOptions;
        AgreesOnPersonalDataProcess = agreesOnPersonalDataProcess;
        AgreesOnLoyalty = agreesOnLoyalty;
        AgreesOnAdvertisements = agreesOnAdvertisements;
        IsAgreeConsent = isAgreeConsent;
        PromoCode = promoCode;
        TelegramChatId = telegramChatId;
        PublisherId = publisherId;
        AdditionalInformation = additionalInformation;
        QueryParameters = queryParameters;
        RequestBody = requestBody;
    }

    /// <summary>
    /// The JsonConstructor attribute makes Newtonsoft.Json build instances through this
    /// constructor, matching JSON properties to parameter names. It is the only way CustomerId and
    /// CardNumber get set, as their setters are private.
    /// </summary>
    [JsonConstructor]
    protected CreateRegistrationCommand(
        string? phoneCode,
        string? phoneNumber,
        string? email,
        Guid? unauthorizedCustomerId,
        string firstName,
        string? lastName,
        string? patronymic,
        string password,
        bool isAccepted,
        bool isAgreeToMailing,
        string? referralCode,
        UtmOptions? utmOptions,
        string? customerId,
        string? cardNumber,
        bool agreesOnPersonalDataProcess,
        bool agreesOnLoyalty,
        bool agreesOnAdvertisements,
        bool isAgreeConsent,
        string? promoCode,
        long? telegramChatId,
        Guid publisherId,
        JObject? additionalInformation,
        IReadOnlyDictionary<string, string> queryParameters,
        JObject requestBody)
    {
        PhoneCode = phoneCode?.Trim();
        PhoneNumber = phoneNumber?.Trim();
        Email = email?.Trim();
        UnauthorizedCustomerId = unauthorizedCustomerId;
        FirstName = firstName;
        LastName = lastName;
        Patronymic = patronymic;
        Password = password;
        IsAccepted = isAccepted;
        IsAgreeToMailing = isAgreeToMailing;
        ReferralCode = referralCode;
        UtmOptions = utmOptions;
        PromoCode = promoCode;
        TelegramChatId = telegramChatId;
        CustomerId = customerId;
        CardNumber = cardNumber;
        AgreesOnPersonalDataProcess = agreesOnPersonalDataProcess;
        AgreesOnLoyalty = agreesOnLoyalty;
        AgreesOnAdvertisements = agreesOnAdvertisements;
        IsAgreeConsent = isAgreeConsent;
        PublisherId = publisherId;
        AdditionalInformation = additionalInformation;
        QueryParameters = queryParameters;
        RequestBody = requestBody;
    }

    public string? PhoneCode { get; private set; }

    public string? PhoneNumber { get; private set; }

    public string? Email { get; private set; }

    public Guid? UnauthorizedCustomerId { get; private set; }

    public string FirstName { get; private set; }

    public string? LastName { get; private set; }

    public string? Patronymic { get; private set; }

    public string Password { get; private set; }

    public bool IsAccepted { get; private set; }

    public bool IsAgreeToMailing { get; private set; }

    public string? ReferralCode { get; private set; }

    public string? PromoCode { get; private set; }

    public long? TelegramChatId { get; private set; }

    public UtmOptions? UtmOptions { get; private set; }

    public Guid PublisherId { get; set; }
    
    public string? CustomerId { get; private set; }

    public string? CardNumber { get; private set; }
    
    public bool AgreesOnPersonalDataProcess { get; private set; }

    public bool AgreesOnLoyalty { get; private set; }

    public bool AgreesOnAdvertisements { get; private set; }
    
    public bool IsAgreeConsent { get; private set; }

    public JObject? AdditionalInformation { get; private set; }

    /// <summary>
    /// Declared nullable although both constructors take a non-null dictionary, because the public
    /// setter can assign null afterwards.
    /// </summary>
    public IReadOnlyDictionary<string, string>? QueryParameters { get; set; }

    public JObject? RequestBody { get; set; }

    /// <summary>
    /// Replaces UtmOptions with one built from the dictionary. A null or empty dictionary leaves
    /// the current value untouched, whether that value is null or was set by a constructor.
    /// </summary>
    public void AddUtmOptions(Dictionary<string, string> dictionary)
    {
        if (dictionary is null || dictionary.Count == 0)
        {
            return;
        }

        UtmOptions = new UtmOptions(dictionary);
    }
}
