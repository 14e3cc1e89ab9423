/*
 * Rejects a customer-token command whose CustomerId is empty, reporting the message "missing"
 * through FluentValidation.
 */
using FluentValidation;
using PublisherBackend.TokenRetriever.Contracts.CreateCustomerToken;

namespace PublisherBackend.TokenRetriever.App.Application.Validators;

public class CreateCustomerTokenCommandValidator : AbstractValidator<Command>
{
    public CreateCustomerTokenCommandValidator()
    {
        RuleFor(x => x.CustomerId)
            .NotEmpty().WithMessage("missing");
    }
}
