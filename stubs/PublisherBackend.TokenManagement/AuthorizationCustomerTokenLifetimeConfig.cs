// Stand-in for the company's PublisherBackend.TokenManagement library: the publisher's customer token lifetime setting.
namespace PublisherBackend.TokenManagement.Options;

public sealed class AuthorizationCustomerTokenLifetimeConfig
{
    public int Days { get; set; }

    public TimeSpan ToTtl() => TimeSpan.FromDays(Days);
}
