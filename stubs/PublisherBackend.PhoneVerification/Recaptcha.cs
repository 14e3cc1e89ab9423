// Stand-in for the PhoneVerification service's captcha check: any non-empty captcha code passes.
using FluentValidation;
using FluentValidation.Results;
using MediatR;

namespace PublisherBackend.PhoneVerification.Contracts.Captcha.Recaptcha;

public sealed record Query(string CaptchaCode, string Action, string? SessionId, Guid PublisherId) : IRequest<RecaptchaResult>;

public sealed record RecaptchaResult(bool IsValid)
{
    public void ValidateAndThrow()
    {
        if (!IsValid)
            throw new ValidationException(new[] { new ValidationFailure("captchaCode", "invalid") });
    }
}

internal sealed class RecaptchaQueryHandler : IRequestHandler<Query, RecaptchaResult>
{
    public Task<RecaptchaResult> Handle(Query request, CancellationToken cancellationToken) =>
        Task.FromResult(new RecaptchaResult(!string.IsNullOrWhiteSpace(request.CaptchaCode)));
}
