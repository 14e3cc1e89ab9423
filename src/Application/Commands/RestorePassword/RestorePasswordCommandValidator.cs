/*
 * Requires only that the new password is not empty; the inner command's phone fields are not
 * checked here.
 */
using FluentValidation;
using JetBrains.Annotations;

namespace PublisherBackend.TokenRetriever.App.Application.Commands.RestorePassword;

[UsedImplicitly]
public sealed class RestorePasswordCommandValidator : AbstractValidator<RestorePasswordCommand>
{
    public RestorePasswordCommandValidator()
    {
        RuleFor(x => x.Password).NotEmpty().WithMessage("missing");
    }
}
