namespace PublisherBackend.TokenRetriever.Contracts;

/// <summary>
/// A customer access token and its expiry; Empty stands for no token.
/// </summary>
public sealed record TokenInfo(Guid Token, DateTime? ExpiresAt)
{
    public static TokenInfo Empty { get; } = new(Guid.Empty, null);
}

/// <summary>
/// Publisher setting "customerManagement.authorization.custom".
/// </summary>
public sealed class CustomAuthorizationConfig
{
    public bool IsAuthorizeByCustomerId { get; set; }

    public string? RedirectHost { get; set; }
}

/// <summary>
/// Publisher setting "customerManagement.authorization".
/// </summary>
public sealed class AuthorizationConfig
{
    public bool IsResetPasswordPhoneVerificationEnabled { get; set; }
}
