/*
 * Request to reset the password of the customer named by phone, carrying a captcha code and a
 * session id; returns no value.
 */
namespace PublisherBackend.TokenRetriever.Contracts.ResetPassword;

public sealed record Command : IRequest
{
    public string? PhoneCode { get; init; }

    public string? PhoneNumber { get; init; }

    public string? Password { get; init; }

    public string? CaptchaCode { get; init; }

    public string? SessionId { get; init; }

    public Guid PublisherId { get; init; }
}
