/*
 * Request that creates a customer and returns its id; ConfirmRegistrationCommandHandler fills
 * every member except SourceId.
 */
using Newtonsoft.Json.Linq;
using PublisherBackend.CustomerManagement.Contracts;

namespace PublisherBackend.TokenRetriever.Contracts.CreateCustomer;

public sealed record Command : IRequest<ResultElement>
{
    public string? PhoneCode { get; init; }

    public string? PhoneNumber { get; init; }

    public string? Email { get; init; }

    public string? FirstName { get; init; }

    public string? LastName { get; init; }

    public string? Password { get; init; }

    /// <summary>
    /// ConfirmRegistrationCommandHandler puts the registration's CustomerId here.
    /// </summary>
    public string? OverrideCustomerId { get; init; }

    public JObject? AdditionalInformation { get; init; }

    public Guid? SourceId { get; init; }

    public bool AgreesOnPersonalDataProcess { get; init; }

    public bool AgreesOnLoyalty { get; init; }

    public bool AgreesOnAdvertisements { get; init; }

    /// <summary>
    /// Not nullable, so a request that never sets it carries Guid.Empty.
    /// </summary>
    public Guid PublisherId { get; init; }

    public IReadOnlyDictionary<string, string>? QueryParameters { get; init; }

    public UtmOptions? UtmOptions { get; init; }

    public Guid? UnauthorizedCustomerId { get; init; }

    public JObject? RequestBody { get; init; }
}

/// <summary>
/// ConfirmRegistrationCommandHandler uses this id for the card and the token, not the
/// registration's own id.
/// </summary>
public sealed record ResultElement(string CustomerId);
