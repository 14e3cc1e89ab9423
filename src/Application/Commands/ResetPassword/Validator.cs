/*
 * Requires a non-empty, digits-only phone code and phone number and a non-empty password, with
 * messages "missing" and "invalid".
 */
using FluentValidation;
using JetBrains.Annotations;
using Command = PublisherBackend.TokenRetriever.Contracts.ResetPassword.Command;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.ResetPassword;

[UsedImplicitly]
public sealed class Validator : AbstractValidator<Command>
{
    public Validator()
    {
        RuleFor(x => x.PhoneCode)
            .NotEmpty().WithMessage("missing")
            .Must((x) => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
            .WithMessage("invalid");

        RuleFor(x => x.PhoneNumber)
            .NotEmpty().WithMessage("missing")
            .Must((x) => !string.IsNullOrEmpty(x) && x.All(char.IsDigit))
            .WithMessage("invalid");

        RuleFor(x => x.Password).NotEmpty().WithMessage("missing");
    }
}
