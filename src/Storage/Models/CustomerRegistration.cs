/*
 * Registration row of a customer with one publisher, soft-deleted through DeletedAt, with optional
 * UTM options held as a related entity.
 */
using Core.Storage.Models;
using Newtonsoft.Json.Linq;

namespace PublisherBackend.Storage.Models;

public class CustomerRegistration : IDeletable
{
    public Guid Id { get; set; }
    /// <summary>
    /// Not nullable; TryRegisterUserAndGetHisTokenLight matches rows on this together with
    /// PublisherId.
    /// </summary>
    public string CustomerId { get; set; } = null!;
    public string? GalnotoId { get; set; }
    public string? Email { get; set; }
    public string? PhoneCode { get; set; }
    public string? PhoneNumber { get; set; }
    public string? FirstName { get; set; }
    public string? LastName { get; set; }
    /// <summary>
    /// Kept in the database as compact JSON text through the conversion in
    /// PublisherBackendDbContext.
    /// </summary>
    public JObject? AdditionalInformation { get; set; }
    public Guid? CustomerSourceOptionId { get; set; }
    public bool AgreesOnPersonalDataProcess { get; set; }
    public bool AgreesOnLoyalty { get; set; }
    public bool AgreesOnAdvertisements { get; set; }
    public DateTime CreatedAt { get; set; }
    public DateTime UpdatedAt { get; set; }
    /// <summary>
    /// NotDeleted keeps only rows where this is null.
    /// </summary>
    public DateTime? DeletedAt { get; set; }
    public Guid PublisherId { get; set; }
    /// <summary>
    /// Holds JSON text, not a dictionary; TryRegisterUserAndGetHisTokenLight fills it through the
    /// injected converter.
    /// </summary>
    public string? QueryParameters { get; set; }
    public string? PasswordSalt { get; set; }
    public string? PasswordHash { get; set; }
    public CustomerRegistrationUtmOptions? UtmOptions { get; set; }
}

public class CustomerRegistrationUtmOptions
{
    public Guid Id { get; set; }
    public string? Campaign { get; set; }
    public string? Content { get; set; }
    public string? Medium { get; set; }
    public string? Promo { get; set; }
    public string? Source { get; set; }
    public string? Term { get; set; }
    public string? Webmaster { get; set; }
    public string? ClickId { get; set; }
    public string? SourceReg { get; set; }
    public Guid PublisherId { get; set; }
}
