/*
 * Validates a customer registration command against per-publisher field rules loaded from the
 * config hub. The async rule fetches the config and checks each configured property in the
 * command's JSON object. CheckArray handles multi-choice fields and CheckProperty handles single
 * values. Failures are recorded by property name in a dictionary, which the failure message then
 * reads. Each check returns a comma-joined error string, and an empty string means the field
 * passed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Mail;
using System.Threading;
using Core.Extensions;
using FluentValidation;
using Newtonsoft.Json.Linq;
using PublisherBackend.ConfigHub.Client;
using PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;
using PublisherBackend.TokenRetriever.Contracts.RegisterCustomer;

// ReSharper disable once CheckNamespace
namespace PublisherBackend.TokenRetriever.App.Application.Commands.RegisterCustomer;

public sealed class Validator : AbstractValidator<Command>
{
    /// <summary>
    /// Filled by the async rule and read by WithMessage afterwards. It is created once per
    /// validator instance and is not cleared between validations.
    /// </summary>
    private readonly Dictionary<string, string> _corruptedProperties;

    public Validator(IConfigHubClient configHub)
    {
        _corruptedProperties = [];

        RuleFor(x => x.PublisherId).NotEqual(Guid.Empty);
        RuleFor(x => x).MustAsync(async (Command x, CancellationToken ct) =>
            {
                var config = await configHub.GetValue<CustomerRegistrationConfig>(CustomerRegistrationConfig.ConfigPath, x.PublisherId);

                foreach (var rule in config.FormFieldValidationRules)
                {
                    if (!x.JObject.ContainsKey(rule.PropertyName))
                    {
                        // Unlike the indexer used below, Add throws if the name is already a key.
                        _corruptedProperties.Add(rule.PropertyName, "missed");
                        continue;
                    }

                    // Any non-null MultipleChoice, even false, selects array checking.
                    var propertyErrors = rule.MultipleChoice is not null
                        ? CheckArray(x.JObject, rule)
                        : CheckProperty(x.JObject, rule);

                    if (!string.IsNullOrEmpty(propertyErrors))
                        _corruptedProperties[rule.PropertyName] = propertyErrors;
                }

                // The message joins KeyValuePair entries, each rendered as "[name, errors]", for
                // example "[email, bad email]".
                return !_corruptedProperties.Any();
            })
            .WithMessage(x => $"Request has corrupted properties: '{string.Join(",", _corruptedProperties)}'.");
    }

    private string CheckProperty(JObject jObject, CustomerRegistrationConfig.PropertyValidationRules rule)
    {
        var stringValue = jObject.GetValue(rule.PropertyName)?.ToString();

        if (string.IsNullOrEmpty(stringValue))
            return "missed";

        var errors = new List<string>();

        if (rule.IsEmail is not null)
        {
            if (rule.IsEmail.Value)
                try
                {
                    // The MailAddress constructor throws on a malformed address. It accepts some
                    // forms containing spaces, such as a display name before an angle-bracketed
                    // address, so spaces are rejected separately.
                    _ = new MailAddress(stringValue);

                    if (stringValue.Contains(' '))
                        errors.Add("bad email");
                }
                catch
                {
                    errors.Add("bad email");
                }
        }

        // Several failures combine. For example, MinLength 3 with forbidden whitespace and the
        // value "a b" passes the length check (3 characters) but yields "whitespaces forbidden".
        if (rule.MinLength is not null)
            if (stringValue.Length < rule.MinLength)
                errors.Add("min length");

        if (rule.MaxLength is not null)
            if (stringValue.Length > rule.MaxLength)
                errors.Add("max length");

        if (rule.CanHaveWhitespaces is not null)
            if (!rule.CanHaveWhitespaces.Value && stringValue.Contains(' '))
                errors.Add("whitespaces forbidden");

        if (!string.IsNullOrEmpty(rule.RequiredValue))
            if (!string.Equals(stringValue, rule.RequiredValue, StringComparison.InvariantCultureIgnoreCase))
                errors.Add("not equal to required value");

        // An empty or null list skips this check. Matching ignores case, so "YES" matches an
        // option "yes".
        if (rule.ValidValues is { Count: > 0 })
            if (rule.ValidValues.All(x => !x.Value.Equals(stringValue, StringComparison.OrdinalIgnoreCase)))
                errors.Add("invalid value");

        if (rule.IsTrue is not null)
            if (!bool.TryParse(stringValue, out var boolValue) || rule.IsTrue.Value != boolValue)
                errors.Add("invalid value");

        return string.Join(",", errors);
    }

    /// <summary>
    /// A field that is absent or not a JSON array gives "missed"; an empty array passes.
    /// </summary>
    private string CheckArray(JObject jObject, CustomerRegistrationConfig.PropertyValidationRules rule)
    {
        // ToObject converts each array item to a string.
        var stringValues = (jObject.GetValue(rule.PropertyName) as JArray)?.ToObject<List<string>>();

        if (stringValues is null)
            return "missed";

        var errors = new List<string>();

        if (rule.ValidValues is { Count: > 0 })
            if (stringValues.Any(x => rule.ValidValues.All(v => v.Value != x)))
                errors.Add("invalid item");

        return string.Join(",", errors);
    }
}
