/*
 * Holds a publisher's registration settings, including one validation rule set per form field. The
 * registration validator reads it.
 */
using System.Collections.Generic;
using PublisherBackend.ConfigHub.Client.Dto;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;

public class CustomerRegistrationConfig
{
    /// <summary>
    /// Key that Validator passes to the config hub, together with the publisher id, to load this
    /// config.
    /// </summary>
    public const string ConfigPath = "customerManagement.registration";

    public bool IsPhoneNumberVerificationEnabled { get; set; }

    public List<PropertyValidationRules> FormFieldValidationRules { get; set; } = [];

    /// <summary>
    /// A null check field means that check is skipped. A non-null MultipleChoice switches the field
    /// to array checking.
    /// </summary>
    public record PropertyValidationRules(string PropertyName,
        bool? IsEmail,
        int? MinLength,
        int? MaxLength,
        bool? CanHaveWhitespaces,
        bool? MultipleChoice,
        bool? IsTrue,
        string RequiredValue,
        List<ValueOption> ValidValues);
}
